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
        Plugin = new GameObject("BepInEx_Manager").AddComponent<MonsterLure.MonsterLure>();
        return Plugin;
    }

    /// <summary>Ground, directors and the run's current level, then players at the given positions.</summary>
    public static void Build(int players = 2)
    {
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
    }

    public static PlayerAvatar Player(string name, Vector3 position, int actor)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        go.AddComponent<PhotonView>().OwnerActorNr = actor;
        go.AddComponent<Rigidbody>();
        go.AddComponent<CapsuleCollider>();
        go.AddComponent<PlayerHealth>();
        go.AddComponent<PlayerTumble>();
        go.AddComponent<PhysGrabber>();
        var avatar = go.AddComponent<PlayerAvatar>();
        if (actor == 1) go.AddComponent<PlayerController>();
        Players.Add(avatar);
        return avatar;
    }

    public static void Step(int frames = 1, float dt = 1f / 60f)
    {
        for (int i = 0; i < frames; i++) Frame.Step(dt);
    }
}
