/*
 * Harmony wraps PlayerHealth.Hurt so the prefix can lower the incoming damage argument and save
 * the player's pre-hit health and shield result in the per-call state. The postfix then compares
 * health against that saved state.
 */
using HarmonyLib;
using UnityEngine;

namespace MonsterLure
{
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    internal static class AuraDamagePatch
    {
        internal readonly struct DamageState
        {
            internal int Health { get; }
            internal bool Track { get; }
            internal bool Shield { get; }

            internal DamageState(int health, bool shield)
            {
                Health = health;
                // Only this constructor sets Track; the default assigned in Prefix leaves it
                // false, so Postfix skips calls that were never tracked.
                Track = true;
                Shield = shield;
            }
        }

        private static void Prefix(PlayerHealth __instance, ref int __0, bool __3, out DamageState __state)
        {
            __state = default;
            TeamAuras auras = TeamAuras.Current;

            if (auras != null && __0 > 0 && AuraGameplay.IsLocal(__instance))
            {
                bool shield = false;
                if (!__3)
                    __0 = auras.Gameplay.ReduceDamage(__0, __instance, auras, AuraImpactPatch.Depth > 0, out shield);
                // Health is read before Hurt runs, so it is the pre-hit value. Postfix records
                // only if health then falls below it.
                __state = new DamageState(__instance.health, shield);
            }
        }

        private static void Postfix(PlayerHealth __instance, ref DamageState __state)
        {
            if (__state.Track && __instance.health < __state.Health)
                TeamAuras.Current?.Gameplay.RecordDamage(__state.Shield);
        }
    }
}
