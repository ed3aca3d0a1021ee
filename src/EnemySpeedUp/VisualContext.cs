/*
 * Tracks, per thread, whether code is running inside an Enter/Exit pair for an enemy, along with
 * the visual multiplier to use there. While active, GetScaledDeltaTime multiplies a time step by
 * that multiplier; otherwise it returns the step unchanged.
 */
using System;
using UnityEngine;

namespace EnemySpeedUp;

internal static class VisualContext
{
    [ThreadStatic]
    private static int _depth;

    [ThreadStatic]
    private static float _multiplier;

    internal static void Enter(Component component)
    {
        _depth++;
        // A nested Enter replaces the multiplier, and the inner Exit does not restore the outer
        // one. Only returning to depth 0 resets it to 1.
        _multiplier = component != null ? ApplyUtil.GetVisualMultiplier(component) : 1f;
    }

    internal static void Exit()
    {
        _depth--;
        if (_depth <= 0)
        {
            _depth = 0;
            _multiplier = 1f;
        }
    }

    internal static bool Active => _depth > 0;

    /// <summary>
    /// On a new thread the field has never been set and is 0, which this treats as 1.
    /// </summary>
    internal static float Multiplier => _multiplier > 0f ? _multiplier : 1f;

    internal static float GetScaledDeltaTime(float original)
    {
        if (!Active)
        {
            return original;
        }

        return original * Multiplier;
    }
}
