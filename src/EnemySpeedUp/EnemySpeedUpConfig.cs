/*
 * Declares every user setting as a static BepInEx ConfigEntry and creates them all in Bind. These
 * fields stay null until Bind runs, so it must run before any other code reads them. Numeric
 * entries carry acceptable ranges that BepInEx enforces on the values it loads or sets. The
 * exclusion list is a comma-separated string that RuntimeCache parses, and the enum entries drive
 * the rage calculation and log filtering.
 */
using BepInEx.Configuration;

namespace EnemySpeedUp;

internal static class EnemySpeedUpConfig
{
    internal static ConfigEntry<bool> Enable;
    internal static ConfigEntry<float> NavMoveMultiplier;
    internal static ConfigEntry<float> NavAttackMoveMultiplier;
    internal static ConfigEntry<float> RbMoveMultiplier;
    internal static ConfigEntry<float> RbAttackMoveMultiplier;
    internal static ConfigEntry<float> AnimationSpeedMultiplier;
    internal static ConfigEntry<bool> EnableEnemyTimerAcceleration;
    internal static ConfigEntry<float> EnemyTimerMultiplier;
    internal static ConfigEntry<bool> EnableLateSpawnSupport;
    internal static ConfigEntry<float> LateSpawnSupportIntervalSeconds;

    internal static ConfigEntry<string> ExcludedEnemies;

    internal static ConfigEntry<EnemySpeedUpDamageRageMode> DamageRageMode;
    internal static ConfigEntry<float> DamageRageMaxMultiplier;
    /// <summary>
    /// Treated as bit flags: ApplyUtil tests it with a bitwise AND against MoveNav, MoveRb or Anim,
    /// so one value can enable several targets.
    /// </summary>
    internal static ConfigEntry<EnemySpeedUpDamageRageAffects> DamageRageAffects;

    internal static ConfigEntry<EnemySpeedUpLogLevel> LogLevel;
    internal static ConfigEntry<bool> LogAppliedMultipliers;

    internal static void Bind(ConfigFile config)
    {
        Enable = config.Bind("General", "Enable", true, "Enable or disable the mod. MOD有効/無効");

        NavMoveMultiplier = config.Bind("Move", "NavMoveMultiplier", 2.0f, new ConfigDescription("NavMesh normal movement multiplier. NavMesh通常移動倍率", new AcceptableValueRange<float>(0.1f, 100f)));
        NavAttackMoveMultiplier = config.Bind("Move", "NavAttackMoveMultiplier", 2.0f, new ConfigDescription("NavMesh attack movement multiplier. NavMesh攻撃中移動倍率", new AcceptableValueRange<float>(0.1f, 100f)));
        RbMoveMultiplier = config.Bind("Move", "RbMoveMultiplier", 2.0f, new ConfigDescription("Rigidbody normal movement multiplier. Rigidbody通常移動倍率", new AcceptableValueRange<float>(0.1f, 100f)));
        RbAttackMoveMultiplier = config.Bind("Move", "RbAttackMoveMultiplier", 2.0f, new ConfigDescription("Rigidbody attack movement multiplier. Rigidbody攻撃中移動倍率", new AcceptableValueRange<float>(0.1f, 100f)));

        AnimationSpeedMultiplier = config.Bind("Anim", "AnimationSpeedMultiplier", 1.0f, new ConfigDescription("Global animation and visual speed multiplier for all enemy states. 敵の全状態の見た目速度倍率", new AcceptableValueRange<float>(0.1f, 10f)));

        // The field name and the config-file key differ. Files store this entry as
        // EnableAttackIntervalAcceleration under State, so changing that key makes BepInEx create
        // a new entry instead of reading the existing one.
        EnableEnemyTimerAcceleration = config.Bind("State", "EnableAttackIntervalAcceleration", false, "Enable enemy internal timer acceleration for attack interval, wait, cooldown, delay fields.スタン系を除いた攻撃間隔、待機、クールダウン、ディレイ系内部タイマー加速の有効化");
        EnemyTimerMultiplier = config.Bind("State", "EnemyTimerMultiplier", 2.0f, new ConfigDescription("Enemy internal attack interval and wait timer multiplier. スタン系を除いた敵内部の攻撃間隔、待機タイマー倍率", new AcceptableValueRange<float>(0.1f, 100f)));

        EnableLateSpawnSupport = config.Bind("Runtime", "EnableLateSpawnSupport", true, "Apply speed setup and player awareness support to enemies spawned after level generation.レベル生成後に追加された敵へ速度設定とプレイヤー認識補助を適用");
        // Its 0.25–5 s range matches the clamp the plugin coroutine applies each time it reads
        // this value.
        LateSpawnSupportIntervalSeconds = config.Bind("Runtime", "LateSpawnSupportIntervalSeconds", 1.0f, new ConfigDescription("Late-spawn support interval seconds.途中生成敵サポートの実行間隔秒数", new AcceptableValueRange<float>(0.25f, 5f)));

        // RuntimeCache.Rebuild splits these names on commas and trims them. They are matched
        // case-sensitively against an enemy component's type name or its GameObject name, and an
        // empty string excludes nothing.
        ExcludedEnemies = config.Bind("Exclude", "ExcludedEnemies", "EnemyCeilingEye", "Excluded enemy names in CSV. 除外敵名CSV");

        DamageRageMode = config.Bind("DamageRage", "DamageRageMode", EnemySpeedUpDamageRageMode.MissingHpRatio, "Damage rage calculation mode. 被ダメ加速計算方式");
        // The lower bound of 1 means rage can only speed enemies up. A value of 1 turns the bonus
        // off, since ApplyUtil computes 1 + rage × (max − 1).
        DamageRageMaxMultiplier = config.Bind("DamageRage", "DamageRageMaxMultiplier", 2.0f, new ConfigDescription("Maximum rage multiplier. 被ダメ加速最大倍率", new AcceptableValueRange<float>(1f, 10f)));
        DamageRageAffects = config.Bind("DamageRage", "DamageRageAffects", EnemySpeedUpDamageRageAffects.Anim, "Where damage rage applies. MoveNav/MoveRb/Anim. 被ダメ加速適用先");

        LogLevel = config.Bind("Logging", "LogLevel", EnemySpeedUpLogLevel.Info, "Log level. ログレベル");
        LogAppliedMultipliers = config.Bind("Logging", "LogAppliedMultipliers", false, "Log applied multipliers. 倍率適用ログ");
    }
}
