/*
 * Decides, places and counts an extra UltraRare cosmetic chest. RainbowChestRules holds the rules:
 * one 5% roll moves the state out of Waiting, and only the Created state raises the extraction
 * limit by one. RainbowChestDrop places the chest on the NavMesh near a player. It tags the chest
 * with Photon instantiation data in multiplayer, or with a local marker component otherwise, so
 * IsBonus can recognise it on every client. Harmony patches report recognised chests to
 * TeamAuras.Current and route ExtractRPC's limit through the rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Object = UnityEngine.Object;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.UI;

namespace MonsterLure;

internal static class RainbowChestRules
{
    internal const float Chance = 0.05f;
    /// <summary>
    /// Only a Waiting state with a rainbow present is rolled, so the roll happens at most once. For
    /// example, a sample of 0.03 gives Pending and 0.5 gives Lost; every other state is returned
    /// unchanged.
    /// </summary>
    internal static RainbowChestState Roll(RainbowChestState state, bool hasRainbow, float sample)
        => state != RainbowChestState.Waiting || !hasRainbow
            ? state
            : sample < Chance ? RainbowChestState.Pending : RainbowChestState.Lost;
    /// <summary>
    /// For example, a native limit of 3 becomes 4 only while the state is Created.
    /// </summary>
    internal static int ExtractionLimit(int nativeLimit, RainbowChestState state)
        => nativeLimit + (state == RainbowChestState.Created ? 1 : 0);
}

/// <summary>
/// Tags chests spawned locally in single player, where there is no Photon instantiation data to
/// carry the level.
/// </summary>
internal sealed class RainbowChestMarker : MonoBehaviour { internal string Level = ""; }

internal static class RainbowChestDrop
{
    private const string Marker = "MonsterLure.RainbowBonus.v1";

    internal static bool IsBonus(CosmeticWorldObject chest, out string level)
    {
        level = "";
        var local = chest.GetComponent<RainbowChestMarker>();
        if (local != null) { level = local.Level; return true; }
        var view = chest.GetComponent<PhotonView>();
        // A networked chest counts as a bonus only if its instantiation data is exactly the marker
        // string followed by a level string, matching what TrySpawn sends.
        if ((view != null ? view.InstantiationData : null) is object[] { Length: 2 } data && data[0] is string marker && marker == Marker &&
            data[1] is string remoteLevel) { level = remoteLevel; return true; }
        return false;
    }

    internal static bool TrySpawn(List<PlayerAvatar> players, string level)
    {
        var valuableDirector = ValuableDirector.instance;
        if (valuableDirector == null || players.Count == 0) return false;
        var setup = valuableDirector.cosmeticWorldObjectSetups.FirstOrDefault(s => s.rarity == SemiFunc.Rarity.UltraRare);
        var chestPrefab = setup?.prefab.Prefab;
        if (chestPrefab == null) return false;
        var cosmetic = chestPrefab.GetComponent<CosmeticWorldObject>();
        // Checks the prefab itself, not just its setup entry, so only a prefab whose component is
        // really UltraRare is spawned.
        if (cosmetic == null || cosmetic.rarity != SemiFunc.Rarity.UltraRare) return false;
        var rendererBounds = SpawnBounds(chestPrefab);
        // Pads the chest's bounds by 0.08 on each side so the free-space check leaves a small
        // margin.
        var blockingSize = rendererBounds.extents + Vector3.one * 0.08f;
        // Le coffre est un grabbable avec collider : s'assurer d'une place libre contre les joueurs, le niveau et les objets saisissables.
        var mask = LayerMask.GetMask("Default", "Player") | SemiFunc.LayerMaskGetPhysGrabObject().value;
        foreach (var player in players)
        {
            for (var probe = 0; probe < 48; probe++)
            {
                var angle = probe * Mathf.PI / 8f;
                // probe / 16 picks one of three rings with radii 3, 5 and 7, and each ring has
                // 16 directions π/8 apart. For example, probe 17 tests direction π/8 at radius
                // 5.
                var radius = 3 + 2 * (probe / 16);
                var sample = player.transform.position + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * radius;
                if (!NavMesh.SamplePosition(sample, out var navMeshHit, 1.5f, NavMesh.AllAreas)) continue;
                // Lifts the spot so the bottom of the bounds sits 0.15 above the NavMesh. For
                // example, a min.y of −0.2 raises it by 0.35.
                var position = navMeshHit.position + Vector3.up * (0.15f - rendererBounds.min.y);
                // Skips spots where the padded box touches anything on the mask; triggers are
                // ignored.
                if (Physics.CheckBox(position + rendererBounds.center, blockingSize, Quaternion.identity, mask, QueryTriggerInteraction.Ignore)) continue;
                try
                {
                    GameObject spawned;
                    if (SemiFunc.IsMultiplayer())
                    {
                        // Toute la room en reçoit un exemplaire.
                        spawned = PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, position,
                            Quaternion.identity, 0, new object[] { Marker, level });
                    }
                    else
                    {
                        spawned = Object.Instantiate(chestPrefab, position, Quaternion.identity);
                        spawned.AddComponent<RainbowChestMarker>().Level = level;
                    }

                    if (spawned == null) return false;
                    MonsterLure.Logger.LogInfo($"Arc-en-ciel : coffre UltraRare supplémentaire à {position}, accessible à tous les joueurs.");
                    return true;
                }
                catch (Exception error) { MonsterLure.Logger.LogError($"Arc-en-ciel : apparition différée après erreur : {error.Message}"); return false; }
            }
        }

        return false;
    }

    /// <summary>
    /// Returns bounds relative to the prefab root, built from the eight corners of each mesh
    /// renderer's local bounds; inactive children are included.
    /// </summary>
    private static Bounds SpawnBounds(GameObject prefab)
    {
        var found = false;
        var bounds = new Bounds();
        foreach (var renderer in prefab.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer is not (MeshRenderer or SkinnedMeshRenderer)) continue;
            var local = renderer.localBounds;
            for (var corner = 0; corner < 8; corner++)
            {
                // The three low bits of corner choose the sign per axis. For example, corner 5
                // (binary 101) gives (+1, −1, +1).
                var sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
                var world = renderer.transform.TransformPoint(local.center + Vector3.Scale(local.extents, sign));
                var point = Vector3.Scale(prefab.transform.InverseTransformPoint(world), prefab.transform.localScale);
                if (!found) { bounds = new Bounds(point, Vector3.zero); found = true; }
                else bounds.Encapsulate(point);
            }
        }

        // If no mesh renderer is found or the bounds are nearly empty, a 1.6-unit cube centred 0.8
        // up is used instead.
        return found && bounds.size.sqrMagnitude > 0.01f ? bounds : new Bounds(Vector3.up * 0.8f, Vector3.one * 1.6f);
    }
}

[HarmonyPatch(typeof(CosmeticWorldObject), "Start")]
internal static class RainbowChestRegistration
{
    private static void Postfix(CosmeticWorldObject __instance)
    {
        // Runs on every client as each chest starts; if TeamAuras.Current is null, the chest is
        // not recorded.
        if (RainbowChestDrop.IsBonus(__instance, out var level)) TeamAuras.Current?.RecordBonusChest(level);
    }
}

[HarmonyPatch(typeof(CosmeticWorldObject), "ExtractRPC")]
internal static class RainbowChestExtraction
{
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var nativeLimit = AccessTools.Method(typeof(ValuableDirector), nameof(ValuableDirector.CosmeticWorldObjectLevelLoopsClampedGet));
        var allowance = AccessTools.Method(typeof(RainbowChestExtraction), nameof(AllowBonus));
        var matches = 0;
        foreach (var instruction in instructions)
        {
            yield return instruction;
            if (!instruction.Calls(nativeLimit)) continue;
            // AllowBonus takes the int the native getter just pushed and pushes the adjusted limit
            // in its place.
            yield return new CodeInstruction(OpCodes.Call, allowance);
            matches++;
        }

        // Requiring exactly one call site makes the patch fail loudly instead of adding the bonus
        // never or twice.
        if (matches != 1) throw new InvalidOperationException("Rainbow extraction limit hook changed in this game version.");
    }

    /// <summary>
    /// If TeamAuras.Current is null, the state is treated as Waiting, so the native limit is left
    /// unchanged.
    /// </summary>
    private static int AllowBonus(int nativeLimit) => RainbowChestRules.ExtractionLimit(nativeLimit, TeamAuras.Current?.ChestState ?? RainbowChestState.Waiting);
}
