/*
 * Adds a postfix to the Update of each enemy class in the game's assembly (names that start with
 * "Enemy") that has timer fields: non-static floats whose name holds interval, wait, cooldown or
 * delay in any case, but not stun. While timer acceleration is on, each positive timer of an enemy
 * that ShouldApplyGameplay accepts is lowered by a further Time.deltaTime × (EnemyTimerMultiplier −
 * 1), never below 0, so with multiplier 2 it runs out twice as fast.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace EnemySpeedUp;

internal static class DynamicEnemyTimerPatcher
{
    private static readonly string[] TimerWords = { "interval", "wait", "cooldown", "delay" };

    /// <summary>
    /// Keyed by the type that declares the patched Update.
    /// </summary>
    private static readonly Dictionary<Type, FieldInfo[]> TimerFields = new Dictionary<Type, FieldInfo[]>();

    internal static void PatchAll(Harmony harmony)
    {
        HarmonyMethod postfix = new HarmonyMethod(typeof(DynamicEnemyTimerPatcher), nameof(Postfix));

        foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(Enemy).Assembly))
        {
            if (!type.Name.StartsWith("Enemy", StringComparison.Ordinal) || !typeof(MonoBehaviour).IsAssignableFrom(type))
            {
                continue;
            }

            MethodInfo update = AccessTools.DeclaredMethod(type, "Update");
            FieldInfo[] fields = AccessTools.GetDeclaredFields(type).Where(IsTimerField).ToArray();
            if (update == null || fields.Length == 0)
            {
                continue;
            }

            TimerFields[type] = fields;
            try
            {
                harmony.Patch(update, postfix: postfix);
            }
            catch (Exception e)
            {
                RateLog.Warn("TimerPatch:" + type.Name, "Timer patch failed for " + type.Name + ": " + e.Message);
            }
        }
    }

    private static bool IsTimerField(FieldInfo field)
    {
        if (field.IsStatic || field.FieldType != typeof(float))
        {
            return false;
        }

        string name = field.Name.ToLowerInvariant();
        return !name.Contains("stun") && TimerWords.Any(name.Contains);
    }

    private static void Postfix(MonoBehaviour __instance, MethodBase __originalMethod)
    {
        if (!EnemySpeedUpConfig.Enable.Value || !EnemySpeedUpConfig.EnableEnemyTimerAcceleration.Value)
        {
            return;
        }

        if (!ApplyUtil.ShouldApplyGameplay(__instance) || !TimerFields.TryGetValue(__originalMethod.DeclaringType, out FieldInfo[] fields))
        {
            return;
        }

        float extra = Time.deltaTime * (EnemySpeedUpConfig.EnemyTimerMultiplier.Value - 1f);
        foreach (FieldInfo field in fields)
        {
            float value = (float)field.GetValue(__instance);
            if (value > 0f)
            {
                field.SetValue(__instance, Mathf.Max(0f, value - extra));
            }
        }
    }
}
