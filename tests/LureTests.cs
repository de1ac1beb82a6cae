// Lure cast, cooldown HUD and rare orb (jobs 2, 3, 4): the host's orb, its unlock (by the host, or
// by a guest through the host), the cast that pulls and stuns the enemies in range, the cooldown
// and its HUD.
using System;
using System.Linq;
using BepInEx.Configuration;
using Example;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using HarmonyLib;
using Object = UnityEngine.Object;

namespace MonsterLure.Tests;

public class LureTests : IDisposable
{
    static ConfigFile Config => Host.Plugin.Config;
    static ConfigEntry<bool> Force => Config.Bind("Rare Orb", "ForceSpawnForTesting", false);
    static ConfigEntry<bool> Light => Config.Bind("Rare Orb", "OrbDynamicLight", false);
    static ConfigEntry<bool> ShowHud => Config.Bind("Interface", "ShowCooldownHUD", true);
    static ConfigEntry<float> Cooldown => Config.Bind("Gameplay", "Cooldown", 8f);

    public void Dispose()
    {
        Force.Value = false;
        Light.Value = false;
        ShowHud.Value = true;
        Cooldown.Value = 8f;
        PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
    }

    /// <summary>Host and guest in a room, the orb forced, the level generated; the host aims at (0, 0, 8).</summary>
    static ValuableObject Level(Action configure = null)
    {
        Host.NewLevel();
        PhotonNetwork.CreateRoom("Host", "Guest");
        Force.Value = true;
        configure?.Invoke();
        HostLevel.Generate();
        var camera = Camera.main.transform;
        camera.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, 8f) - camera.position);
        return OrbScenario.FindOrb();
    }

    static void GrabAndPress(PlayerAvatar player, ValuableObject orb, KeyCode key)
    {
        player.transform.position = orb.transform.position + Vector3.right;
        player.physGrabber.RayCheck(true);
        Press(key);
    }

    static KeyCode Lure => Enum.Parse<KeyCode>(Host.Plugin.CurrentKey);
    static void Press(KeyCode key) { Input.Press(key); HostLevel.Step(); }
    static int Visuals() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "MonsterLure_TargetEffect");

    [Fact]
    public void RareOrb_IsForcedOnSetup_GuestLearnsItAndUnlocksThroughHost_NewSceneClearsIt()
    {
        var orb = Level(() => Light.Value = true);
        Assert.NotNull(orb);
        Assert.Equal(5000f, orb.dollarValueCurrent);
        Assert.NotNull(orb.GetComponentInChildren<MagicAura>());
        Assert.NotNull(orb.GetComponentInChildren<Light>());
        OrbScenario.AsGuest();
        PhotonNetwork.Deliver(); // the host's "items" broadcast
        HostLevel.Step();
        Assert.Equal(0, PhotonNetwork.Pending(1)); // items known: no "items?"
        GrabAndPress(HostLevel.Players[1], orb, KeyCode.E);
        Assert.False(Host.Plugin.OrbSystem.Unlocked);
        OrbScenario.AsHost();
        PhotonNetwork.Deliver(); // "orb": the host consumes it and sends "grant"
        OrbScenario.AsGuest();
        PhotonNetwork.Deliver();
        Assert.True(Host.Plugin.OrbSystem.Unlocked);
        HostLevel.Step();
        Assert.True(orb == null);
        SceneManager.LoadScene("Level 2");
        Assert.False(Host.Plugin.OrbSystem.Unlocked);
        // Single player (no room): the forced orb is a level valuable too, and holding it with E unlocks the lure.
        Host.NewLevel();
        HostLevel.Generate();
        orb = OrbScenario.FindOrb();
        Assert.Equal(5000f, orb.dollarValueCurrent);
        GrabAndPress(HostLevel.Players[0], orb, KeyCode.E);
        Assert.True(Host.Plugin.OrbSystem.Unlocked);
        Assert.Empty(Frame.Errors);
    }

    [Fact]
    public void GuestWithoutItems_AsksHost_AndLearnsTheOrb()
    {
        var orb = Level();
        OrbScenario.AsGuest();
        HostLevel.Step();
        Assert.Equal(1, PhotonNetwork.Pending(1));
        OrbScenario.AsHost();
        PhotonNetwork.Deliver();
        OrbScenario.AsGuest();
        PhotonNetwork.Deliver(); // the "items" broadcast, then the answer
        Assert.Equal(orb.GetComponent<PhotonView>().ViewID, Traverse.Create(Host.Plugin.OrbSystem).Field("_remoteOrbView").GetValue<int>());
    }

    [Fact]
    public void LureCast_PullsEnemiesInRadiusThenStuns_SkipsOneOutside_StartsCooldownAndEffects()
    {
        var orb = Level();
        var near = HostLevel.SpawnEnemy(new Vector3(4f, 0f, 10f));
        var far = HostLevel.SpawnEnemy(new Vector3(30f, 0f, 30f));
        OrbScenario.AsGuest(); PhotonNetwork.Deliver(); OrbScenario.AsHost(); // the guest takes the "items" broadcast
        GrabAndPress(HostLevel.Players[0], orb, KeyCode.E);
        Assert.True(Host.Plugin.OrbSystem.Unlocked);
        Press(Lure);
        Assert.Equal(1, Visuals());
        Assert.Single(Object.FindObjectsOfType<OrbSpellCable>());
        Assert.Contains(Object.FindObjectsOfType<AudioSource>(), a => a.clip?.name == "Orb_Spawning_Song");
        Assert.Equal(2, PhotonNetwork.Pending(2)); // "castFx" and one "beam" for the guest
        near.StateInvestigate.Set(new Vector3(20f, 0f, 20f), false); // the AI's own order is overridden
        HostLevel.Step(60 * 2);
        Assert.False(near.IsStunned());
        HostLevel.Step(60);
        Assert.True(near.IsStunned());
        Assert.True(Vector3.Distance(near.transform.position, new Vector3(0f, 0f, 8f)) < 0.1f);
        Assert.Equal(new Vector3(30f, 0f, 30f), far.transform.position);
        Assert.False(far.IsStunned());
        Assert.Empty(Frame.Errors);
    }

    [Theory]
    [InlineData(false)] // the orb is still locked
    [InlineData(true)]  // a second press during the cooldown
    public void Press_WhileLockedOrOnCooldown_CastsNothing(bool unlock)
    {
        var orb = Level();
        if (unlock) { GrabAndPress(HostLevel.Players[0], orb, KeyCode.E); Press(Lure); }
        var first = GameObject.Find("MonsterLure_TargetEffect");
        HostLevel.Step(60);
        Press(Lure);
        Assert.Equal(unlock ? 1 : 0, Visuals());
        Assert.True(GameObject.Find("MonsterLure_TargetEffect") == first);
        Assert.Contains(GUI.Drawn, d => d.Text == (unlock ? "Patiente avant de relancer" : "Pouvoir verrouille — Trouve et absorbe l'orbe rare !"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CooldownHud_ShowsRemainingThenReady_OnlyWhenEnabled(bool show)
    {
        var orb = Level(() => { ShowHud.Value = show; Cooldown.Value = 3f; });
        GrabAndPress(HostLevel.Players[0], orb, KeyCode.E);
        Press(Lure);
        HostLevel.Step(60);
        Assert.Equal(show, LureScenario.Hud().Contains("MonsterLure : 2.0 s | Recharge en cours"));
        HostLevel.Step(60 * 2 + 1);
        Assert.Equal(show, LureScenario.Hud().Contains("MonsterLure pret ! | Capacite disponible"));
        Assert.Equal(show, GUI.Drawn.Any(d => d.Text?.StartsWith("MonsterLure") ?? false));
    }

    [Theory]
    [InlineData(true, 1)]   // the guest the host granted: the host casts
    [InlineData(false, 0)]  // any other guest: dropped
    public void GuestCast_HonouredOnlyForTheGrantedGuest(bool granted, int casts)
    {
        var orb = Level();
        HostLevel.SpawnEnemy(new Vector3(2f, 0f, 9f));
        OrbScenario.AsGuest();
        PhotonNetwork.Deliver();
        if (granted) { GrabAndPress(HostLevel.Players[1], orb, KeyCode.E); OrbScenario.AsHost(); PhotonNetwork.Deliver(); OrbScenario.AsGuest(); PhotonNetwork.Deliver(); }
        else Traverse.Create(Host.Plugin.OrbSystem).Property("Unlocked").SetValue(true);
        Press(Lure);
        Assert.Equal(0, Visuals()); // a guest's key only sends "cast"
        Assert.Equal(1, PhotonNetwork.Pending(1));
        OrbScenario.AsHost();
        PhotonNetwork.Deliver();
        Assert.Equal(casts, Visuals());
    }
}
