// The plug-in is loaded once per test run, as the loader does; each test builds a fresh level.
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonsterLure.Tests;

internal static class Host
{
    static MonsterLure _plugin;
    /// <summary>Loaded on first use, whichever test comes first.</summary>
    internal static MonsterLure Plugin => _plugin ??= HostLevel.LoadPlugin("[General]\nActivateKey = G\n");

    internal static void NewLevel(int players = 2)
    {
        _ = Plugin;
        Photon.Pun.PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
        Frame.Errors.Clear();
        // The same rolls (auras, one-in-N spawns) whichever tests ran before.
        Random.InitState(1);
        HostLevel.Build(players);
    }
}
