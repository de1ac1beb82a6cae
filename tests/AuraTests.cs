/*
 * Exercises the team auras from end to end: the host gives each player an aura and publishes a
 * snapshot under one room property, guests load it, and the auras then change damage, heals,
 * speed, grab reach, halos and a bonus chest. Floor builds each scenario in a fixed order,
 * publishing any ready-made snapshot before switching actor and generating, so generation finds it
 * already set. The snapshot is an object array of floor key, player view IDs, one aura per player
 * and the chest state. Config entries live on the plugin shared by all tests, so Dispose resets
 * each one these tests change. The last two tests call the rule functions directly.
 */
using System;
using System.Linq;
using Example;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MonsterLure.Tests;

public class AuraTests : IDisposable
{
    const string Key = "MonsterLure.Auras.v1";

    /// <summary>
    /// Slot 0 of a snapshot must equal this for a guest to load it; the guest theory uses "9/Other"
    /// to stand for another floor.
    /// </summary>
    static string FloorKey => RunManager.instance.levelsCompleted + "/" + RunManager.instance.levelCurrent.name;
    /// <summary>
    /// View IDs in player order, matching the aura array position by position.
    /// </summary>
    static int[] Ids => HostLevel.Players.Select(p => p.photonView.ViewID).ToArray();
    /// <summary>
    /// The as cast gives null when the property is absent or not an object array, which the lobby
    /// check reads as cleared.
    /// </summary>
    static object[] Snapshot => PhotonNetwork.CurrentRoom.CustomProperties[Key] as object[];

