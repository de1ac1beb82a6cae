/*
 * Tracks on each client which player views are pinned by a web, and until when on the shared
 * Photon clock, keeping item-web and monster-web captures in separate maps. Capture records an
 * expiry and, when the target is the local avatar, raises that avatar's own lock. Tick turns that
 * lock into repeated short input disables, and ReleaseMaskarn or Clear drop it.
 */
using HarmonyLib;
using Photon.Pun;
using System;
using System.Collections.Generic;

namespace MonsterLure;

internal static class ClientWebStatus
{
    private static readonly AccessTools.FieldRef<PlayerAvatar, bool> Dead =
        AccessTools.FieldRefAccess<PlayerAvatar, bool>("deadSet");
    private static double _monsterExpires;
    private static int _view;
    private static double _itemWebExpires;
    private static readonly Dictionary<int, double> ItemCaptures = new();
    private static readonly Dictionary<int, double> MonsterCaptures = new();

    /// <summary>
    /// True only while the later of the two expiries is still ahead of Photon time and the local
    /// avatar is alive and is the view last captured.
    /// </summary>
    internal static bool Locked => Math.Max(_monsterExpires, _itemWebExpires) > PhotonNetwork.Time &&
        PlayerAvatar.instance != null && !Dead(PlayerAvatar.instance) &&
        PlayerAvatar.instance.photonView != null && PlayerAvatar.instance.photonView.ViewID == _view;

    internal static bool MonsterWebActive(int view) => MonsterCaptures.TryGetValue(view, out var end) && end > PhotonNetwork.Time;
    internal static bool OtherWebActive(int view) => ItemCaptures.TryGetValue(view, out var end) && end > PhotonNetwork.Time;

    internal static void Capture(int target, int activator, double expires)
    {
        // Self-captures, past expiries and expiries more than 15.5 s ahead are ignored; a web from
        // CursedWeb sets expiries 10 s ahead.
        if (target == activator || expires <= PhotonNetwork.Time || expires > PhotonNetwork.Time + 15.5) return;
        if (activator >= 0) ItemCaptures[target] = expires; else MonsterCaptures[target] = expires;
        var player = PlayerAvatar.instance;
        if (player?.photonView?.ViewID == target)
        {
            _view = target;
            if (activator >= 0) _itemWebExpires = Math.Max(_itemWebExpires, expires);
            else _monsterExpires = Math.Max(_monsterExpires, expires);
        }
    }

    internal static void Tick()
    {
        // Each call disables input for only 0.15 s, so the lock lasts only while Tick keeps being
        // called.
        if (Locked && PlayerController.instance != null) PlayerController.instance.InputDisable(0.15f);
    }

    internal static void ReleaseMaskarn(int target)
    {
        MonsterCaptures.Remove(target);
        if (_view == target) _monsterExpires = 0;
    }

    internal static void Clear()
    {
        _monsterExpires = 0;
        _view = 0;
        _itemWebExpires = 0;
        ItemCaptures.Clear();
        MonsterCaptures.Clear();
    }
}
