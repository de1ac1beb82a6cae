// The plug-in is loaded once per test run, as the loader does; each test builds a fresh level.
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MonsterLure.Tests;

internal static class Host
{
    internal static MonsterLure Plugin { get; private set; }

    internal static void NewLevel(int players = 2)
    {
        Plugin ??= HostLevel.LoadPlugin("[General]\nActivateKey = G\n");
        Photon.Pun.PhotonNetwork.LeaveRoom();
        SceneManager.LoadScene("Level");
        HostLevel.Players.Clear();
        Frame.Errors.Clear();
        HostLevel.Build(players);
    }
}
