// Scenario `auras`: on a generated level the host gives each player an aura and publishes them,
// a guest loads them, the roulette and status panel show the local aura, and damage and heal
// change with the team's auras. Leaving the level clears them.
using System;
using System.Linq;
using ExitGames.Client.Photon;
using MonsterLure;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

public static class AurasScenario
{
    public const string RoomKey = "MonsterLure.Auras.v1";

    public static void Run()
    {
        HostLevel.LoadPlugin();
        var config = HostLevel.Plugin.Config;
        HostLevel.Build(4);
        PhotonNetwork.CreateRoom("Host", "Guest", "Third", "Fourth");
        // Damage and heal on the host before any aura is given.
        string before = HurtAndHeal(HostLevel.Players[0]), statsBefore = Stats(HostLevel.Players[0]);
        UnityEngine.Random.InitState(9); // a floor with the Rouge, Blanche, Bleue and Rose auras
        HostLevel.Generate();
        HostLevel.Step(180); // the 2 s delay, then the roll
        Console.WriteLine("Host's snapshot in the room: " + Snapshot());
        foreach (var player in HostLevel.Players)
            Console.WriteLine($"  {player.name} (view {player.photonView.ViewID}): halo " +
                string.Join(", ", player.GetComponentsInChildren<AuraHalo>().Select(h => h.gameObject.name)));
        HostLevel.Step(60);
        Console.WriteLine("Roulette 1 s later: " + Drawn());
        HostLevel.Step(240);
        Console.WriteLine("Roulette settled: " + Drawn());
        foreach (string style in new[] { "Complet", "Discret", "Sans fond", "Masque" })
        {
            config.Bind("Interface", "AuraPanelStyle", "Discret").Value = style;
            HostLevel.Step(1);
            var panel = GUI.Drawn.Where(d => d.Kind == "Texture" && d.Rect.width == 320).Select(d => d.Color.a).DefaultIfEmpty(-1f).First();
            Console.WriteLine($"Panel '{style}' (background alpha {(panel < 0 ? "none" : panel.ToString("0.00"))}): " + Drawn());
        }
        Console.WriteLine($"Damage and heal without auras: {before}; with auras: {HurtAndHeal(HostLevel.Players[0])}");
        Console.WriteLine($"Movement and grab without auras: {statsBefore}; with auras: {Stats(HostLevel.Players[0])}");

        // The guest's copy of the floor: same view ids, the guest's avatar is its own.
        var ids = HostLevel.Players.Select(p => p.photonView.ViewID).ToArray();
        PhotonNetwork.SwitchTo(2);
        SceneManager.LoadScene("Level");
        HostLevel.Build(4);
        for (int i = 0; i < ids.Length; i++) HostLevel.Players[i].photonView.ViewID = ids[i];
        PlayerAvatar.instance = HostLevel.Players[1];
        HostLevel.Generate();
        HostLevel.Step(420);
        Console.WriteLine("Guest, after loading the snapshot: " + Drawn());

        // Back on the host, leaving the level: auras clear and the snapshot is deleted.
        PhotonNetwork.SwitchTo(1);
        PlayerAvatar.instance = HostLevel.Players[0];
        SceneManager.LoadScene("Lobby");
        HostLevel.Step(30);
        Console.WriteLine($"Outside a level: snapshot {Snapshot()}, aura 0 active: {TeamAuras.Current.Active(0)}");
        PhotonNetwork.LeaveRoom();
        Console.WriteLine($"Exceptions: {Frame.Errors.Count}");
    }

    /// <summary>One sprinting physics step and one grab turn, as the engine runs them.</summary>
    public static string Stats(PlayerAvatar player)
    {
        var controller = player.GetComponent<PlayerController>();
        var grabber = player.GetComponent<PhysGrabber>();
        controller.sprinting = true;
        controller.EnergyCurrent = 10f;
        controller.FixedUpdate();
        controller.sprinting = false;
        grabber.ObjectTurning();
        return $"sprint speed {controller.SpeedCurrent}, sprint energy used {10f - controller.EnergyCurrent}, grab turn speed {grabber.turnSpeed}";
    }

    public static string HurtAndHeal(PlayerAvatar player)
    {
        var health = player.playerHealth;
        health.health = 50;
        health.Hurt(20, false);
        int hurt = 50 - health.health;
        int at = health.health;
        health.Heal(10, false);
        return $"Hurt(20) took {hurt}, Heal(10) gave {health.health - at}";
    }

    public static string Snapshot() => PhotonNetwork.CurrentRoom?.CustomProperties[RoomKey] is object[] s
        ? $"[{s[0]}, ids {string.Join(" ", (int[])s[1])}, auras {string.Join(" ", ((int[])s[2]).Select(a => TeamAuras.Names[a]))}, chest {(RainbowChestState)(int)s[3]}]"
        : "none";

    public static string Drawn() => string.Join(" | ", GUI.Drawn.Where(d => !string.IsNullOrEmpty(d.Text) && d.Kind != "Texture").Select(d => d.Text));
}
