// Scenario `revenant`: with the Revenant enabled and forced, the host of a two-player room
// generates a floor; the plug-in spawns one Revenant through its Photon prefab pool. The host's
// frames run it: it wakes on seeing a player, grabs and ground-combos, strikes, kicks a player
// hiding under a table, is stunned and killed. The guest then receives its phases as events.
// Printed: each phase change with the face, limb and aura state, each hit with player health.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using MonsterLure;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace Example;

public static class RevenantScenario
{
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

    internal static object Field(object target, string name) => target.GetType().GetField(name, Private).GetValue(target);

    /// <summary>The controller of the Revenant on this level, or null.</summary>
    internal static RevenantController Revenant() =>
        UnityEngine.Object.FindObjectsOfType<RevenantController>().FirstOrDefault();

    internal static string Phase(RevenantController revenant) => Field(revenant, "_phase").ToString();

    /// <summary>What the face, limbs and electric aura show this frame.</summary>
    static string Look(RevenantController revenant)
    {
        var model = (RevenantModel)Field(revenant, "_model");
        if (model == null) return "(no model)";
        var eye = ((Material[])Field(model, "_materials"))[1];
        var arm = (Transform)Field(((RevenantLimb[])Field(model, "_limbs"))[1], "_root");
        var aura = (MeshRenderer)Field(revenant.GetComponentInChildren<RevenantElectricAura>(), "_renderer");
        return $"eyes {eye.GetColor("_EmissionColor").b:F2}, right arm {arm.localEulerAngles.x:F0} deg, aura {(aura != null && aura.enabled ? "on" : "off")}";
    }

    public static void Run()
    {
        HostLevel.LoadPlugin();
        var config = HostLevel.Plugin.Config;
        config.Bind("Revenant", "Enabled", true).Value = true;
        config.Bind("Revenant", "ForceSpawnForTesting", false).Value = true;
        PhotonNetwork.CreateRoom("Host", "Guest");
        HostLevel.Build();
        foreach (var player in HostLevel.Players) player.gameObject.layer = LayerMask.NameToLayer("Player"); // the host game's player layer
        HostLevel.Generate();
        var host = HostLevel.Players[0];
        var guest = HostLevel.Players[1];
        // The guest's avatar waits out of sight at first, so the host is the only player seen.
        guest.transform.position = new Vector3(30f, 0f, -30f);
        Console.WriteLine($"Room: host and guest; Photon prefab pool: {PhotonNetwork.PrefabPool.GetType().Name}");

        RevenantController revenant = null;
        string last = null;
        int[] health = HostLevel.Players.Select(p => p.playerHealth.health).ToArray();
        void Watch(int frames)
        {
            for (int i = 0; i < frames; i++)
            {
                HostLevel.Step();
                revenant ??= Revenant();
                if (revenant == null || !revenant.isActiveAndEnabled) continue;
                string phase = Phase(revenant);
                if (phase != last) Console.WriteLine($"t={Time.time:F2}s  {phase,-12} {Look(revenant)}");
                last = phase;
                for (int p = 0; p < health.Length; p++)
                {
                    int now = HostLevel.Players[p].playerHealth.health;
                    if (now != health[p]) Console.WriteLine($"t={Time.time:F2}s  hit: {HostLevel.Players[p].name} loses {health[p] - now}, health {now}");
                    health[p] = now;
                }
            }
        }

        Watch(60 * 6);
        if (revenant == null) { Console.WriteLine("No Revenant spawned."); return; }
        var root = revenant.GetComponentInParent<EnemyParent>();
        Console.WriteLine($"Spawned: {root.name} ({root.enemyName}), view {root.GetComponent<PhotonView>().ViewID}, " +
            $"data [{string.Join(", ", root.GetComponent<PhotonView>().InstantiationData)}], health {revenant.GetComponent<EnemyHealth>().healthCurrent}");
        Console.WriteLine($"Model: {revenant.GetComponentsInChildren<MeshFilter>(true).Length} mesh parts, built {Field(revenant.GetComponentInChildren<RevenantModel>(), "_built")}");

        // The host steps out 2 m in front of it: it is seen, warned of, hunted, grabbed, slammed and slapped.
        host.transform.position = revenant.transform.position + revenant.transform.forward * 2f;
        Watch(60 * 5);

        // The host hides under a table: the Revenant kicks.
        host.tumble.TumbleSet(false, false);
        var table = new GameObject("Table");
        table.AddComponent<BoxCollider>().size = new Vector3(1.2f, 0.06f, 1.2f);
        table.transform.position = revenant.transform.position + revenant.transform.forward * 1.2f + Vector3.up * 0.78f;
        host.transform.position = table.transform.position - Vector3.up * 0.78f;
        host.isCrouching = true;
        Watch(60 * 4);
        UnityEngine.Object.Destroy(table);

        // Stunned, then killed.
        Console.WriteLine("Host stuns the Revenant for 2 s.");
        revenant.GetComponent<EnemyStateStunned>().Set(2f);
        Watch(60 * 1);
        Console.WriteLine($"Stunned: {revenant.GetComponent<Enemy>().IsStunned()}, phase {Phase(revenant)}");
        Watch(60 * 2);
        Console.WriteLine("Players hit it for 650.");
        revenant.GetComponent<EnemyHealth>().Hurt(650, Vector3.forward);
        Watch(60 * 1);

        // The guest's client: the phases the host sent reach it as "MonsterLure.Revenant.2" events.
        var phaseType = Field(revenant, "_phase").GetType();
        var received = new List<string>();
        void Listen(EventData e)
        {
            if (e.Code == 189 && e.CustomData is object[] d && d.Length > 4 && d[2] as string == "state" && d[4] is int n)
            {
                string name = n is >= 0 and < 14 ? Enum.GetName(phaseType, n) : n.ToString();
                if (received.Count == 0 || received[^1] != name) received.Add(name);
            }
        }
        PhotonNetwork.NetworkingClient.EventReceived += Listen;
        PhotonNetwork.SwitchTo(2);
        HostLevel.Step();
        int events = PhotonNetwork.Deliver();
        Console.WriteLine($"Guest: {events} events, phases {string.Join(" > ", received)}; its copy shows {Phase(revenant)}");
        // A phase outside 0 to 13 from the host is refused; a valid one is applied.
        foreach (int phase in new[] { 14, 2 })
        {
            PhotonNetwork.SwitchTo(1);
            PhotonNetwork.RaiseEvent(189, new object[] { RevenantNetwork.Marker, root.GetComponent<PhotonView>().ViewID, "state", PhotonNetwork.Time, phase, PhotonNetwork.Time, 0f, 0, 1f },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            PhotonNetwork.SwitchTo(2);
            PhotonNetwork.Deliver();
            Console.WriteLine($"Guest gets phase {phase}: its copy shows {Phase(revenant)}");
        }
        PhotonNetwork.NetworkingClient.EventReceived -= Listen;
        PhotonNetwork.SwitchTo(1);

        UnityEngine.SceneManagement.SceneManager.LoadScene("Level 2");
        HostLevel.Step();
        Console.WriteLine($"New scene: Revenant {(Revenant() == null ? "removed" : "still there")}");
        Console.WriteLine($"Frames ticked: {Time.frameCount}, exceptions: {Frame.Errors.Count}");
        foreach (var e in Frame.Errors.Take(3)) Console.WriteLine(e);
    }
}
