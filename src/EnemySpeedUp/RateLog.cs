/*
 * Writes level-filtered log messages, throttled per key. A message is dropped when the configured
 * LogLevel is below its level, or when the same key already logged within the last 10 s of
 * unscaled time. Debug messages go out through LogInfo.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace EnemySpeedUp;

internal static class RateLog
{
    private static readonly Dictionary<string, float> LastAt = new Dictionary<string, float>(StringComparer.Ordinal);

    internal static void Info(string key, string message)
    {
        if (EnemySpeedUpConfig.LogLevel.Value < EnemySpeedUpLogLevel.Info)
        {
            return;
        }

        if (!Pass(key))
        {
            return;
        }

        EnemySpeedUpV2_AllVisuals.Log.LogInfo(message);
    }

    internal static void Warn(string key, string message)
    {
        if (EnemySpeedUpConfig.LogLevel.Value < EnemySpeedUpLogLevel.Warn)
        {
            return;
        }

        if (!Pass(key))
        {
            return;
        }

        EnemySpeedUpV2_AllVisuals.Log.LogWarning(message);
    }

    internal static void Debug(string key, string message)
    {
        if (EnemySpeedUpConfig.LogLevel.Value < EnemySpeedUpLogLevel.Debug)
        {
            return;
        }

        if (!Pass(key))
        {
            return;
        }

        EnemySpeedUpV2_AllVisuals.Log.LogInfo(message);
    }

    private static bool Pass(string key)
    {
        float now = Time.unscaledTime;
        if (LastAt.TryGetValue(key, out float last) && now - last < 10f)
        {
            return false;
        }

        // The timestamp updates only when a message passes, so a key that repeats every second
        // still logs once every 10 s.
        LastAt[key] = now;
        return true;
    }
}
