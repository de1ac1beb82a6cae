// Scenario `maskarn`: with Maskarn enabled and forced, the host's level gets a Maskarn two seconds
// into the Main state. It roams (idle laugh on its interval), sees the host's player ("I see you"),
// chases, raises its arm and casts its web between floor and ceiling (cast laugh), traps the player
// and poisons them within the web's budget, with the flash shown. A guest is brought to the same
// state by the host's snapshots. Back on the host it casts again and is killed: the model hides and
// the web drops. A second level with Maskarn disabled shows nothing changes.
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example;

public static class MaskarnScenario
{
    static readonly string[] States = { "rest/roam", "chase", "cast" };
    static readonly HashSet<int> Heard = new();
    static string _last = "";

    public static void Run()
    {
        var config = HostLevel.LoadPlugin().Config;
        config.Bind("Maskarn", "ForceSpawnForTesting", false).Value = true;
        config.Bind("Maskarn Audio", "IdleIntervalSeconds", 30f).Value = 10f;
        config.Bind("Maskarn Audio", "IdleChancePercent", 50).Value = 100;
        config.Bind("Revenant", "Enabled", true).Value = false;         // one enemy at a time
        config.Bind("Aura Visuals", "Cinematic", true).Value = false;   // aura visuals are another job
        PhotonNetwork.CreateRoom("Host", "Guest");
        HostLevel.Build();
        PlayerAvatar host = HostLevel.Players[0], guest = HostLevel.Players[1];
        host.transform.position = new Vector3(0f, 0f, -14f);            // out of sight at first
        guest.transform.position = new Vector3(30f, 0f, 30f);
        HostLevel.Generate();
        Console.WriteLine("Level generated, game state Main; Maskarn Enabled and ForceSpawnForTesting on, idle laugh every 10 s at 100 %.");

        var maskarn = Until(600, () => Object.FindObjectOfType<MonsterLure.MaskarnController>());
        var parent = maskarn.GetComponentInParent<EnemyParent>();
        var model = parent.EnableObject.transform.Find("Maskarn presentation/Maskarn Visual");
        Console.WriteLine($"t={Time.time:F1}s  spawned {parent.name} as '{parent.enemyName}' at {maskarn.transform.position}, " +
                          $"health {maskarn.GetComponent<EnemyHealth>().healthCurrent}, model '{model?.name}' active {model?.gameObject.activeInHierarchy}");

        Watch(maskarn, 12f);                                            // roams; the idle laugh comes on its interval
        Console.WriteLine($"t={Time.time:F1}s  roamed to {maskarn.transform.position}");

        host.transform.position = maskarn.transform.position + new Vector3(0f, 0f, -4f);
        Console.WriteLine($"t={Time.time:F1}s  host's player steps 4 m in front of Maskarn (health {host.playerHealth.health})");
        Watch(maskarn, 6f, host);                                       // sighting, chase, cast, web, capture, poison
        Console.WriteLine($"t={Time.time:F1}s  poison flash on the host's player: {host.GetComponent<MonsterLure.PoisonFlash>() != null}");

        Console.WriteLine("-- the process acts as the guest; the local copy restarts, then the host's snapshots arrive");
        PhotonNetwork.SwitchTo(2);
        HostLevel.Step();
        Console.WriteLine($"   guest before: {Describe(maskarn)}");
        Console.WriteLine($"   events delivered: {PhotonNetwork.Deliver()}");
        Console.WriteLine($"   guest after:  {Describe(maskarn)}");
        PhotonNetwork.SwitchTo(1);
        Console.WriteLine("-- back on the host (a change of role: the host drops its web, settles the poison due, next cast in 25 s)");
        Watch(maskarn, 40f, host);
        Console.WriteLine($"t={Time.time:F1}s  before the kill: {Describe(maskarn)}");
        maskarn.GetComponent<EnemyHealth>().Hurt(650, Vector3.forward);
        HostLevel.Step(2);
        Console.WriteLine($"t={Time.time:F1}s  Maskarn killed: dead {maskarn.GetComponent<EnemyHealth>().dead}, model active {model.gameObject.activeInHierarchy}, " +
                          $"web {(Object.FindObjectOfType<MonsterLure.MaskarnWeb>() != null ? "still up" : "dropped")}");

        Console.WriteLine("-- next level, Maskarn Enabled off (still forced)");
        config.Bind("Maskarn", "Enabled", true).Value = false;
        PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
        HostLevel.Build();
        HostLevel.Generate();
        HostLevel.Step(300);
        var enemy = HostLevel.SpawnEnemy(new Vector3(6f, 0f, 6f));
        HostLevel.Step(10);
        Console.WriteLine($"   after 5 s: Maskarn controllers {Object.FindObjectsOfType<MonsterLure.MaskarnController>().Length}, " +
                          $"enemy spawned as '{enemy.GetComponentInParent<EnemyParent>().enemyName}'");
        Console.WriteLine($"Frames ticked: {Time.frameCount}, exceptions: {Frame.Errors.Count}");
    }

    static T Until<T>(int frames, Func<T> find) where T : class
    {
        for (int i = 0; i < frames; i++) { HostLevel.Step(); if (find() is T found) return found; }
        return null;
    }

    /// <summary>Steps frames and prints what a player would notice: state, voice lines and sounds, web, health.</summary>
    static void Watch(MonsterLure.MaskarnController maskarn, float seconds, PlayerAvatar victim = null)
    {
        int health = victim != null ? victim.playerHealth.health : 0;
        for (float end = Time.time + seconds; Time.time < end;)
        {
            HostLevel.Step();
            string now = Describe(maskarn);
            if (now != _last) Console.WriteLine($"t={Time.time:F1}s  {now}");
            _last = now;
            foreach (var source in Object.FindObjectsOfType<AudioSource>())
                if (source.clip != null && (source.name.StartsWith("Maskarn_") || source.name.StartsWith("Spider_Web")) && Heard.Add(source.GetInstanceID()))
                    Console.WriteLine($"t={Time.time:F1}s  sound: {source.name} (volume {source.volume:F2})");
            if (victim != null && victim.playerHealth.health != health)
            {
                Console.WriteLine($"t={Time.time:F1}s  {victim.name} health {health} -> {victim.playerHealth.health} (poison)");
                health = victim.playerHealth.health;
            }
        }
    }

    static string Describe(MonsterLure.MaskarnController maskarn)
    {
        int state = Traverse.Create(maskarn).Field<int>("_state").Value;
        var web = maskarn.Web;
        string webText = web == null ? "no web" : $"web floor {web.Floor} ceiling {web.Ceiling}, {web.Captures().Length} trapped";
        return $"state {(state is >= 0 and <= 2 ? States[state] : state.ToString())}, {webText}";
    }
}
