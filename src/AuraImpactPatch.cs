/*
 * Tracks per-thread nesting of PlayerTumble.BreakImpact: the prefix saves and increments Depth,
 * and the finalizer restores it even if the call throws, rethrowing the exception.
 */
using System;
using HarmonyLib;

namespace MonsterLure;

[HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.BreakImpact))]
internal static class AuraImpactPatch
{
    [ThreadStatic]
    internal static int Depth;
    private static void Prefix(out int __state) => __state = Depth++;
    private static Exception? Finalizer(int __state, Exception? __exception)
    {
        Depth = __state;
        return __exception;
    }
}
