/*
 * Harmony transpiler that scales chosen movement and grab fields by the team's aura amounts
 * wherever the listed PlayerController, PhysGrabber and PhysGrabObject methods read them. After
 * each matching field load, it pushes an aura index and calls Adjust, which replaces the loaded
 * value on the stack with the scaled one.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;

namespace MonsterLure;

// Applique les malus/bonus physiques a la racine des modules, pas seulement a la fin.
// Chaque lecture vanilla ci-dessous est remplacee une seule fois selon son champ source.
[HarmonyPatch]
internal static class AuraStatPatch
{
    /// <summary>
    /// Each method yielded here is rewritten by Transpiler below.
    /// </summary>
    private static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(PlayerController), nameof(PlayerController.FixedUpdate));
        yield return AccessTools.Method(typeof(PlayerController), nameof(PlayerController.Update));
        foreach (var method in new[] { "GrabStateClimb", "ObjectTurning", "Update", "PhysGrabLogic", "RayCheck" })
            yield return AccessTools.Method(typeof(PhysGrabber), method);
        yield return AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.PhysicsGrabbingManipulation));
        yield return AccessTools.Method(typeof(PhysGrabObject), nameof(PhysGrabObject.GrabTorqueGet));
    }

    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (var instruction in instructions)
        {
            // The original load is emitted first, so its value is already on the stack as Adjust's
            // first argument.
            yield return instruction;
            if (instruction.opcode != OpCodes.Ldfld || instruction.operand is not FieldInfo field) continue;
            var aura = -1;
            if (field.DeclaringType == typeof(PlayerController)) aura = field.Name switch
            {
                nameof(PlayerController.EnergySprintDrain) => 1,
                nameof(PlayerController.SprintSpeed) => 2,
                nameof(PlayerController.sprintRechargeAmount) => 8,
                nameof(PlayerController.JumpForce) => 11,
                nameof(PlayerController.CrouchSpeed) => 13,
                _ => -1
            };
            // Fields declared on PhysGrabObject itself are never matched; its methods are only
            // adjusted where they read these grabber or controller fields.
            if (field.DeclaringType == typeof(PhysGrabber)) aura = field.Name switch
            {
                nameof(PhysGrabber.grabStrength) => 0,
                nameof(PhysGrabber.grabRange) or nameof(PhysGrabber.grabReleaseDistance) => 5,
                _ => -1
            };
            if (aura < 0) continue;
            yield return new CodeInstruction(OpCodes.Ldc_I4, aura);
            yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(AuraStatPatch), nameof(Adjust)));
        }
    }

    private static float Adjust(float value, int aura)
    {
        var amount = TeamAuras.Current?.Amount(aura) ?? 0f;
        // Aura 1, the sprint energy drain, is reduced, and every other aura raises its stat. With
        // an amount of 0.2, a drain of 10 becomes 8 and a sprint speed of 5 becomes 6. Without a
        // current TeamAuras, the amount is 0 and values pass through unchanged.
        return value * (aura == 1 ? 1f - amount : 1f + amount);
    }
}
