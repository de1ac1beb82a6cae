// Scenario `lure`: the host takes the rare orb and absorbs it, casts the lure at the aim point,
// two enemies inside the radius walk to it and are stunned, one outside stays; the cooldown HUD
// is printed each second; a second press during the cooldown casts nothing.
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example;

public static class LureScenario
{
    public static void Run()
    {
        var plugin = HostLevel.Plugin ?? HostLevel.LoadPlugin();
        var config = plugin.Config;
        config.Bind("Rare Orb", "ForceSpawnForTesting", false).Value = true;
        config.Bind("Gameplay", "AttractionRadius", 15f).Value = 10f;
        config.Bind("Gameplay", "AttractionDuration", 2.5f).Value = 4f;
        config.Bind("Gameplay", "StunDuration", 5f).Value = 3f;
        config.Bind("Gameplay", "Cooldown", 8f).Value = 6f;
        PhotonNetwork.CreateRoom("Host", "Guest");
        HostLevel.Build();
        HostLevel.Generate();
        var enemies = new[] { new Vector3(6f, 0f, 12f), new Vector3(-5f, 0f, 2f), new Vector3(30f, 0f, 30f) }
            .Select(HostLevel.SpawnEnemy).ToArray();
        HostLevel.Step(1);

        Console.WriteLine("-- Press F with the orb still locked");
        Press(KeyCode.F);
        Console.WriteLine($"Cast: {Casts()} lure visual(s); HUD: {Hud()}");

        var orb = OrbScenario.FindOrb();
        Console.WriteLine($"-- The orb is {orb.name} at {orb.transform.position}; the host grabs it and presses E");
        var host = HostLevel.Players[0];
        host.transform.position = orb.transform.position + new Vector3(1f, 0f, 0f);
        host.physGrabber.RayCheck(true);
        Press(KeyCode.E);
        Console.WriteLine($"Unlocked: {plugin.OrbSystem.Unlocked}; HUD: {Hud()}");

        // The camera looks down at a point on the floor, 8 m ahead.
        var camera = Camera.main.transform;
        camera.position = new Vector3(0f, 1.6f, 0f);
        camera.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, 8f) - camera.position);
        Console.WriteLine("-- Enemies before the cast (radius 10 around the aim point):");
        PrintEnemies(enemies);
        Console.WriteLine("-- Press F");
        Press(KeyCode.F);
        var visual = GameObject.Find("MonsterLure_TargetEffect");
        Console.WriteLine($"Lure visual at {visual?.transform.position}, spell effect {visual?.GetComponent<MonsterLure.OrbSpellEffect>() != null}, " +
            $"spell cables {Object.FindObjectsOfType<MonsterLure.OrbSpellCable>().Length}, sounds: {string.Join(", ", visual.GetComponentsInChildren<AudioSource>().Select(a => a.clip?.name))}, " +
            $"messages queued for the guest {PhotonNetwork.Pending(2)}");
        // The guest's machine receives the cast effect and the cables.
        OrbScenario.AsGuest();
        Console.WriteLine($"Guest: received {PhotonNetwork.Deliver()} message(s) (castFx, beams)");
        OrbScenario.AsHost();
        // Meanwhile the host game's AI sends the first enemy elsewhere; the lure keeps it.
        enemies[0].StateInvestigate.Set(new Vector3(20f, 0f, 20f), false);
        for (int second = 1; second <= 10; second++)
        {
            HostLevel.Step(60);
            if (second == 1)
            {
                Console.WriteLine("-- Press F again during the cooldown");
                Press(KeyCode.F);
            }
            Console.WriteLine($"t+{second,2}s HUD: {Hud()}");
            Console.WriteLine("      " + string.Join("; ", enemies.Select(e => $"{e.transform.position} {(e.IsStunned() ? "STUNNED" : e.CurrentState.ToString())}")));
        }

        PrintEnemies(enemies);
        Console.WriteLine($"Exceptions: {Frame.Errors.Count}");
    }

    static void Press(KeyCode key) { Input.Press(key); HostLevel.Step(1); }
    static int Casts() => Object.FindObjectsOfType<Transform>().Count(t => t.name == "MonsterLure_TargetEffect");
    /// <summary>What the plug-in's lure HUD and orb toast drew this frame (the aura panels left out).</summary>
    public static string Hud() => string.Join(" | ", GUI.Drawn.Where(d => d.Kind == "Label" && LureText(d.Text)).Select(d => d.Text)) is var s && s.Length > 0 ? s : "(nothing)";
    static bool LureText(string t) => t.StartsWith("MonsterLure") || t.StartsWith("MONSTERLURE") || t.StartsWith("ORBE RARE") || t.StartsWith("Pouvoir verrouille")
        || t is "Recharge en cours" or "Patiente avant de relancer" or "Capacite disponible";
    static void PrintEnemies(Enemy[] enemies)
    {
        foreach (var e in enemies) Console.WriteLine($"   {e.GetInstanceID()} at {e.transform.position} {(e.IsStunned() ? "STUNNED " + e.StateStunned.stunTimer.ToString("0.0") + "s" : e.CurrentState.ToString())}");
    }
}
