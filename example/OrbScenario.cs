// Scenario `orb`: the host sets up a level and one valuable becomes the rare orb; a guest asks
// which item it is, grabs it, presses E and the host grants the power; the guest's lure key
// makes the host cast; a scene change clears it all.
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace Example;

public static class OrbScenario
{
    public static void Run()
    {
        var plugin = HostLevel.Plugin ?? HostLevel.LoadPlugin();
        plugin.Config.Bind("Rare Orb", "ForceSpawnForTesting", false).Value = true;
        plugin.Config.Bind("Rare Orb", "OrbDynamicLight", false).Value = true;
        PhotonNetwork.CreateRoom("Host", "Guest");
        HostLevel.Build();
        HostLevel.Generate();
        var enemy = HostLevel.SpawnEnemy(new Vector3(3f, 0f, 11f));
        var orb = FindOrb();
        Console.WriteLine($"Host: the orb is {orb?.name} at {orb?.transform.position}, value {orb?.dollarValueCurrent}, " +
            $"look '{orb?.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name.Contains("MonsterLure_Orb_Visual"))?.name}' (from {MonsterLure.MonsterLureContent.BundleName}), " +
            $"aura {orb?.GetComponentInChildren<MonsterLure.MagicAura>() != null}, dynamic light {(orb?.GetComponentInChildren<Light>(true) != null ? "on" : "off")}");

        // The guest's machine: it asks the host which items are special.
        AsGuest();
        HostLevel.Step(1);
        Console.WriteLine($"Guest: sent {PhotonNetwork.Pending(1)} request(s) to the host (items?)");
        AsHost();
        Console.WriteLine($"Host: handled {PhotonNetwork.Deliver()} request(s), answered the guest");
        AsGuest();
        Console.WriteLine($"Guest: received {PhotonNetwork.Deliver()} message(s) (items), orb view {orb?.GetComponent<PhotonView>()?.ViewID}");

        // The guest walks to the orb, grabs it and presses E.
        var guest = HostLevel.Players[1];
        guest.transform.position = orb.transform.position + new Vector3(1f, 0f, 0f);
        guest.physGrabber.RayCheck(true);
        Console.WriteLine($"Guest holds the orb: {plugin.OrbSystem.HoldingOrb}");
        Input.Press(KeyCode.E);
        HostLevel.Step(1);
        AsHost();
        PhotonNetwork.Deliver();
        HostLevel.Step(1);
        Console.WriteLine($"Host: orb consumed: {orb == null}, 'grant' queued for the guest {PhotonNetwork.Pending(2)}");
        AsGuest();
        PhotonNetwork.Deliver();
        HostLevel.Step(1);
        Console.WriteLine($"Guest: power unlocked: {plugin.OrbSystem.Unlocked}; HUD: {string.Join(" | ", GUI.Drawn.Where(d => d.Kind == "Label").Select(d => d.Text))}");

        // The guest casts: its key sends "cast" to the host, which casts and sends the effect back.
        var camera = Camera.main.transform;
        camera.rotation = Quaternion.LookRotation(new Vector3(0f, 0f, 8f) - camera.position);
        Console.WriteLine($"Enemy at {enemy.transform.position}; the guest presses F");
        Input.Press(KeyCode.F);
        HostLevel.Step(1);
        Console.WriteLine($"Guest: sent {PhotonNetwork.Pending(1)} request(s) to the host (cast)");
        AsHost();
        PhotonNetwork.Deliver();
        AsGuest();
        Console.WriteLine($"Host: cast; the guest receives {PhotonNetwork.Deliver()} message(s) (castFx, beam)");
        HostLevel.Step(300);
        Console.WriteLine($"Enemy after 5 s at {enemy.transform.position}, stunned {enemy.IsStunned()}");

        AsHost();
        SceneManager.LoadScene("Level - Next");
        HostLevel.Step(1);
        Console.WriteLine($"New scene: unlocked {plugin.OrbSystem.Unlocked}, orb overlays left {Object.FindObjectsOfType<Transform>().Count(t => t.name == "MonsterLureLocalVisual")}");
        Console.WriteLine($"Exceptions: {Frame.Errors.Count}");
    }

    public static ValuableObject FindOrb() => Object.FindObjectsOfType<Transform>().FirstOrDefault(t => t.name == "MonsterLureLocalVisual")?.GetComponentInParent<ValuableObject>();
    public static void AsGuest() { PhotonNetwork.SwitchTo(2); PlayerAvatar.instance = HostLevel.Players[1]; }
    public static void AsHost() { PhotonNetwork.SwitchTo(1); PlayerAvatar.instance = HostLevel.Players[0]; }
}
