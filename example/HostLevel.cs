/*
 * The host's part of the example: what the loader and the host game do around the plug-in.
 * It creates the plug-in object (so Awake runs), builds a small level (ground, players,
 * valuables, enemies) from the host game's stand-in classes, and steps frames.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Object = UnityEngine.Object;

namespace Example;

public static class HostLevel
{
    public static MonsterLure.MonsterLure Plugin;
    public static readonly List<PlayerAvatar> Players = new();

    /// <summary>The loader's step: a fresh config folder (with optional lines written first) and the plug-in added to an object.</summary>
    public static MonsterLure.MonsterLure LoadPlugin(string configText = null)
    {
        BepInEx.Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "MonsterLure-example-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        if (configText != null) File.WriteAllText(Path.Combine(BepInEx.Paths.ConfigPath, "MonsterLure.MonsterLure.cfg"), configText);
        RegisterBundleArt();
        var manager = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(manager); // the loader's object outlives level changes
        Plugin = manager.AddComponent<MonsterLure.MonsterLure>();
        return Plugin;
    }

    /// <summary>What the placeholder bundles stand for: the Maskarn visual, an animated model with its clips.</summary>
    static void RegisterBundleArt()
    {
        const string visual = "Assets/Maskarn/Maskarn_Visual.prefab";
        if (AssetBundle.Registered.ContainsKey(visual)) return;
        var prefab = new GameObject("Maskarn_Visual"); // active, as a bundle's prefab asset is; it holds no behaviours
        var model = new GameObject("Maskarn_Rig");
        model.transform.SetParent(prefab.transform, false);
        model.AddComponent<SkinnedMeshRenderer>();
        var animation = model.AddComponent<Animation>();
        foreach (string clip in new[] { "Idle", "Walk", "Walk_SadisticLaugh", "Stop_WebCast_CeilingLaugh", "HitReaction" })
            animation.AddClip(new AnimationClip { name = clip }, clip);
        Object.DontDestroyOnLoad(prefab);
        AssetBundle.Registered[visual] = prefab;
    }

    /// <summary>Ground, directors and the run's current level, then a fresh list of players at the given positions.</summary>
    public static void Build(int players = 2)
    {
        Players.Clear();
        var ground = new GameObject("Ground");
        ground.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        var ceiling = new GameObject("Ceiling");
        ceiling.AddComponent<BoxCollider>().size = new Vector3(200f, 1f, 200f);
        ceiling.transform.position = new Vector3(0f, 4.5f, 0f);
        var level = new GameObject("Level");
        level.AddComponent<RunManager>().levelCurrent = new Level { name = "Level - Manor" };
        level.AddComponent<GameDirector>();
        level.AddComponent<EnemyDirector>();
        level.AddComponent<ValuableDirector>();
        level.AddComponent<LevelGenerator>();
        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 1.6f, 0f);
        for (int i = 0; i < players; i++) Player("Player " + (i + 1), new Vector3(i * 2f, 0f, 0f), i + 1);
        PlayerAvatar.instance = Players[0];
        RegisterPrefabs();
        var director = ValuableDirector.instance;
        director.valuablePrefabs.Clear();
        director.valuablePrefabs.Add((GameObject)Resources.Registered["Valuables/Valuable Vase"]);
        director.valuablePrefabs.Add((GameObject)Resources.Registered["Valuables/Valuable Clock"]);
        for (int i = 0; i < 3; i++)
        {
            var volume = new GameObject("Valuable Volume " + (i + 1));
            volume.transform.position = new Vector3(4f + i * 2f, 0.3f, 3f);
            volume.AddComponent<ValuableVolume>();
        }
        for (int i = 0; i < 4; i++)
        {
            var point = new GameObject("Level Point " + (i + 1));
            point.transform.position = new Vector3(i * 6f - 9f, 0f, 8f);
            LevelGenerator.Instance.LevelPathPoints.Add(point.AddComponent<LevelPoint>());
        }
    }

    /// <summary>The host game's prefabs, as Resources and the Photon pool find them.</summary>
    static void RegisterPrefabs()
    {
        if (Resources.Registered.ContainsKey(EnemyPrefab)) return;
        foreach (string name in new[] { "Valuables/Valuable Vase", "Valuables/Valuable Clock" })
        {
            var valuable = RegisterValuable(name, 0.4f);
            Resources.Registered[valuable.name] = valuable;
        }
        var parent = new GameObject("Enemy - Slow Walker");
        parent.SetActive(false);
        parent.AddComponent<EnemyParent>().enemyName = "Slow Walker";
        var body = new GameObject("Enable");
        body.transform.SetParent(parent.transform, false);
        parent.GetComponent<EnemyParent>().EnableObject = body;
        var enemy = new GameObject("Enemy");
        enemy.transform.SetParent(body.transform, false);
        enemy.AddComponent<PhotonView>();
        enemy.AddComponent<NavMeshAgent>().speed = 2f;
        enemy.AddComponent<EnemyNavMeshAgent>();
        enemy.AddComponent<EnemyHealth>();
        enemy.AddComponent<EnemyStateStunned>();
        enemy.AddComponent<EnemyStateInvestigate>();
        enemy.AddComponent<EnemyStateDespawn>();
        enemy.AddComponent<EnemyVision>();
        enemy.AddComponent<Enemy>();
        var rigidbody = new GameObject("Enemy Rigidbody");
        rigidbody.transform.SetParent(enemy.transform, false);
        rigidbody.AddComponent<Rigidbody>();
        rigidbody.AddComponent<PhysGrabObject>();
        rigidbody.AddComponent<EnemyRigidbody>().followTarget = enemy.transform;
        Object.DontDestroyOnLoad(parent);
        Resources.Registered[EnemyPrefab] = parent;
    }

    /// <summary>A valuable's prefab (inactive, grabbable, of the given size), registered for Resources under its path.</summary>
    public static GameObject RegisterValuable(string path, float size)
    {
        var valuable = new GameObject(path.Substring(path.LastIndexOf('/') + 1));
        valuable.SetActive(false);
        valuable.AddComponent<PhotonView>();
        valuable.AddComponent<Rigidbody>();
        valuable.AddComponent<BoxCollider>().size = Vector3.one * size;
        valuable.AddComponent<PhysGrabObject>();
        valuable.AddComponent<PhysGrabObjectImpactDetector>();
        valuable.AddComponent<ValuableObject>();
        Object.DontDestroyOnLoad(valuable);
        Resources.Registered[path] = valuable;
        return valuable;
    }

    public const string EnemyPrefab = "enemies/Enemy - Slow Walker";

    /// <summary>The enemy director's spawn: the prefab through the Photon pool, as the host game does.</summary>
    public static Enemy SpawnEnemy(Vector3 position)
    {
        GameObject go = PhotonNetwork.InRoom
            ? PhotonNetwork.InstantiateRoomObject(EnemyPrefab, position, Quaternion.identity)
            : PhotonNetwork.PrefabPool.Instantiate(EnemyPrefab, position, Quaternion.identity);
        if (go == null) return null;
        go.SetActive(true);
        var parent = go.GetComponent<EnemyParent>();
        EnemyDirector.instance.FirstSpawnPointAdd(parent);
        return go.GetComponentInChildren<Enemy>(true);
    }

    /// <summary>The level generator's end: the host fills the valuable volumes, then the level is ready.</summary>
    public static void Generate()
    {
        ValuableDirector.instance.StartCoroutine(ValuableDirector.instance.SetupHost());
        Step(10);
        LevelGenerator.Instance.Generated = true;
        GameDirector.instance.currentState = GameDirector.gameState.Main;
    }

    public static PlayerAvatar Player(string name, Vector3 position, int actor)
    {
        var go = new GameObject(name);
        go.SetActive(false); // as a prefab: every component is on before Awake runs
        go.transform.position = position;
        go.AddComponent<PhotonView>().OwnerActorNr = actor;
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PlayerTumble>();
        go.AddComponent<PhysGrabber>();
        var avatar = go.AddComponent<PlayerAvatar>();
        if (actor == 1) go.AddComponent<PlayerController>();
        go.SetActive(true);
        Players.Add(avatar);
        return avatar;
    }

    public static void Step(int frames = 1, float dt = 1f / 60f)
    {
        for (int i = 0; i < frames; i++) Frame.Step(dt);
    }
}
