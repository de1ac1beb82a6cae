// Scenario `visuals`: each aura holder's halo as built at each "Aura Visuals" Quality, with the
// cinematic and sculpted styles, the placeholder art of BlenderElements and the intensity settings.
using System;
using System.Linq;
using MonsterLure;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Example;

public static class VisualsScenario
{
    public static void Run()
    {
        HostLevel.LoadPlugin();
        var config = HostLevel.Plugin.Config;
        Floor();
        foreach (AuraQuality quality in new[] { AuraQuality.Basse, AuraQuality.Moyenne, AuraQuality.Haute, AuraQuality.Ultra })
        {
            config.Bind("Aura Visuals", "Quality", AuraQuality.Haute).Value = quality;
            HostLevel.Step(30); // the next tick rebuilds the halos
            Console.WriteLine($"Quality {quality}: {Describe(HostLevel.Players[0])}");
        }
        config.Bind("Aura Visuals", "CinematicIntensity", .9f).Value = 0f;
        HostLevel.Step(30);
        Console.WriteLine($"CinematicIntensity 0: {Describe(HostLevel.Players[0])}");
        config.Bind("Aura Visuals", "CinematicIntensity", .9f).Value = .9f;
        foreach (var (key, label) in new[] { ("SculptedAuras", "SculptedAuras off"), ("Cinematic", "and Cinematic off"), ("BlenderElements", "and BlenderElements off") })
        {
            config.Bind("Aura Visuals", key, true).Value = false;
            Floor(); // applied at the next aura assignment
            Console.WriteLine($"{label}: {Describe(HostLevel.Players[0])}");
        }
        foreach (string key in new[] { "SculptedAuras", "BlenderElements", "Cinematic" }) config.Bind("Aura Visuals", key, true).Value = true;
        PhotonNetwork.LeaveRoom();
        Console.WriteLine($"Exceptions: {Frame.Errors.Count}");
    }

    static void Floor()
    {
        PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
        HostLevel.Build(2);
        PhotonNetwork.CreateRoom("Host", "Guest");
        UnityEngine.Random.InitState(9);
        HostLevel.Generate();
        HostLevel.Step(180);
    }

    /// <summary>What the player's halo is made of: its parts by type, and how many are shown.</summary>
    public static string Describe(PlayerAvatar player)
    {
        var halo = player.GetComponentsInChildren<AuraHalo>().FirstOrDefault();
        if (halo == null) return "no halo";
        var parts = halo.GetComponentsInChildren<Component>(true).Where(c => c is not Transform)
            .GroupBy(c => c.GetType().Name).Select(g => $"{g.Key} {g.Count()}");
        int shown = halo.GetComponentsInChildren<Renderer>(true).Count(r => r.enabled && r.gameObject.activeInHierarchy);
        int particles = halo.GetComponentsInChildren<ParticleSystem>(true).Sum(p => p.main.maxParticles);
        var meshes = halo.GetComponentsInChildren<MeshFilter>(true).Select(f => f.sharedMesh?.name).Distinct();
        return $"{halo.name} (id {halo.GetInstanceID()}): {string.Join(", ", parts)}; renderers shown {shown}, particle budget {particles}, meshes {string.Join(" ", meshes)}";
    }
}
