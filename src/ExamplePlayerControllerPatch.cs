/*
 * Wraps PlayerController.Start with a prefix and a postfix that only write debug log lines before
 * and after it runs, leaving its behaviour unchanged.
 */
using HarmonyLib;

namespace MonsterLure;

[HarmonyPatch(typeof(PlayerController))]
internal static class ExamplePlayerControllerPatch
{
    [HarmonyPrefix]
    [HarmonyPatch("Start")]
    private static void Start_Prefix(PlayerController __instance)
    {
        MonsterLure.Logger.LogDebug($"{__instance} Start Prefix");
    }

    [HarmonyPostfix]
    [HarmonyPatch("Start")]
    private static void Start_Postfix(PlayerController __instance)
    {
        MonsterLure.Logger.LogDebug($"{__instance} Start Postfix");
    }
}
