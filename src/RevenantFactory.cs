/*
 * Builds an inactive enemy template and manages its networked instances. CreateTemplate assembles
 * a root carrying a photon view, an enemy parent and a marker, plus a hidden body child. That
 * child holds collision, grabbing, navigation, stun, health, enemy state and RevenantController.
 * Each instance's marker reads its floor from the instantiation data and switches the body on once
 * the level is ready on that floor. Two Harmony prefixes replace EnemyParent.Awake for marked
 * roots and keep the navigation agent off on clients that are not master.
 */
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
namespace MonsterLure;
static class RevenantFactory
{
    const string DisplayName = "David";
    internal static GameObject CreateTemplate()
    {
        // Kept inactive so components added here do not run Awake on the template itself;
        // DontDestroyOnLoad keeps the template across scene loads.
        GameObject root = new("MonsterLure - David");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        root.AddComponent<RevenantActorMarker>();
        // The root view has sync off and no observed components; it carries the instance's network
        // identity and instantiation data.
        PhotonView rootView = root.AddComponent<PhotonView>();
        rootView.observableSearch = PhotonView.ObservableSearch.Manual;
        rootView.ObservedComponents = new();
        rootView.Synchronization = ViewSynchronization.Off;
        EnemyParent parent = root.AddComponent<EnemyParent>();
        parent.enemyName = DisplayName;
        GameObject body = new("Revenant body");
        body.transform.SetParent(root.transform, false);
        // NameToLayer returns -1 for an unknown name, so the layer is only set when it exists; the
        // same check decides whether a grab target is built.
        int enemyLayer = LayerMask.NameToLayer("Enemy");
        if (enemyLayer >= 0)
            body.layer = enemyLayer;
        parent.EnableObject = body;
        Transform center = new GameObject("Revenant hit center").transform;
        center.SetParent(body.transform, false);
        // A capsule centred on the hit point at 1.05 m with height 2.05 spans about 0.025 to 2.075
        // m above the body origin.
        center.localPosition = Vector3.up * 1.05f;
        CapsuleCollider collider = body.AddComponent<CapsuleCollider>();
        collider.center = center.localPosition;
        collider.height = 2.05f;
        collider.radius = 0.36f;
        PhotonView bodyView = body.AddComponent<PhotonView>();
        bodyView.observableSearch = PhotonView.ObservableSearch.Manual;
        // Sends the Enemy component's state unreliably and only on change; the observed list is
        // filled once the Enemy exists.
        bodyView.Synchronization = ViewSynchronization.UnreliableOnChange;
        int grabLayer = LayerMask.NameToLayer("StaticGrabObject");
        if (grabLayer >= 0)
        {
            GameObject grab = new("David grab target");
            grab.transform.SetParent(body.transform, false);
            grab.layer = grabLayer;
            grab.tag = "Phys Grab Object";
            CapsuleCollider grabCollider = grab.AddComponent<CapsuleCollider>();
            grabCollider.center = Vector3.up * 0.96f;
            grabCollider.height = 1.56f;
            grabCollider.radius = 0.34f;
            // The grab component sits on the body but points at the child's narrower capsule on
            // the grab layer.
            StaticGrabObject grabObject = body.AddComponent<StaticGrabObject>();
            grabObject.colliderTransform = grab.transform;
        }
        NavMeshAgent agent = body.AddComponent<NavMeshAgent>();
        // The agent footprint copies the collider, so navigation clearance matches the physical
        // size.
        agent.radius = collider.radius;
        agent.height = collider.height;
        agent.speed = 2.55f;
        agent.acceleration = 9f;
        agent.angularSpeed = 360f;
        agent.stoppingDistance = 0.72f;
        agent.updateRotation = true;
        EnemyNavMeshAgent gameAgent = body.AddComponent<EnemyNavMeshAgent>();
        gameAgent.updateRotation = true;
        EnemyStateStunned stun = body.AddComponent<EnemyStateStunned>();
        // Events get fresh empty instances, so these fields are non-null and start with no
        // listeners.
        stun.onStunnedStart = new();
        stun.onStunnedEnd = new();
        EnemyHealth health = body.AddComponent<EnemyHealth>();
        health.health = 650;
        health.spawnValuable = false;
        health.onHurt = new();
        health.onDeathStart = new();
        health.onDeath = new();
        health.onObjectHurt = new();
        Enemy enemy = body.AddComponent<Enemy>();
        enemy.CenterTransform = center;
        enemy.KillLookAtTransform = center;
        enemy.CurrentState = EnemyState.Recovering;
        bodyView.ObservedComponents = new() { enemy };
        body.AddComponent<RevenantController>();
        // The body stays hidden until RevenantActorMarker.Update activates it on the matching
        // floor.
        body.SetActive(false);
        return root;
    }
}
sealed class RevenantActorMarker : MonoBehaviour
{
    /// <summary>
    /// Shared registry of live markers across scenes, used by ExistsOn and RemoveActivated; Awake
    /// adds entries and OnDestroy removes them.
    /// </summary>
    static readonly HashSet<RevenantActorMarker> Actors = new();
    internal string Floor;
    PhotonView _view;
    bool _activated;

