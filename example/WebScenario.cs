// Scenario `web`: with "Cursed Web" ForceSpawnForTesting on, a level valuable becomes the cursed
// web; the host holds it and presses E; the web hangs from the ceiling and captures the guest; the
// guest receives "webFx"/"webCapture", shows its blood web and status, cannot break free while
// captured, and breaks free once the web is gone. A new scene clears it.
using System;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

public static class WebScenario
{
    public static void Run()
    {
        HostLevel.LoadPlugin();
        var config = HostLevel.Plugin.Config;
        config.Bind("Rare Orb", "ForceSpawnForTesting", false).Value = false;
        config.Bind("Cursed Web", "ForceSpawnForTesting", false).Value = true;
        PhotonNetwork.CreateRoom("Host", "Guest");
        HostLevel.Build();
        // The level's vase is a sturdy valuable (fragility 30), which the web may take.
        VasePreset(30f);
        MapWithOverlay();
        HostLevel.Generate();
        HostLevel.Step();
        PlayerAvatar host = HostLevel.Players[0], guest = HostLevel.Players[1];

        var web = CursedItem();
        Console.WriteLine($"Cursed web: {web?.name} at {web?.transform.position}, value {web?.dollarValueCurrent} $, " +
            $"red silk on it: {web?.transform.Find("Toile Maudite - Soie rouge sang") != null}, map marker: {(Map.Instance.OverLayerParent.childCount > 0 ? Map.Instance.OverLayerParent.GetChild(0).gameObject.name : "none")}");

        // The guest asks for the item IDs and learns which view is the web.
        PhotonNetwork.SwitchTo(2); PlayerAvatar.instance = guest;
        HostLevel.Step();
        PhotonNetwork.SwitchTo(1); PlayerAvatar.instance = host; PhotonNetwork.Deliver();
        PhotonNetwork.SwitchTo(2); PlayerAvatar.instance = guest; PhotonNetwork.Deliver();
        PhotonNetwork.SwitchTo(1); PlayerAvatar.instance = host;

        // E with nothing held: nothing happens.
        Input.Press(KeyCode.E);
        HostLevel.Step();
        Console.WriteLine($"Host presses E holding nothing: web still there: {web != null && !web.GetComponent<PhysGrabObject>().dead}");

        // The guest was already tumbling (it fell) before the web is cast.
        guest.tumble.TumbleSet(true, false);
        host.transform.position = web.transform.position + new Vector3(-1f, -web.transform.position.y, 0f);
        host.physGrabber.RayCheck(true);
        Console.WriteLine($"Host grabs {host.physGrabber.grabbedPhysGrabObject?.name} and presses E");
        Input.Press(KeyCode.E);
        HostLevel.Step();
        HostLevel.Step(90);
        var ceilingWeb = UnityEngine.Object.FindObjectsOfType<MonsterLure.CursedWebVisual>().FirstOrDefault(v => v.name == "Toile Maudite - Deploiement")?.transform;
        var effect = ceilingWeb?.parent.gameObject;
        Console.WriteLine($"Web object broken: {web == null}; web hangs at {effect?.transform.position} under the ceiling, floor point y = 0");
        var strands = effect.GetComponentsInChildren<LineRenderer>().Where(l => l.gameObject.name == "Filament" && l.positionCount == 3).ToList();
        foreach (var strand in strands.Where(s => (s.GetPosition(0) - effect.transform.position).sqrMagnitude < 0.01f))
            Console.WriteLine($"  tether from {strand.GetPosition(0)} to {strand.GetPosition(2)}");
        Console.WriteLine($"Guest tumbling: {guest.tumble.isTumbling}, stunned for {guest.tumble.tumbleStunTimer:0.0} s; host tumbling: {host.tumble.isTumbling}");
        Console.WriteLine($"Events waiting for the guest: {PhotonNetwork.Pending(2)}");

        // The guest's side.
        PhotonNetwork.SwitchTo(2); PlayerAvatar.instance = guest;
        Console.WriteLine($"Guest receives {PhotonNetwork.Deliver()} events (webFx, webCapture)");
        HostLevel.Step();
        var blood = ceilingWeb?.GetComponent<MonsterLure.BloodWebEffect>();
        var veins = ceilingWeb?.GetComponentsInChildren<LineRenderer>().Count(l => l.gameObject.name == "Veine de sang");
        Console.WriteLine($"Guest sees: ceiling web {(ceilingWeb != null ? "yes" : "no")}, blood effect {(blood != null ? "yes" : "no")} ({veins} veins, first {ceilingWeb?.GetComponentsInChildren<LineRenderer>().First(l => l.gameObject.name == "Veine de sang").startColor})");
        Console.WriteLine($"Tethers drawn from the web: {effect.GetComponentsInChildren<LineRenderer>().Count(l => l.gameObject.name == "Filament" && (l.GetPosition(2) - guest.transform.position - Vector3.up * 0.5f).sqrMagnitude < 0.01f)} to the guest (the host's, and the one the guest drew from webCapture)");
        Console.WriteLine($"Guest status: captured {MonsterLure.ClientWebStatus.Locked}, input disabled {PlayerController.instance.InputDisableTimer:0.00} s");
        guest.tumble.tumbleStunTimer = 0f;
        guest.tumble.BreakFree();
        Console.WriteLine($"Guest tries to break free while captured (stun over): still tumbling {guest.tumble.isTumbling}");

        // The web lasts ten seconds.
        PhotonNetwork.SwitchTo(1); PlayerAvatar.instance = host;
        HostLevel.Step(600);
        Console.WriteLine($"After 10 s: web effect gone {effect == null}");
        PhotonNetwork.SwitchTo(2); PlayerAvatar.instance = guest;
        Console.WriteLine($"Guest status: captured {MonsterLure.ClientWebStatus.Locked}; still tumbling {guest.tumble.isTumbling} (it fell before the web, so the web's release leaves it down)");
        guest.tumble.BreakFree();
        Console.WriteLine($"Guest breaks free: tumbling {guest.tumble.isTumbling}");

        PhotonNetwork.SwitchTo(1); PlayerAvatar.instance = host;
        SceneManager.LoadScene("Level 2");
        Console.WriteLine($"New scene: status captured {MonsterLure.ClientWebStatus.Locked}");

        // Level 2, still forced, but no sturdy valuable: the keycard is spawned as the web.
        RegisterKeycard();
        VasePreset(50f);
        NextLevel();
        Console.WriteLine($"Level 2 (forced, no sturdy valuable): cursed web {CursedItem()?.name}");

        // Level 3, not forced: the 1-in-OneChanceIn roll decides (OneChanceIn = 1 always passes).
        config.Bind("Cursed Web", "ForceSpawnForTesting", false).Value = false;
        config.Bind("Cursed Web", "OneChanceIn", 50).Value = 1;
        VasePreset(30f);
        NextLevel();
        Console.WriteLine($"Level 3 (roll 1 in 1): cursed web {CursedItem()?.name}");
        config.Bind("Cursed Web", "OneChanceIn", 50).Value = 50;
        VasePreset(50f);
        Console.WriteLine($"Frames ticked: {Time.frameCount}, exceptions: {Frame.Errors.Count}");
    }