    /// <summary>A four-player floor in a room, the given snapshot already published, played as the given actor.</summary>
    static void Floor(Func<object[]> snapshot = null, int actor = 1, Action before = null)
    {
        Host.NewLevel(4);
        PhotonNetwork.CreateRoom("Host", "Guest", "P3", "P4");
        // Published before the actor switch and generation, so a guest finds the snapshot already
        // in the room when its level is generated.
        if (snapshot != null) PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { Key, snapshot() } });
        PhotonNetwork.SwitchTo(actor);
        // Actor numbers start at 1 while Players is indexed from 0.
        PlayerAvatar.instance = HostLevel.Players[actor - 1];
        // Runs before Generate, so anything registered here exists while the floor is set up.
        before?.Invoke();
        HostLevel.Generate();
        HostLevel.Step(180);
    }

    /// <summary>
    /// FirstOrDefault gives null for a player with no halo, which the guest theory treats as not
    /// loaded.
    /// </summary>
    static AuraHalo Halo(PlayerAvatar player) => player.GetComponentsInChildren<AuraHalo>().FirstOrDefault();

    /// <summary>
    /// The plugin and its config outlive each test, so every entry changed below goes back to its
    /// default before the room is left and a fresh level loads.
    /// </summary>
    public void Dispose()
    {
        var config = Host.Plugin.Config;
        config.Bind("Interface", "AuraPanelStyle", "Discret").Value = "Discret";
        config.Bind("Aura Visuals", "Quality", AuraQuality.Haute).Value = AuraQuality.Haute;
        config.Bind("Aura Visuals", "Cinematic", true).Value = true;
        PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
    }

    [Fact]
    public void Host_GivesEachPlayerAnAura_Publishes_RevealsIt_AndClearsOutsideLevels()
    {
        Floor();
        Assert.Equal(FloorKey, Snapshot[0]);
        Assert.Equal(Ids, (int[])Snapshot[1]);
        var auras = (int[])Snapshot[2];
        // Sixteen auras, numbered 0 to 15.
        Assert.All(auras, a => Assert.InRange(a, 0, 15));
        for (int i = 0; i < 4; i++) Assert.Equal(auras[i], Halo(HostLevel.Players[i]).Aura);
        HostLevel.Step(300);
        var drawn = GUI.Drawn.Select(d => d.Text).ToList();
        Assert.Contains("AURA OBTENUE", drawn);
        Assert.Contains(TeamAuras.Names[auras[0]] + " · " + AuraRules.Powers[auras[0]], drawn);
        // "Masque" hides the panel; one frame is enough for the team powers title to stop being
        // drawn.
        Host.Plugin.Config.Bind("Interface", "AuraPanelStyle", "Discret").Value = "Masque";
        HostLevel.Step(1);
        Assert.DoesNotContain("POUVOIRS ACTIFS DE L'ÉQUIPE", GUI.Drawn.Select(d => d.Text));
        // Leaving for a non-level scene must remove the room property and deactivate the team's
        // auras.
        SceneManager.LoadScene("Lobby");
        HostLevel.Step(30);
        Assert.Null(Snapshot);
        Assert.False(TeamAuras.Current.Active(auras[0]));
        Assert.Empty(Frame.Errors);
    }

    [Theory]
    [InlineData(true, 4, true)]
    [InlineData(false, 4, false)] // a snapshot of another floor
    [InlineData(true, 16, false)] // an aura value out of range
    public void Guest_LoadsOnlyAValidSnapshotOfThisFloor(bool thisFloor, int aura, bool loaded)
    {
        // Actor 2 is a guest. The snapshot loads only when its floor key matches and every aura is
        // within 0–15, so 16 rejects the whole snapshot.
        Floor(() => new object[] { thisFloor ? FloorKey : "9/Other", Ids, new[] { 0, aura, 2, 3 }, 0 }, actor: 2);
        Assert.Equal(loaded, Halo(HostLevel.Players[1]) != null);
        // Aura 0 sits in slot 0, so it is active only when the snapshot was accepted.
        Assert.Equal(loaded, TeamAuras.Current.Active(0));
    }

    [Fact]
    public void Auras_ChangeDamageHealAndStats_InThePatchedMethods()
    {
        // Bleue (damage −6 %), Blanche (a shielded hit −20 %), Rose (heal +18 %), Orange (sprint +6 %), all linked.
        Floor(() => new object[] { FloorKey, Ids, new[] { 4, 7, 6, 2 }, 0 });
        var player = HostLevel.Players[0];
        var health = player.playerHealth;
        health.health = 50;
        health.Hurt(20, false);
        // 20 × 0.94 (Bleue) × 0.8 (Blanche) = 15.04, so 15 is taken and 50 − 15 = 35.
        Assert.Equal(35, health.health);
        health.Heal(10, false);
        // 10 × 1.18 (Rose) = 11.8; 11 is added now (35 + 11 = 46) and the 0.8 left over is carried
        // to a later heal.
        Assert.Equal(46, health.health);
        var controller = player.GetComponent<PlayerController>();
        controller.sprinting = true;
        controller.FixedUpdate();
        // The base sprint speed of 3 scaled by Orange's 1.06.
        Assert.Equal(3f * 1.06f, controller.SpeedCurrent, 4);
        // Grab reach (4 m): out of reach at 4.2 m with no grab-range aura; Violette (+15 %, linked) reaches 4.6 m.
        var item = new GameObject("Grab target").AddComponent<PhysGrabObject>();
        item.transform.position = player.transform.position + Vector3.back * 4.2f;
        player.GetComponent<PhysGrabber>().RayCheck(true);
        // 4.2 m lies past the 4 m reach, so nothing is grabbed.
        Assert.False(player.GetComponent<PhysGrabber>().grabbed);
        // Violette (5) replaces Bleue, giving 4 × 1.15 = 4.6 m: 4.8 m is still out of reach and
        // 4.2 m is now in reach.
        Floor(() => new object[] { FloorKey, Ids, new[] { 5, 7, 6, 2 }, 0 });
        var grabber = HostLevel.Players[0].GetComponent<PhysGrabber>();
        item = new GameObject("Grab target").AddComponent<PhysGrabObject>();
        item.transform.position = grabber.transform.position + Vector3.back * 4.8f;
        grabber.RayCheck(true);
        Assert.False(grabber.grabbed);
        item.transform.position = grabber.transform.position + Vector3.back * 4.2f;
        grabber.RayCheck(true);
        Assert.Same(item, grabber.grabbedPhysGrabObject);
    }

    [Fact]
    public void Halos_AreRebuiltOnAQualityChange_AndCinematicChoosesTheBuild()
    {
        // Rouge: a sculpted Grise draws a smoke bank with no particle budget.
        Floor(() => new object[] { FloorKey, Ids, new[] { 0, 0, 0, 0 }, 0 });
        var halo = Halo(HostLevel.Players[0]);
        // Counts inactive children too, so a disabled particle system still adds to the budget.
        int Budget(AuraHalo h) => h.GetComponentsInChildren<ParticleSystem>(true).Sum(p => p.main.maxParticles);
        int haute = Budget(halo);
        Assert.NotNull(halo.GetComponent<AuraCinematic>());
        Host.Plugin.Config.Bind("Aura Visuals", "Quality", AuraQuality.Haute).Value = AuraQuality.Basse;
        // The halo is rebuilt as a new object with a smaller particle budget.
        HostLevel.Step(30);
        var rebuilt = Halo(HostLevel.Players[0]);
        Assert.NotSame(halo, rebuilt);
        Assert.True(Budget(rebuilt) < haute);
        Host.Plugin.Config.Bind("Aura Visuals", "Cinematic", true).Value = false;
        // Cinematic off takes effect when the next floor is built, giving a halo with AuraElements
        // and no AuraCinematic.
        Floor();
        Assert.Null(Halo(HostLevel.Players[0]).GetComponent<AuraCinematic>());
        Assert.NotNull(Halo(HostLevel.Players[0]).GetComponentInChildren<AuraElements>());
        Assert.Empty(Frame.Errors);
    }

    [Fact]
    public void RainbowAura_PendingChest_SpawnsOneSharedBonusChest_AndRaisesTheExtractionLimit()
    {
        // Aura 15 with chest state Pending; the chest is registered before generation so that it
        // can be spawned.
        Floor(() => new object[] { FloorKey, Ids, new[] { 15, 1, 2, 3 }, (int)RainbowChestState.Pending }, before: ChestScenario.RegisterChest);
        HostLevel.Step(420);
        Assert.Equal(RainbowChestState.Created, TeamAuras.Current.ChestState);
        // The host republishes the snapshot with slot 3 set to Created.
        Assert.Equal((int)RainbowChestState.Created, Snapshot[3]);
        var chest = Assert.Single(UnityEngine.Object.FindObjectsOfType<CosmeticWorldObject>());
        Assert.True(RainbowChestDrop.IsBonus(chest, out _));
        var director = ValuableDirector.instance;
        // Already at the clamped extraction limit, the chest still extracts because Created raises
        // the limit by one.
        director.cosmeticWorldObjectsExtracted = director.CosmeticWorldObjectLevelLoopsClampedGet();
        chest.ExtractRPC();
        Assert.True(chest.extracted);
    }

    [Theory]
    [InlineData("Waiting", true, .03f, "Pending")]
    [InlineData("Waiting", true, .05f, "Lost")]
    [InlineData("Waiting", false, .01f, "Waiting")]
    [InlineData("Lost", true, .01f, "Lost")]
    public void RainbowChestRules_RollOnlyWaitingWithTheRainbow(string state, bool rainbow, float sample, string expected)
    {
        var from = Enum.Parse<RainbowChestState>(state);
        // With the rainbow, a Waiting roll of 0.03 becomes Pending and 0.05 becomes Lost, so the
        // threshold lies between them; without the rainbow, Waiting stays Waiting, and Lost never
        // changes.
        Assert.Equal(expected, RainbowChestRules.Roll(from, rainbow, sample).ToString());
        Assert.Equal(3, RainbowChestRules.ExtractionLimit(3, from));
        // Only Created adds an extra extraction: 3 becomes 4.
        Assert.Equal(4, RainbowChestRules.ExtractionLimit(3, RainbowChestState.Created));
    }

    [Fact]
    public void AuraRules_CapReductions_LinkOnlyPairs_AndCarryHealFractions()
    {
        // 0.06, a shielded hit and 0.25 together reduce more than the cap allows, so the
        // multiplier stops at 1 − MaximumDamageReduction.
        Assert.Equal(1 - AuraRules.MaximumDamageReduction, AuraRules.DamageMultiplier(.06f, true, true, .25f), 4);
        // Reductions multiply: 0.94 × 0.8 = 0.752.
        Assert.Equal(.94f * .8f, AuraRules.DamageMultiplier(.06f, true, false, 0f), 4);
        bool[] active = new bool[16], links = new bool[16];
        active[3] = true;
        AuraRules.UpdateTeamLinks(active, links);
        // A lone active aura links nothing.
        Assert.DoesNotContain(true, links);
        active[9] = true;
        AuraRules.UpdateTeamLinks(active, links);
        // Auras 3 and 9 together form a pair, and only those two are linked.
        Assert.True(links[3] && links[9] && links.Count(l => l) == 2);
        float remainder = 0f;
        // 1.2 extra a heal: the fractions carried make the fifth heal a whole 2 extra, float error aside.
        Assert.Equal(new[] { 11, 11, 11, 11, 12 }, Enumerable.Range(0, 5).Select(_ => AuraRules.AmplifyHeal(10, .12f, ref remainder)));
        // Five heals add 6 extra (4 × 1 + 2), so nothing is left to carry.
        Assert.Equal(0f, remainder, 4);
    }
}
