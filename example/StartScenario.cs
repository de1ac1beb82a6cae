// Scenario `start`: the loader starts the plug-in on a config from an older version, a level is
// built and generated, an enemy spawns, and frames tick.
using System;
using System.Linq;
using UnityEngine;

namespace Example;

public static class StartScenario
{
    public static void Run()
    {
        // A config from an older version: only the legacy General/ActivateKey is set.
        HostLevel.LoadPlugin("[General]\nActivateKey = G\n");
        Console.WriteLine("Config after Awake:");
        Console.WriteLine(System.IO.File.ReadAllText(HostLevel.Plugin.Config.ConfigFilePath));
        HostLevel.Build();
        HostLevel.Generate();
        var enemy = HostLevel.SpawnEnemy(new Vector3(6f, 0f, -4f));
        Console.WriteLine($"Enemy spawned: {enemy?.GetComponentInParent<EnemyParent>()?.enemyName}");
        HostLevel.Step(120);
        var health = HostLevel.Players[0].playerHealth;
        health.Hurt(10, false); health.Heal(5, false);
        Console.WriteLine($"Player 1 health after Hurt(10) and Heal(5): {health.health}");
        Console.WriteLine("Methods patched by the plug-in:");
        foreach (var method in HarmonyLib.Harmony.GetAllPatchedMethods())
        {
            var info = HarmonyLib.Harmony.GetPatchInfo(method);
            Console.WriteLine($"  {method.DeclaringType.Name}.{method.Name}: " + string.Join(", ",
                info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Select(p => p.PatchMethod.DeclaringType.Name).Distinct()));
        }
        Console.WriteLine($"Frames ticked: {Time.frameCount}, exceptions: {Frame.Errors.Count}");
    }
}