    static void NextLevel()
    {
        SceneManager.LoadScene("Level");
        HostLevel.Build();
        HostLevel.Generate();
    }

    public static ValuableObject CursedItem() =>
        UnityEngine.Object.FindObjectsOfType<ValuableObject>().FirstOrDefault(v => v.GetComponentInChildren<MonsterLure.CursedWebVisual>() != null);

    /// <summary>The host game's keycard, the prefab a forced web is spawned from.</summary>
    public static void RegisterKeycard()
    {
        const string path = "Valuables/01 tiny/Valuable Arctic Keycard";
        if (!Resources.Registered.ContainsKey(path)) HostLevel.RegisterValuable(path, 0.2f);
    }

    public static void VasePreset(float fragility) =>
        ((GameObject)Resources.Registered["Valuables/Valuable Vase"]).GetComponent<ValuableObject>().durabilityPreset = new Durability { fragility = fragility };

    /// <summary>The host game's map: an overlay and the template its custom icons are cloned from.</summary>
    static void MapWithOverlay()
    {
        var map = new GameObject("Map").AddComponent<Map>();
        map.Active = true;
        map.OverLayerParent = new GameObject("Map Overlay").transform;
        map.CustomObject = new GameObject("Map Custom");
        map.CustomObject.AddComponent<MapCustomEntity>();
        new GameObject("Sprite").transform.SetParent(map.CustomObject.transform, false);
        map.CustomObject.transform.Find("Sprite").gameObject.AddComponent<SpriteRenderer>();
        map.CustomObject.SetActive(false);
    }
}
