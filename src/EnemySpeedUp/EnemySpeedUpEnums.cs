/*
 * The enum settings. DamageRageAffects is a set of bit flags that ApplyUtil tests with a bitwise
 * AND, and LogLevel is ordered from the fewest messages to the most, so RateLog and the plugin
 * compare it with >= and <.
 */
using System;

namespace EnemySpeedUp;

internal enum EnemySpeedUpDamageRageMode
{
    MissingHpRatio,
    CurrentHpRatio
}

[Flags]
internal enum EnemySpeedUpDamageRageAffects
{
    MoveNav = 1,
    MoveRb = 2,
    Anim = 4
}

internal enum EnemySpeedUpLogLevel
{
    Warn,
    Info,
    Debug
}
