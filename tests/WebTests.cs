// Cursed web (job 5): the level's valuable chosen as the web, E while holding it casts the web
// from the ceiling, the others are captured (status, blood web) and break free only once it ends.
using System;
using System.Linq;
using BepInEx.Configuration;
using Example;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MonsterLure.Tests;

public class WebTests : IDisposable
{
    /// <summary>
    /// Each access binds again and gets back the same registered entry, so setting Value changes
    /// the plugin's own setting.
    /// </summary>
    static ConfigEntry<bool> Force => Host.Plugin.Config.Bind("Cursed Web", "ForceSpawnForTesting", false);
    static ConfigEntry<int> Chance => Host.Plugin.Config.Bind("Cursed Web", "OneChanceIn", 50);

    /// <summary>
    /// Runs after every test and restores the Bind defaults and the vase fragility of 50, then
    /// leaves the room and reloads the base scene.
    /// </summary>
    public void Dispose()
    {
        Force.Value = false;
        Chance.Value = 50;
        WebScenario.VasePreset(50f);
        PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
    }

    /// <summary>A level with host and guest in a room, the vase at this fragility, generated.</summary>
    static (PlayerAvatar host, PlayerAvatar guest) Level(bool force, float fragility = 30f, int chance = 50)
    {
        Host.NewLevel();
        PhotonNetwork.CreateRoom("Host", "Guest");
        // Set before Generate: the selection theory shows that the chosen web follows these
        // values.
        Force.Value = force;
        Chance.Value = chance;
        WebScenario.VasePreset(fragility);
        HostLevel.Generate();
        return (HostLevel.Players[0], HostLevel.Players[1]);
    }

    /// <summary>
    /// Makes the player's owning client current and its avatar the local one, then delivers that
    /// client's pending events so its view is up to date.
    /// </summary>
    static void As(PlayerAvatar player)
    {
        PhotonNetwork.SwitchTo(player.photonView.OwnerActorNr);
        PlayerAvatar.instance = player;
        PhotonNetwork.Deliver();
    }

    /// <summary>The player stands by the web, grabs it (or not) and presses E; the host hands on a guest's request.</summary>
    static void PressE(PlayerAvatar player, ValuableObject web, bool grab = true)
    {
        As(player);
        // One unit on the web's negative x side, at floor height.
        player.transform.position = new Vector3(web.transform.position.x - 1f, 0f, web.transform.position.z);
        if (grab) player.physGrabber.RayCheck(true);
        Input.Press(KeyCode.E);
        HostLevel.Step();
        As(HostLevel.Players[0]);
        // Back on the host for 90 steps, so a guest's request reaches the host and the cast has
        // time to play out.
        HostLevel.Step(90);
    }

    /// <summary>
    /// Null when no deployed web exists, which several assertions use as "not cast".
    /// </summary>
    static Transform CeilingWeb() => UnityEngine.Object.FindObjectsOfType<CursedWebVisual>().FirstOrDefault(v => v.name == "Toile Maudite - Deploiement")?.transform;

    [Fact]
    public void HeldWeb_Cast_CapturesGuest_WhoCannotBreakFree_UntilNewScene()
    {
        var (host, guest) = Level(force: true);
        var web = WebScenario.CursedItem();
        Assert.Equal("Valuable Vase(Clone)", web.name);
        Assert.Equal(666f, web.dollarValueCurrent);
        var far = HostLevel.Player("Player 3", new Vector3(60f, 0f, 60f), 3);
        PressE(host, web);
        // The held valuable is destroyed by the cast; Unity's equality treats it as null.
        Assert.True(web == null);
        Assert.True(Vector3.Distance(new Vector3(3f, 4f - 0.32f, 3f), CeilingWeb().position) < 0.01f);
        Assert.NotNull(CeilingWeb().GetComponent<BloodWebEffect>());
        // Only the guest is captured: the caster is spared and Player 3, at (60, 0, 60), is out of
        // reach.
        Assert.True(guest.tumble.isTumbling);
        Assert.False(host.tumble.isTumbling);
        Assert.False(far.tumble.isTumbling);
        As(guest);
        HostLevel.Step();
        Assert.True(ClientWebStatus.Locked);
        Assert.True(PlayerController.instance.InputDisableTimer > 0f);
        guest.tumble.tumbleStunTimer = 0f;
        // With the stun timer zeroed, breaking free still fails while the web holds.
        guest.tumble.BreakFree();
        Assert.True(guest.tumble.isTumbling);
        SceneManager.LoadScene("Level 2");
        // Loading a scene alone clears the static lock and removes the ceiling web.
        Assert.False(ClientWebStatus.Locked);
        Assert.Null(CeilingWeb());
        Assert.DoesNotContain(Frame.Errors, e => e.StackTrace?.Contains("Web") == true);
    }

