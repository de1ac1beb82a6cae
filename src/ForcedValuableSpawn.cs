/*
 * Spawns a lure from the game's own valuable prefabs: the keycard for the web variant, the pocket
 * watch otherwise. SetInitialValue sets the item's starting value through private fields. Create
 * runs only on the master client or in single player. It first tries free tiny valuable volumes in
 * random order, then falls back to open navigable floor around each player. InstantiateNative
 * creates a network room object in multiplayer. Null is returned when no spot is found.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

namespace MonsterLure;

internal static class ForcedValuableSpawn
{
    /// <summary>
    /// This lookup may be null, in which case Create falls back to a sphere check.
    /// </summary>
    private static readonly MethodInfo VolumeOverlap = AccessTools.Method(typeof(ValuableVolume), "OverlapBoxCheck", new[] { typeof(LayerMask) });
    private static readonly AccessTools.FieldRef<ValuableObject, int> Override = AccessTools.FieldRefAccess<ValuableObject, int>("dollarValueOverride");
    private static readonly AccessTools.FieldRef<ValuableObject, float> Original = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueOriginal");
    private static readonly AccessTools.FieldRef<ValuableObject, float> Current = AccessTools.FieldRefAccess<ValuableObject, float>("dollarValueCurrent");
    private static readonly AccessTools.FieldRef<ValuableObject, bool> Initialized = AccessTools.FieldRefAccess<ValuableObject, bool>("dollarValueSet");

    internal static void SetInitialValue(ValuableObject item, int value)
    {
        Override(item) = value;
        Original(item) = Current(item) = value;
        Initialized(item) = true;
    }

    internal static ValuableObject Create(bool web)
    {
        // Other clients get null; the master's room object reaches them through the network.
        if (!SemiFunc.IsMasterClientOrSingleplayer())
        {
            return null;
        }

        var path = "Valuables/01 tiny/" + (web ? "Valuable Arctic Keycard" : "Valuable Manor Pocket Watch");
        var prefab = Resources.Load<GameObject>(path);
        if (prefab == null)
        {
            MonsterLure.Logger.LogError("MonsterLure forced spawn: native prefab missing: " + path);
            return null;
        }

        var volumes = Object.FindObjectsOfType<ValuableVolume>()
            .Where(candidate => candidate.isActiveAndEnabled && candidate.VolumeType == ValuableVolume.Type.Tiny)
            .OrderBy(_ => Random.value);
        foreach (var volume in volumes)
        {
            LayerMask overlapMask = LayerMask.GetMask("Default") | SemiFunc.LayerMaskGetPhysGrabObject().value;
            // When the reflected OverlapBoxCheck is available, any collider it returns marks the
            // volume as taken; otherwise a 0.35-radius sphere 0.4 above the volume is tested.
            var occupied = VolumeOverlap != null
                ? ((Collider[])VolumeOverlap.Invoke(volume, new object[] { overlapMask })).Length > 0
                : Physics.CheckSphere(volume.transform.position + Vector3.up * 0.4f, 0.35f, overlapMask, QueryTriggerInteraction.Ignore);
            if (!occupied)
            {
                return InstantiateNative(prefab, path, volume.transform.position, volume.transform.rotation);
            }
        }

        foreach (var anchor in SemiFunc.PlayerGetList())
        {
            if (anchor == null)
            {
                continue;
            }
            // There are 32 probes in 22.5-degree steps: the first 16 form a circle of radius 2,
            // and the next 16 repeat the same directions at radius 4. For example, i = 20 gives
            // 450 degrees, which is 90 degrees, at radius 4.
            for (var i = 0; i < 32; i++)
            {
                var angle = i * Mathf.PI / 8f;
                var radius = i < 16 ? 2f : 4f;
                var source = anchor.transform.position + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // Each probe snaps to the navmesh within 1.5 units; probes off the mesh are
                // skipped.
                if (!NavMesh.SamplePosition(source, out var hit, 1.5f, NavMesh.AllAreas))
                {
                    continue;
                }
                var point = hit.position + Vector3.up * 0.6f;
                var mask = LayerMask.GetMask("Default") | SemiFunc.LayerMaskGetPhysGrabObject().value;
                // A box 1.2 wide and 0.9 tall, centred 0.6 above the floor, must be free of
                // Default and grabbable objects.
                if (Physics.CheckBox(point, new Vector3(0.6f, 0.45f, 0.6f), Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                {
                    continue;
                }
                return InstantiateNative(prefab, path, hit.position + Vector3.up * 0.2f, Quaternion.identity);
            }
        }

        MonsterLure.Logger.LogError("MonsterLure forced spawn FAILED: no safe slot or clear navigable floor found.");
        return null;
    }

    private static ValuableObject InstantiateNative(GameObject prefab, string path, Vector3 position, Quaternion rotation)
    {
        // Photon instantiates by resource path, so the same Resources path that loaded the prefab
        // is used.
        var instance = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(path, position, rotation, 0)
            : Object.Instantiate(prefab, position, rotation);
        // Null results when the instance is missing or lacks a ValuableObject; only a success is
        // logged.
        var valuable = instance != null ? instance.GetComponent<ValuableObject>() : null;
        if (valuable != null)
        {
            MonsterLure.Logger.LogInfo($"MonsterLure forced spawn: created {path} at {position}.");
        }
        return valuable;
    }
}
