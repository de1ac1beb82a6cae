/*
 * Checks plugin startup on a new level: the config file shows the legacy key carried over and
 * marked as migrated, the orb system exists, and PlayerController.Start and PlayerHealth.Hurt are
 * patched. Sixty frames run with the console captured, so the first player's Start prefix and
 * postfix log lines can be found, and no errors may be recorded.
 */
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace MonsterLure.Tests;

public class StartTests
{
    [Fact]
    public void Awake_MigratesLegacyKey_CreatesSystems_AppliesPatches_AndFramesTick()
    {
        Host.NewLevel();
        string config = File.ReadAllText(Host.Plugin.Config.ConfigFilePath);
        Assert.Contains("AttractionKey = G", config);
        Assert.Contains("MigratedToModSettings = true", config);
        Assert.NotNull(Host.Plugin.OrbSystem);
        var patched = Harmony.GetAllPatchedMethods().Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        Assert.Contains("PlayerController.Start", patched);
        Assert.Contains("PlayerHealth.Hurt", patched);
        var log = new StringWriter();
        var console = System.Console.Out;
        System.Console.SetOut(log);
        try { HostLevel.Step(60); }
        finally { System.Console.SetOut(console); }
        Assert.Contains("Player 1 (PlayerController) Start Prefix", log.ToString());
        Assert.Contains("Player 1 (PlayerController) Start Postfix", log.ToString());
        Assert.Empty(Frame.Errors);
    }
}