    [Theory]
    [InlineData(true, 30f, 50, "Valuable Vase(Clone)")]
    [InlineData(false, 40f, 1, "Valuable Vase(Clone)")]
    [InlineData(true, 50f, 50, "Valuable Arctic Keycard(Clone)")]
    [InlineData(false, 50f, 1, null)]
    public void Selection_TakesASturdyValuable_OrSpawnsTheKeycardWhenForced(bool force, float fragility, int chance, string expected)
    {
        // The keycard must be registered so that a forced level can spawn it when the vase, at
        // fragility 50, is not taken; unforced, nothing is chosen.
        WebScenario.RegisterKeycard();
        Level(force, fragility, chance);
        Assert.Equal(expected, WebScenario.CursedItem()?.name);
    }

    [Theory]
    [InlineData("host holds nothing", false)]
    [InlineData("guest holds nothing", false)]
    [InlineData("guest holds it", true)]
    public void E_CastsOnlyForTheHolder_AGuestThroughTheHost(string who, bool cast)
    {
        var (host, guest) = Level(force: true);
        var web = WebScenario.CursedItem();
        // Grabs only in the "holds it" case; without a held web, E must do nothing.
        PressE(who.StartsWith("host") ? host : guest, web, grab: who.EndsWith("it"));
        Assert.Equal(cast, web == null);
        Assert.Equal(cast, CeilingWeb() != null);
        // When the guest casts through the host, the host is the one captured.
        Assert.Equal(cast, host.tumble.isTumbling);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void WebEnd_CapturesOnce_StandsUpOnlyWhomItKnockedDown_ThenBreakFreeFrees(bool tumblingBefore)
    {
        var (host, guest) = Level(force: true);
        guest.tumble.TumbleSet(tumblingBefore, false);
        PressE(host, WebScenario.CursedItem());
        // 600 more steps let the web run out.
        HostLevel.Step(600);
        int captures = 0;
        // Counts only three-item payloads whose second item is "webCapture".
        Action<ExitGames.Client.Photon.EventData> count = e => captures += e.CustomData is object[] m && m.Length == 3 && m[1] is "webCapture" ? 1 : 0;
        PhotonNetwork.NetworkingClient.EventReceived += count;
        // As delivers the guest's queued events, so every capture message sent so far is counted
        // here.
        try { As(guest); }
        finally { PhotonNetwork.NetworkingClient.EventReceived -= count; }
        // The late-arrival sweep runs all along, but an already captured player is announced once.
        Assert.Equal(1, captures);
        Assert.False(ClientWebStatus.Locked);
        // The end of the web stands up only a player it knocked down; one already tumbling stays
        // down.
        Assert.Equal(tumblingBefore, guest.tumble.isTumbling);
        guest.tumble.BreakFree();
        Assert.False(guest.tumble.isTumbling);
    }

    [Theory]
    [InlineData(0, 10.0, true)]
    [InlineData(-1, 10.0, true)]
    [InlineData(1, 10.0, false)]
    [InlineData(0, -1.0, false)]
    [InlineData(0, 16.0, false)]
    public void Capture_LocksTheLocalPlayer_NotSelfPastOrTooFar(int activator, double ahead, bool locked)
    {
        // No web is forced, so Capture is called directly on the guest's client state.
        var (host, guest) = Level(force: false);
        PlayerAvatar.instance = guest;
        int target = guest.photonView.ViewID;
        // activator 1 targets the guest itself, 0 the host, -1 no player; ahead sets the end time
        // from now: 10 s locks, a time already past or 16 s ahead does not.
        ClientWebStatus.Capture(target, activator == 1 ? target : activator == 0 ? host.photonView.ViewID : -1, PhotonNetwork.Time + ahead);
        Assert.Equal(locked, ClientWebStatus.Locked);
        Assert.Equal(locked && activator < 0, ClientWebStatus.MonsterWebActive(target));
        // ClientWebStatus is static, so it is cleared before the next case.
        ClientWebStatus.Clear();
    }
}
