/*
 * Adds one extra enemy per level, built on the "Enemy - Slow Walker" resource, and relays its
 * events to other clients over a Photon event channel. The constructor binds the settings, loads
 * the visual bundle and subscribes to Photon events and scene changes; SceneChanged resets all
 * per-scene state. When Tick is called, it flushes buffered snapshots and, on the host only, rolls
 * once per level after the Main state has lasted two seconds. A successful roll starts
 * SpawnAfterLoading, which loads the resource asynchronously, picks a navigable point near the
 * player and instantiates it, while the EnemyParent.Awake postfix attaches MaskarnController. On
 * non-host clients, Receive checks each packet and forwards it to the controller registered in
 * Actors under the sent id.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace MonsterLure;

internal sealed class MaskarnNetwork : IDisposable
{
    /// <summary>
    /// Tags both event payloads and room-object instantiation data, so Receive and the Awake
    /// postfix only react to this mod's traffic and spawns.
    /// </summary>
    internal const string Marker = "MonsterLure.Maskarn.1";
    /// <summary>
    /// True only while SpawnAfterLoading instantiates, so the Awake postfix, which runs during
    /// Instantiate, also recognises offline copies that carry no instantiation data.
    /// </summary>
    internal static bool Spawning;
    internal static GameObject? Visual;
    private const byte Code = 188;
    private readonly ConfigEntry<bool> _enabled;
    private readonly ConfigEntry<bool> _force;
    private readonly ConfigEntry<int> _chance;
    internal static ConfigEntry<float> IdleInterval = null!;
    internal static ConfigEntry<float> IdleVolume = null!;
    internal static ConfigEntry<int> IdleChance = null!;
    internal static ConfigEntry<float> SightingVolume = null!;
    internal static ConfigEntry<float> CastLaughVolume = null!;
    /// <summary>
    /// Static map from the id sent in every message to its controller; cleared on scene change and
    /// Dispose, and any entry blocks a new roll in Tick.
    /// </summary>
    internal static readonly Dictionary<int, MaskarnController> Actors = new();
    /// <summary>
    /// Snapshots whose id has no controller yet, keyed by id so a newer one replaces an older one,
    /// and capped at 16 ids in Receive.
    /// </summary>
    private readonly Dictionary<int, object[]> _pending = new();
    private readonly MonsterLure _plugin;
    private Coroutine? _spawnRoutine;
    private AssetBundle? _bundle;
    /// <summary>
    /// _next throttles Tick to half-second steps; _mainSeenAt stays -1 until the Main state is
    /// first observed in the current scene.
    /// </summary>
    private float _next, _sceneBegan = Time.realtimeSinceStartup, _mainSeenAt = -1f;
    /// <summary>
    /// Ensures at most one spawn roll per scene, whatever its result.
    /// </summary>
    private bool _rolled;
    /// <summary>
    /// Incremented on every scene change; SpawnAfterLoading compares its captured copy after
    /// loading and quits if they differ.
    /// </summary>
    private int _sceneToken;

    internal MaskarnNetwork(MonsterLure plugin)
    {
        _plugin = plugin;
        SightingVolume = plugin.Config.Bind("Maskarn Audio", "SightingVolume", .9f, new ConfigDescription("Volume du I see you a la detection d'un joueur (hote).", new AcceptableValueRange<float>(0, 1)));
        CastLaughVolume = plugin.Config.Bind("Maskarn Audio", "CastLaughVolume", 1f, new ConfigDescription("Volume du rire au lancement de la toile (hote).", new AcceptableValueRange<float>(0, 1)));
        IdleInterval = plugin.Config.Bind("Maskarn Audio", "IdleIntervalSeconds", 30f, new ConfigDescription("Intervalle entre les tirages du rire idle (hote).", new AcceptableValueRange<float>(10, 300)));
        IdleChance = plugin.Config.Bind("Maskarn Audio", "IdleChancePercent", 50, new ConfigDescription("Chance de rire idle par tirage : 0 desactive, 100 toujours (hote).", new AcceptableValueRange<int>(0, 100)));
        IdleVolume = plugin.Config.Bind("Maskarn Audio", "IdleVolume", 0.8f, new ConfigDescription("Volume du rire avec echo audible partout (hote).", new AcceptableValueRange<float>(0, 1)));
        _enabled = plugin.Config.Bind("Maskarn", "Enabled", true, "Active Maskarn experimental (test multijoueur necessaire).");
        _force = plugin.Config.Bind("Maskarn", "ForceSpawnForTesting", false, "Ajoute un Maskarn par niveau pour les tests.");
        _chance = plugin.Config.Bind("Maskarn", "OneChanceIn", 50, new ConfigDescription("Probabilite par niveau, hors test force.", new AcceptableValueRange<int>(1, 1000)));
        // The bundle must sit next to the plugin assembly; if it is missing or lacks the prefab,
        // Visual stays null and Tick returns at once, so neither spawning nor snapshot flushing
        // happens.
        string path = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(typeof(MonsterLure).Assembly.Location)!, "maskarn.assets.bundle");
        if (System.IO.File.Exists(path))
        {
            Stopwatch watch = Stopwatch.StartNew();
            _bundle = AssetBundle.LoadFromFile(path);
            Visual = _bundle?.LoadAsset<GameObject>("Assets/Maskarn/Maskarn_Visual.prefab");
            MonsterLure.Logger.LogInfo($"Maskarn: bundle et modele charges en {watch.ElapsedMilliseconds} ms.");
        }
        if (Visual == null) MonsterLure.Logger.LogWarning("Maskarn desactive: maskarn.assets.bundle absent ou invalide. Orbe et toile conserves.");
        // Both subscriptions are removed again in Dispose.
        PhotonNetwork.NetworkingClient.EventReceived += Receive;
        SceneManager.activeSceneChanged += SceneChanged;
    }

    private void SceneChanged(Scene oldScene, Scene newScene)
    {
        if (_spawnRoutine != null) _plugin.StopCoroutine(_spawnRoutine);
        _spawnRoutine = null;
        // Covers a routine already past its yield, where _spawnRoutine was cleared and
        // StopCoroutine no longer reaches it.
        _sceneToken++;
        _rolled = false;
        _pending.Clear();
        Actors.Clear();
        _mainSeenAt = -1f;
        _sceneBegan = Time.realtimeSinceStartup;
    }

    public void Dispose()
    {
        if (_spawnRoutine != null) _plugin.StopCoroutine(_spawnRoutine);
        PhotonNetwork.NetworkingClient.EventReceived -= Receive;
        SceneManager.activeSceneChanged -= SceneChanged;
        // Iterates a copy of the values, so changes to Actors during destruction cannot break the
        // enumeration.
        foreach (MaskarnController actor in new List<MaskarnController>(Actors.Values)) if (actor != null) Object.Destroy(actor);
        Actors.Clear();
        _pending.Clear();
    }

    internal static void Send(string action, params object[] data)
    {
        // Only the host in a room sends; in offline play and on clients this does nothing. The
        // payload shape [Marker, action, data] is the one Receive checks.
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(Code, new object[] { Marker, action, data }, new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
    }

    internal void Tick()
    {
        if (Time.time < _next || Visual == null) return;
        _next = Time.time + .5f;
        // Loops over a copy because applied entries are removed from _pending inside the loop.
        foreach (KeyValuePair<int, object[]> item in new Dictionary<int, object[]>(_pending))
            if (Actors.TryGetValue(item.Key, out MaskarnController? actor) && actor != null) { actor.ApplySnapshot(item.Value); _pending.Remove(item.Key); }
        // The roll needs the host (or single player), a generated level and the Main game state.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || _rolled || !SemiFunc.RunIsLevel() || LevelGenerator.Instance == null || !LevelGenerator.Instance.Generated || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) return;
        // The first Main tick only records the time; e.g. Main seen at 100.0 s, the ticks at
        // 100.5, 101.0 and 101.5 return, and the roll happens at 102.0.
        if (_mainSeenAt < 0f) { _mainSeenAt = Time.realtimeSinceStartup; MonsterLure.Logger.LogInfo($"Maskarn: jeu en phase Main apres {_mainSeenAt - _sceneBegan:F1}s; aucune apparition pendant le loading."); return; }
        if (Time.realtimeSinceStartup - _mainSeenAt < 2f) return;
        // Set before rolling so a failed roll is not repeated in this scene.
        _rolled = true;
        // Random.Range with ints excludes its maximum, so OneChanceIn 50 yields 0..49 and spawns
        // one time in 50; a value of 1 always spawns.
        if (Actors.Count <= 0 && _enabled.Value && (_force.Value || UnityEngine.Random.Range(0, _chance.Value) == 0))
            _spawnRoutine = _plugin.StartCoroutine(SpawnAfterLoading(_sceneToken));
    }

    private IEnumerator SpawnAfterLoading(int token)
    {
        Stopwatch watch = Stopwatch.StartNew();
        // Chargement asynchrone volontaire: loader/menu jouent avant le Main.
        ResourceRequest request = Resources.LoadAsync<GameObject>("enemies/Enemy - Slow Walker");
        yield return request;
        // Cleared once the load completes; the scene may have changed meanwhile, so every
        // precondition is checked again before spawning.
        _spawnRoutine = null;
        if (token != _sceneToken || !SemiFunc.IsMasterClientOrSingleplayer() || !SemiFunc.RunIsLevel() || GameDirector.instance == null || GameDirector.instance.currentState != GameDirector.gameState.Main) yield break;
        GameObject? native = request.asset as GameObject;
        if (native == null) { MonsterLure.Logger.LogError("Maskarn: base native introuvable."); yield break; }
        MonsterLure.Logger.LogInfo($"Maskarn: base native chargee en asynchrone en {watch.ElapsedMilliseconds} ms, apres le loading.");
        PlayerAvatar player = PlayerAvatar.instance;
        if (player == null) yield break;
        MethodInfo? levelPointMethod = AccessTools.Method(typeof(SemiFunc), "LevelPointGetPlayerDistance");
        // Builds the argument list for either a 3- or 4-parameter form of
        // LevelPointGetPlayerDistance, found by reflection, around the player's position.
        object[] arguments = levelPointMethod!.GetParameters().Length == 4 ? new object[] { player.transform.position, 12f, 45f, false } : new object[] { player.transform.position, 12f, 45f };
        LevelPoint? spawnPoint = levelPointMethod!.Invoke(null, arguments) as LevelPoint;
        // The level point must have a NavMesh position within 2 units on any area (NavMesh.AllAreas), and
        // the enemy is placed there.
        if (spawnPoint == null || !NavMesh.SamplePosition(spawnPoint.transform.position, out NavMeshHit hit, 2f, NavMesh.AllAreas)) { MonsterLure.Logger.LogWarning("Maskarn: aucun point de navigation sur pour l'apparition."); yield break; }
        watch.Restart();
        // The finally block clears the flag even if instantiation throws, so later unrelated
        // EnemyParent instances are not tagged.
        Spawning = true;
        try
        {
            // In a room, a room object carries Marker as instantiation data so every client's
            // postfix recognises it; offline, the loaded prefab is cloned directly.
            GameObject gameObject = PhotonNetwork.InRoom
                ? PhotonNetwork.InstantiateRoomObject("enemies/Enemy - Slow Walker", hit.position, Quaternion.identity, 0, new object[] { Marker })
                : Object.Instantiate(native, hit.position, Quaternion.identity);
            EnemyParent parent = gameObject.GetComponent<EnemyParent>();
            // Forces SetupDone on the host as well, as the postfix does.
            AccessTools.Field(typeof(EnemyParent), "SetupDone").SetValue(parent, true);
            Enemy enemy = gameObject.GetComponentInChildren<Enemy>(true);
            AccessTools.Method(typeof(Enemy), "EnemyTeleported")?.Invoke(enemy, new object[] { hit.position });
            EnemyDirector.instance.FirstSpawnPointAdd(parent);
            MonsterLure.Logger.LogInfo($"Maskarn: ennemi additionnel cree en {watch.ElapsedMilliseconds} ms, 650 PV; validation en jeu requise.");
        }
        finally { Spawning = false; }
    }

    private void Receive(EventData packet)
    {
        // Accepted only on a non-host client in a room, from the current master, with this event
        // code and the [Marker, action, data] shape.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && packet.Code == Code &&
            packet.Sender == PhotonNetwork.MasterClient?.ActorNumber && packet.CustomData is object[] payload && payload.Length == 3 &&
            payload[0] is string marker && marker == Marker && payload[1] is string action && payload[2] is object[] data)
        {
            // Snapshots need 7 items with the id first; without a controller they are buffered,
            // but once 16 ids are waiting, further snapshots are dropped, even for ids already
            // buffered.
            if (action == "snapshot" && data.Length == 7 && data[0] is int snapshotId)
            {
                if (Actors.TryGetValue(snapshotId, out MaskarnController? actor) && actor != null) actor.ApplySnapshot(data);
                else if (_pending.Count < 16) _pending[snapshotId] = data;
            }
            else if (action == "capture" && data.Length == 3 && data[0] is int captureEnemy && data[1] is int captureTarget && data[2] is double captured)
            {
                // Resolves the captured player from its PhotonView id; unknown ids are ignored.
                PlayerAvatar? target = PhotonView.Find(captureTarget)?.GetComponent<PlayerAvatar>();
                if (target != null && Actors.TryGetValue(captureEnemy, out MaskarnController? actor) && actor.Web != null) actor.Web.CaptureRemote(target, captured);
            }
            else if (action == "idleLaugh" && data.Length == 3 && data[0] is int idleEnemy && data[1] is double idleStart && data[2] is float idleVolume
                && !float.IsNaN(idleVolume) && idleStart >= PhotonNetwork.Time - 5 && idleStart <= PhotonNetwork.Time + 1
                && Actors.TryGetValue(idleEnemy, out MaskarnController? idleActor) && idleActor != null)
                idleActor.PlayIdleLaugh(idleStart, idleVolume);
            else if (action == "sighting" && data.Length == 3 && data[0] is int sightingEnemy && data[1] is double sightingStart
                && data[2] is float sightingVolume && !float.IsNaN(sightingVolume)
                && sightingStart >= PhotonNetwork.Time - 4 && sightingStart <= PhotonNetwork.Time + 1
                && Actors.TryGetValue(sightingEnemy, out MaskarnController? sightingActor) && sightingActor != null)
                sightingActor.PlaySighting(sightingStart, sightingVolume);
            else if (action == "castLaugh" && data.Length == 3 && data[0] is int laughEnemy && data[1] is double laughStart
                && data[2] is float laughVolume && !float.IsNaN(laughVolume)
                && laughStart >= PhotonNetwork.Time - 5 && laughStart <= PhotonNetwork.Time + 1
                && Actors.TryGetValue(laughEnemy, out MaskarnController? laughActor) && laughActor != null)
                laughActor.PlayCastLaugh(laughStart, laughVolume);
            else if (action == "poison" && data.Length == 1 && data[0] is int viewId)
            { PlayerAvatar? player = PhotonView.Find(viewId)?.GetComponent<PlayerAvatar>(); if (player != null) PoisonFlash.Show(player); }
        }
    }
}

/// <summary>
/// Runs after every EnemyParent.Awake and converts only instances marked as this mod's spawn.
/// </summary>
[HarmonyPatch(typeof(EnemyParent), "Awake")]
internal static class MaskarnSpawnPatch
{
    static void Postfix(EnemyParent __instance)
    {
        object?[]? data = __instance.GetComponent<PhotonView>()?.InstantiationData;
        // Continues when the local spawn flag is set (host) or when instantiation data starts with
        // Marker (room objects on every client); other enemies return here.
        if (!MaskarnNetwork.Spawning && (data == null || data.Length == 0 || data[0] as string != MaskarnNetwork.Marker)) return;
        AccessTools.Field(typeof(EnemyParent), "SetupDone").SetValue(__instance, true);
        Enemy? enemy = __instance.GetComponentInChildren<Enemy>(true);
        // Adds the controller once, even if Awake runs again on the same object.
        if (enemy != null && enemy.GetComponent<MaskarnController>() == null) enemy.gameObject.AddComponent<MaskarnController>();
    }
}
