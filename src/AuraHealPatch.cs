/*
 * Before PlayerHealth.Heal runs, passes its first int argument through the current TeamAuras
 * gameplay's AmplifyHeal; with no TeamAuras it stays unchanged.
 */
using HarmonyLib;

namespace MonsterLure;

[HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Heal))]
internal static class AuraHealPatch
{
    private static void Prefix(PlayerHealth __instance, ref int __0)
    {
        var auras = TeamAuras.Current;
        if (auras != null)
            __0 = auras.Gameplay.AmplifyHeal(__0, __instance, auras);
    }
}
