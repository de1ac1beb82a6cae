// Maskarn (job 6): a forced spawn becomes Maskarn, roams, chases a seen player, casts its web
// from the ceiling, traps and poisons; guests follow by snapshots; death hides it and drops the web.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Example;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace MonsterLure.Tests;

public class MaskarnTests : IDisposable
{
    static ConfigEntry<bool> Force => Host.Plugin.Config.Bind("Maskarn", "ForceSpawnForTesting", false);
    static ConfigEntry<float> IdleInterval => Host.Plugin.Config.Bind("Maskarn Audio", "IdleIntervalSeconds", 30f);
    static ConfigEntry<int> IdleChance => Host.Plugin.Config.Bind("Maskarn Audio", "IdleChancePercent", 50);
    static ConfigEntry<bool> Revenant => Host.Plugin.Config.Bind("Revenant", "Enabled", true);
    static ConfigEntry<bool> Cinematic => Host.Plugin.Config.Bind("Aura Visuals", "Cinematic", true);
    readonly HashSet<string> _heard = new();

    public void Dispose()
    {
        Force.Value = false; IdleInterval.Value = 30f; IdleChance.Value = 50; Revenant.Value = true; Cinematic.Value = true;
        PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
    }

    /// <summary>A room level with Maskarn forced; the host's player far away until Maskarn has spawned and started.</summary>
    MaskarnController Spawn(bool ceiling = true)
    {
        Host.NewLevel();
        PhotonNetwork.CreateRoom("Host", "Guest");
        Force.Value = true; Revenant.Value = false; Cinematic.Value = false;
        if (!ceiling) Object.Destroy(GameObject.Find("Ceiling"));
        HostLevel.Players[0].transform.position = new Vector3(0f, 0f, -14f);
        HostLevel.Players[1].transform.position = new Vector3(30f, 0f, 30f);
        HostLevel.Generate();
        Step(4f);
        return Object.FindObjectOfType<MaskarnController>();
    }

    /// <summary>Steps frames, noting the sounds played.</summary>
    void Step(float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end;)
        {
            HostLevel.Step();
            foreach (var source in Object.FindObjectsOfType<AudioSource>()) if (source.clip != null) _heard.Add(source.name);
        }
    }

    static int State(MaskarnController maskarn) => Traverse.Create(maskarn).Field<int>("_state").Value;

    static void Near(MaskarnController maskarn, float distance) =>
        HostLevel.Players[0].transform.position = maskarn.transform.position + new Vector3(0f, 0f, -distance);

    [Fact]
    public void ForcedSpawn_SeesChasesCastsWeb_PoisonsTrappedPlayer_GuestFollows_DeathDropsWeb()
    {
        var maskarn = Spawn();
        var parent = maskarn.GetComponentInParent<EnemyParent>();
        Assert.Equal("Maskarn", parent.enemyName);
        var model = parent.EnableObject.transform.Find("Maskarn presentation/Maskarn Visual").gameObject;
        Assert.True(model.activeInHierarchy);
        var player = HostLevel.Players[0];
        Near(maskarn, 4f);
        Step(5f);
        Assert.Contains("Maskarn_I_See_You", _heard);
        Assert.Contains("Maskarn_Cast_Laugh", _heard);
        Assert.Equal(2, State(maskarn));
        Assert.Equal(4f, maskarn.Web.Ceiling.y, 3);
        Assert.Single(maskarn.Web.Captures());
        Assert.InRange(player.playerHealth.health, 50, 99);
        Assert.NotNull(player.GetComponent<PoisonFlash>());

        PhotonNetwork.SwitchTo(2);          // the guest's copy restarts, then the host's snapshots arrive
        HostLevel.Step();
        Assert.Null(maskarn.Web);
        PhotonNetwork.Deliver();
        Assert.Equal(2, State(maskarn));
        Assert.Single(maskarn.Web.Captures());

        PhotonNetwork.SwitchTo(1);
        maskarn.GetComponent<EnemyHealth>().Hurt(650, Vector3.forward);
        HostLevel.Step(2);
        Assert.False(model.activeInHierarchy);
        Assert.Null(Object.FindObjectOfType<MaskarnWeb>());
        Assert.Empty(Frame.Errors);
    }

    // A seen player within 8 m under a ceiling is webbed; without a ceiling only chased; out of sight, Maskarn roams.
    [Theory]
    [InlineData(4f, true, 2)]
    [InlineData(4f, false, 1)]
    [InlineData(25f, true, 0)]
    public void Think_ChoosesStateFromSightDistanceAndCeiling(float distance, bool ceiling, int expected)
    {
        var maskarn = Spawn(ceiling);
        Near(maskarn, distance);
        Step(2f);
        Assert.Equal(expected, State(maskarn));
    }

    // IdleChancePercent bounds: 0 never laughs, 100 laughs at each IdleIntervalSeconds roll.
    [Theory]
    [InlineData(0, false)]
    [InlineData(100, true)]
    public void IdleLaugh_FollowsChanceBounds(int chance, bool laughs)
    {
        IdleInterval.Value = 10f;
        IdleChance.Value = chance;
        Spawn();
        Step(9f);
        Assert.Equal(laughs, _heard.Contains("Maskarn_Idle_Echo"));
    }

    // The poison total grows with time held, is capped at 15 s (half the health), and is 0 without health.
    [Theory]
    [InlineData(100, 9d, 30)]
    [InlineData(100, 20d, 50)]
    [InlineData(100, -1d, 0)]
    [InlineData(0, 9d, 0)]
    public void PoisonBudget_IsCappedAtHalfTheHealth(int health, double seconds, int expected)
        => Assert.Equal(expected, PoisonBudget.Total(health, seconds));
}
