/*
 * Exercises the Revenant enemy on a simulated host and guest. Spawn builds a two-player room and
 * level with the Revenant config entries overridden for the call, then steps frames until a
 * RevenantController appears. Every test ends in Leave, so the next one starts from a fresh room
 * and scene. The main fact follows one Revenant through its phases, its damage to the host, stun
 * and death, then reads as the guest the "state" events sent to it and loads a new scene. The
 * theories check the spawn settings, the guest's range check on a raw state event, and the host's
 * removal of a Revenant whose model data is bad.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace MonsterLure.Tests;

public class RevenantTests
{
    /// <summary>
    /// Without BindingFlags.Instance, GetField finds nothing here; private fields declared on a
    /// base type are not found this way either.
    /// </summary>
    const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
    /// <summary>
    /// A renamed field makes GetField return null, so the test fails with a NullReferenceException
    /// rather than an assertion message.
    /// </summary>
    static object Field(object target, string name) => target.GetType().GetField(name, Private).GetValue(target);
    /// <summary>
    /// Phases are compared as enum member names, so the assertions below depend on those names.
    /// </summary>
    static string Phase(RevenantController revenant) => Field(revenant, "_phase").ToString();

    /// <summary>A host's room and floor with the Revenant settings given; the frames until it is spawned (or 6 s).</summary>
    static RevenantController Spawn(bool enabled = true, bool forced = true, int chance = 5)
    {
        Host.NewLevel();
        PhotonNetwork.CreateRoom("Host", "Guest");
        // Both players hold Rouge (grab strength), so no aura changes the damage taken.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { { "MonsterLure.Auras.v1",
            new object[] { "0/Level - Manor", HostLevel.Players.Select(p => p.photonView.ViewID).ToArray(), new[] { 0, 0 }, 0 } } });
        // Set before the level is generated, so both avatars are already on the Player layer when
        // the Revenant first runs.
        foreach (var player in HostLevel.Players) player.gameObject.layer = LayerMask.NameToLayer("Player");
        HostLevel.Players[1].transform.position = new Vector3(30f, 0f, -30f);
        var config = Host.Plugin.Config;
        // Bind returns the entry already registered under the same section and key, so these are
        // the plugin's live settings; the defaults given only count if none exists yet.
        var (e, f, c) = (config.Bind("Revenant", "Enabled", true), config.Bind("Revenant", "ForceSpawnForTesting", false), config.Bind("Revenant", "OneChanceIn", 5));
        // Saved so the finally block restores them even when generation throws or nothing spawns;
        // otherwise a forced spawn would carry over into later tests.
        var old = (e.Value, f.Value, c.Value);
        (e.Value, f.Value, c.Value) = (enabled, forced, chance);
        try
        {
            HostLevel.Generate();
            // 60 * 6 = 360 steps, the six seconds of the summary at 60 steps a second.
            for (int i = 0; i < 60 * 6; i++)
            {
                HostLevel.Step();
                // One more step runs after the controller is found, so the caller gets it after a
                // frame of its own.
                if (UnityEngine.Object.FindObjectOfType<RevenantController>() is { } found) { HostLevel.Step(); return found; }
            }
            // Null when nothing spawned in time; the spawn theory relies on this for its negative
            // case.
            return null;
        }
        finally { (e.Value, f.Value, c.Value) = old; }
    }

    /// <summary>
    /// Called from every test's finally, so a failed assertion still leaves no room or Revenant
    /// behind for the next test.
    /// </summary>
    static void Leave() { PhotonNetwork.LeaveRoom(); SceneManager.LoadScene("Level"); HostLevel.Step(); }

    [Fact]
    public void Revenant_SpawnsThroughPool_HuntsStrikesOnce_Dies_ReachesGuest_AndIsClearedOnNewScene()
    {
        try
        {
            var revenant = Spawn();
            Assert.NotNull(revenant);
            var root = revenant.GetComponentInParent<EnemyParent>();
            // The root came through the network pool with the marker and the same level label that
            // Spawn wrote into the aura property.
            Assert.Equal(new object[] { RevenantNetwork.Marker, "0/Level - Manor" }, root.GetComponent<PhotonView>().InstantiationData);
            Assert.True(root.SetupDone && !root.enabled); // its EnemyParent.Awake went through the patch
            Assert.True((bool)Field(revenant.GetComponentInChildren<RevenantModel>(), "_built"));
            var host = HostLevel.Players[0];
            // The host stands two units along the Revenant's forward direction.
            host.transform.position = revenant.transform.position + revenant.transform.forward * 2f;
            var phases = new List<string>();
            var hits = new List<(string phase, int damage)>();
            // 480 steps, about eight seconds; health is compared frame by frame, so each drop is
            // recorded as one hit with its size.
            for (int i = 0, health = host.playerHealth.health; i < 60 * 8; i++)
            {
                HostLevel.Step();
                string phase = Phase(revenant);
                if (phases.Count == 0 || phases[^1] != phase) phases.Add(phase);
                // The key adds the count of phase runs so far, so a second visit to a phase gets
                // its own key: the GroundCombo reached as the sixth run gives "GroundCombo6", a
                // later Hunt "Hunt7".
                if (host.playerHealth.health != health) hits.Add((phase + phases.Count, health - host.playerHealth.health));
                health = host.playerHealth.health;
            }
            // Only the first seven runs are fixed; Swing may come at any later point.
            Assert.Equal(new[] { "Dormant", "Warning", "Hunt", "GrabWindup", "GrabExtend", "GroundCombo", "Hunt" }, phases.Take(7));
            Assert.True(phases.Contains("Swing"), string.Join(",", phases) + " | " + string.Join(",", hits));
            // Each strike phase lands once: the ground combo's 24, the swing's 28.
            Assert.Contains(hits, h => h.damage == 24 && h.phase.StartsWith("GroundCombo"));
            Assert.Contains(hits, h => h.damage == 28);
            // Equal counts mean no phase run dealt damage on more than one frame.
            Assert.Equal(hits.Count, hits.Select(h => h.phase).Distinct().Count());

            revenant.GetComponent<EnemyStateStunned>().Set(1f);
            HostLevel.Step(2);
            Assert.True(revenant.GetComponent<Enemy>().IsStunned());
            // The hit lands while the stun set above is still running; two steps later the phase
            // must read Dead.
            revenant.GetComponent<EnemyHealth>().Hurt(650, Vector3.forward);
            HostLevel.Step(2);
            Assert.Equal("Dead", Phase(revenant));

            var received = new List<int>();
            // Keeps payloads of more than four items with "state" at index 2 and records index 4,
            // the same place where the raw event in Guest_RefusesPhaseOutsideRange puts the phase
            // number.
            void Listen(EventData e) { if (e.CustomData is object[] { Length: > 4 } d && d[2] as string == "state") received.Add((int)d[4]); }
            PhotonNetwork.NetworkingClient.EventReceived += Listen;
            // Actor 2's client becomes current and Deliver hands it the queued events.
            PhotonNetwork.SwitchTo(2);
            PhotonNetwork.Deliver();
            PhotonNetwork.NetworkingClient.EventReceived -= Listen;
            Assert.Equal(6, received.Last()); // Dead
            Assert.Contains(1, received);     // Warning

            // Back on the host before the scene changes, so the host's copy is the one checked.
            PhotonNetwork.SwitchTo(1);
            SceneManager.LoadScene("Level 2");
            HostLevel.Step();
            // Unity's truth test is false for a destroyed object even though the C# reference is
            // not null.
            Assert.True(!revenant); // destroyed
            Assert.Empty(Frame.Errors);
        }
        finally { Leave(); }
    }

    [Theory]
    [InlineData(true, true, 5, true)]
    [InlineData(false, true, 5, false)] // disabled: never, even forced
    [InlineData(true, false, 1, true)]  // one chance in 1: always
    public void Spawn_FollowsEnabledForcedAndChance(bool enabled, bool forced, int chance, bool spawns)
    {
        // When nothing spawns, Spawn waits its full six seconds before returning null.
        try { Assert.Equal(spawns, Spawn(enabled, forced, chance) != null); }
        finally { Leave(); }
    }

    [Theory]
    [InlineData(-1, false)]
    [InlineData(14, false)]
    [InlineData(0, true)]
    [InlineData(13, true)]
    public void Guest_RefusesPhaseOutsideRange(int phase, bool applied)
    {
        try
        {
            var revenant = Spawn();
            PhotonNetwork.SwitchTo(2);
            HostLevel.Step(); // the guest's copy: no authority
            PhotonNetwork.Deliver();
            // The phase the guest's copy shows before the raw event arrives.
            string before = Phase(revenant);
            PhotonNetwork.SwitchTo(1);
            var view = revenant.GetComponentInParent<EnemyParent>().GetComponent<PhotonView>();
            PhotonNetwork.RaiseEvent(189, new object[] { RevenantNetwork.Marker, view.ViewID, "state", PhotonNetwork.Time, phase, PhotonNetwork.Time, 0f, 650, Vector3.zero, 0, 1f },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
            PhotonNetwork.SwitchTo(2);
            PhotonNetwork.Deliver();
            // GetName returns null for a number outside the enum, so the accepted case 13 needs a
            // member numbered 13; a refused event leaves the earlier phase.
            Assert.Equal(applied ? Enum.GetName(Field(revenant, "_phase").GetType(), phase) : before, Phase(revenant));
        }
        finally { Leave(); }
    }

    /// <summary>
    /// While set, these bytes replace the embedded model resource; null lets the real resource
    /// through.
    /// </summary>
    static byte[] BadModel;
    /// <summary>
    /// Harmony prefix: returning false skips the original call and hands back __result; returning
    /// true runs the original.
    /// </summary>
    static bool ServeBadModel(string name, ref Stream __result)
    {
        if (BadModel == null || name != "MonsterLure.Revenant.meshbin") return true;
        __result = new MemoryStream(BadModel);
        return false;
    }

    public static IEnumerable<object[]> BadModels()
    {
        // The valid model file is read from the source tree, four directories above the test
        // output.
        byte[] good = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "../../../../src/Resources/Revenant/meshbin"));
        // Works on a clone, so every case starts from the unchanged valid file.
        byte[] With(int at, params byte[] bytes) { var b = (byte[])good.Clone(); bytes.CopyTo(b, at); return b; }
        yield return new object[] { "magic", With(0, 0, 0, 0, 0) };
        yield return new object[] { "truncated", good.Take(good.Length - 4).ToArray() };
        yield return new object[] { "trailing bytes", good.Concat(new byte[4]).ToArray() };
        yield return new object[] { "NaN pivot", With(4, BitConverter.GetBytes(float.NaN)) };
        yield return new object[] { "pivot beyond 4", With(4, BitConverter.GetBytes(5f)) };
        yield return new object[] { "no materials", With(16, 0, 0, 0, 0) };
    }

    [Theory]
    [MemberData(nameof(BadModels))]
    public void Model_RefusesBadData_AndTheRevenantIsRemoved(string why, byte[] data)
    {
        var harmony = new Harmony("MonsterLure.Tests.RevenantModel");
        // Assembly.GetType() gives the runtime assembly class, so the patch lands on the override
        // that is actually called.
        var read = typeof(RevenantModel).Assembly.GetType().GetMethod("GetManifestResourceStream", new[] { typeof(string) });
        harmony.Patch(read, prefix: new HarmonyMethod(typeof(RevenantTests), nameof(ServeBadModel)));
        try
        {
            BadModel = data;
            var model = new GameObject("model " + why).AddComponent<RevenantModel>();
            // Build must throw and leave _built false rather than keep a half-built model.
            Assert.Throws<InvalidDataException>(model.Build);
            Assert.False((bool)Field(model, "_built"));
            var log = new StringWriter();
            var console = Console.Out;
            // Console output is captured to find the host's log line about the model.
            Console.SetOut(log);
            RevenantController revenant;
            try { revenant = Spawn(); HostLevel.Step(); }
            finally { Console.SetOut(console); }
            Assert.Contains("Revenant : modèle indisponible", log.ToString());
            // Even though the Revenant spawned, the host must have destroyed it.
            Assert.True(!revenant, why); // the host removed it
        }
        finally { BadModel = null; harmony.UnpatchAll("MonsterLure.Tests.RevenantModel"); Leave(); }
    }
}
