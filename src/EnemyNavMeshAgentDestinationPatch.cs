/*
 * Before each enemy SetDestination call, passes the target by reference so that the active
 * MonsterLure instance can rewrite it.
 */
using HarmonyLib;
using UnityEngine;

namespace MonsterLure;

[HarmonyPatch(typeof(EnemyNavMeshAgent), "SetDestination")]
internal static class EnemyNavMeshAgentDestinationPatch
{
    private static void Prefix(EnemyNavMeshAgent __instance, ref Vector3 __0)
    {
        MonsterLure.Instance?.RedirectEnemyDestination(__instance, ref __0);
    }
}
