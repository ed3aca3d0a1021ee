/*
 * Patches the Update of every enemy visual class in the game's assembly (names that start with
 * "Enemy" and end with "Anim"). While such an Update runs for an enemy that ShouldApplyVisual
 * accepts, the Time.deltaTime it reads is scaled through VisualContext, and at most once a frame per
 * enemy its Animator speed and its effects are set from the visual multiplier. The enemy is the
 * Enemy component above the visual, else the visual itself.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace EnemySpeedUp;

internal static class DynamicEnemyAnimPatcher
{
    private const int AnimMethodKind = 1;

    internal static void PatchAll(Harmony harmony)
    {
        HarmonyMethod prefix = new HarmonyMethod(typeof(DynamicEnemyAnimPatcher), nameof(Prefix));
        HarmonyMethod finalizer = new HarmonyMethod(typeof(DynamicEnemyAnimPatcher), nameof(Finalizer));
        HarmonyMethod transpiler = new HarmonyMethod(typeof(DynamicEnemyAnimPatcher), nameof(Transpiler));

        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Enemy).Assembly))
        {
            if (!type.Name.StartsWith("Enemy", StringComparison.Ordinal) || !type.Name.EndsWith("Anim", StringComparison.Ordinal) || !typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                continue;
            }

            MethodInfo update = AccessTools.DeclaredMethod(type, "Update");
            if (update == null)
            {
                continue;
            }

            // One failing type is skipped, so the other visual classes are still patched.
            try
            {
                harmony.Patch(update, prefix: prefix, transpiler: transpiler, finalizer: finalizer);
            }
            catch (Exception e)
            {
                RateLog.Warn("AnimPatch:" + type.Name, "Anim patch failed for " + type.Name + ": " + e.Message);
            }
        }
    }

    private static Component GetOwner(MonoBehaviour visual)
    {
        Enemy enemy = visual.GetComponentInParent<Enemy>();
        return enemy != null ? enemy : visual;
    }

    private static void Prefix(MonoBehaviour __instance)
    {
        Component owner = GetOwner(__instance);
        bool apply = ApplyUtil.ShouldApplyVisual(owner);

        // Enter runs on every call so that the finalizer's Exit always balances it; a rejected
        // enemy enters with no component, which keeps the multiplier at 1.
        VisualContext.Enter(apply ? owner : null);

        if (!apply || !OverrideGuard.TryEnter(owner, AnimMethodKind))
        {
            return;
        }

        float multiplier = ApplyUtil.GetVisualMultiplier(owner);
        if (RuntimeCache.TryGetAnimator(__instance, out Animator animator))
        {
            ApplyUtil.ApplyAnimatorSpeed(animator, multiplier);
        }

        ApplyUtil.ApplyVfx(owner.gameObject, multiplier);
        ApplyUtil.LogApplied("Anim", owner, multiplier);
    }

    /// <summary>
    /// Runs after the Update even when it throws; a void finalizer lets the exception go on.
    /// </summary>
    private static void Finalizer()
    {
        VisualContext.Exit();
    }

    /// <summary>
    /// Each Time.deltaTime read is followed by a call that scales the value on the stack.
    /// </summary>
    private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        MethodInfo getDeltaTime = AccessTools.PropertyGetter(typeof(Time), nameof(Time.deltaTime));
        MethodInfo scale = AccessTools.Method(typeof(VisualContext), nameof(VisualContext.GetScaledDeltaTime));

        foreach (CodeInstruction instruction in instructions)
        {
            yield return instruction;
            if (instruction.Calls(getDeltaTime))
            {
                yield return new CodeInstruction(OpCodes.Call, scale);
            }
        }
    }
}