    void Awake()
    {
        _view = GetComponent<PhotonView>();
        object[] data = _view.InstantiationData;
        // Floor is only set when the data has exactly two entries and the first equals the
        // expected tag; otherwise Floor stays null and Update never activates the body.
        if (data != null && data.Length == 2 && Equals(data[0], "MonsterLure.Revenant.2"))
            Floor = data[1] as string;
        Actors.Add(this);
        Object.DontDestroyOnLoad(gameObject);
    }

    void Update()
    {
        // Activation happens at most once, after RevenantNetwork reports the level ready and its
        // current floor equals this actor's floor.
        if (_activated || !RevenantNetwork.LevelReady) return;
        if (Floor == null || Floor != RevenantNetwork.CurrentFloor) return;
        _activated = true;
        GetComponent<EnemyParent>().EnableObject.SetActive(true);
    }

    internal static bool ExistsOn(string floor)
    {
        foreach (RevenantActorMarker actor in Actors)
        {
            // Entries already destroyed by Unity compare equal to null and are skipped.
            if (actor != null && actor.Floor == floor)
                return true;
        }
        return false;
    }

    internal static void RemoveActivated(bool includeWaiting = false)
    {
        // Iterates a snapshot, because destroying actors leads OnDestroy to remove them from the
        // set.
        foreach (RevenantActorMarker actor in new List<RevenantActorMarker>(Actors))
        {
            // By default only activated actors are removed; includeWaiting also takes actors still
            // waiting for their floor.
            if (actor == null || !(actor._activated || includeWaiting)) continue;
            // Offline objects, or those without a view ID, are destroyed locally; in a room the
            // master destroys them across the network, and other clients only hide their copy.
            if (!PhotonNetwork.InRoom || actor._view.ViewID == 0)
                Object.Destroy(actor.gameObject);
            else if (PhotonNetwork.IsMasterClient)
                PhotonNetwork.Destroy(actor.gameObject);
            else
                actor.gameObject.SetActive(false);
        }
    }

    void OnDestroy() => Actors.Remove(this);
}
[HarmonyPatch(typeof(EnemyParent), "Awake")]
static class RevenantParentAwakePatch
{
    static bool Prefix(EnemyParent __instance)
    {
        // Parents without the marker run the game's normal Awake.
        if (__instance.GetComponent<RevenantActorMarker>() == null) return true;
        // Searches inactive children because the body is still disabled; the parent is then
        // flagged as set up and disabled, and the game's Awake is skipped.
        __instance.Enemy = __instance.GetComponentInChildren<Enemy>(true);
        __instance.SetupDone = true;
        __instance.enabled = false;
        return false;
    }
}
[HarmonyPatch(typeof(EnemyNavMeshAgent), "Update")]
static class RevenantRemoteNavPatch
{
    static bool Prefix(EnemyNavMeshAgent __instance)
    {
        // Only agents on this monster's body are affected; the master client or single player
        // keeps the game's Update.
        if (__instance.GetComponent<RevenantController>() == null) return true;
        if (SemiFunc.IsMasterClientOrSingleplayer()) return true;
        // Other clients turn the NavMeshAgent off and skip Update, so the agent never moves the
        // body locally.
        if (__instance.Agent != null && __instance.Agent.enabled)
            __instance.Agent.enabled = false;
        return false;
    }
}
