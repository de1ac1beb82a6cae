// Scenario `chest`: on a floor where a player holds the rainbow aura, the host's 5 % roll is won,
// one bonus UltraRare cosmetic chest spawns near a player, the guest reads its state, and the
// extraction limit is raised by one while it counts.
using System;
using System.Linq;
using MonsterLure;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public static class ChestScenario
{
    public const int LuckySeed = 57; // a floor where the rainbow aura is held and the 5 % roll is won

    public static void Run()
    {
        HostLevel.LoadPlugin("[Maskarn]\nEnabled = false\n");
        Floor(LuckySeed);
        Console.WriteLine("Snapshot: " + AurasScenario.Snapshot());
        Console.WriteLine("Chest state: " + TeamAuras.Current.ChestState);
        HostLevel.Step(420);
        Console.WriteLine("Chest state: " + TeamAuras.Current.ChestState + ", snapshot: " + AurasScenario.Snapshot());
        var chests = Object.FindObjectsOfType<CosmeticWorldObject>();
        foreach (var chest in chests) Console.WriteLine($"  {chest.name} at {chest.transform.position}, bonus: {RainbowChestDrop.IsBonus(chest, out string level)} {level}");
        Extract(chests);
        PhotonNetwork.LeaveRoom();
        Console.WriteLine($"Exceptions: {Frame.Errors.Count}");
    }

    /// <summary>A host floor of six players with an UltraRare chest among the level's cosmetic setups.</summary>
    public static void Floor(int seed)
    {
        HostLevel.Build(6);
        PhotonNetwork.CreateRoom("Host", "Guest", "P3", "P4", "P5", "P6");
        RegisterChest();
        UnityEngine.Random.InitState(seed);
        HostLevel.Generate();
        HostLevel.Step(160);
    }

    public static void RegisterChest()
    {
        const string path = "Cosmetics/Cosmetic Chest UltraRare";
        if (!Resources.Registered.ContainsKey(path))
        {
            var prefab = new GameObject("Cosmetic Chest UltraRare");
            prefab.SetActive(false);
            prefab.AddComponent<PhotonView>();
            prefab.AddComponent<CosmeticWorldObject>().rarity = SemiFunc.Rarity.UltraRare;
            Object.DontDestroyOnLoad(prefab);
            Resources.Registered[path] = prefab;
        }
        ValuableDirector.instance.cosmeticWorldObjectSetups.Add(new CosmeticWorldObjectSetup
            { rarity = SemiFunc.Rarity.UltraRare, prefab = new PrefabRef { Prefab = (GameObject)Resources.Registered[path], ResourcePath = path } });
    }

    public static void Extract(CosmeticWorldObject[] chests)
    {
        var director = ValuableDirector.instance;
        director.cosmeticWorldObjectsExtracted = director.CosmeticWorldObjectLevelLoopsClampedGet(); // the level's own chests are out
        Console.WriteLine($"Native chests extracted {director.cosmeticWorldObjectsExtracted} of native limit {director.CosmeticWorldObjectLevelLoopsClampedGet()}");
        foreach (var chest in chests) { chest.ExtractRPC(); Console.WriteLine($"  extract {chest.name}: {chest.extracted}"); }
        Console.WriteLine($"Extracted {director.cosmeticWorldObjectsExtracted}, one past the native limit");
    }
}
