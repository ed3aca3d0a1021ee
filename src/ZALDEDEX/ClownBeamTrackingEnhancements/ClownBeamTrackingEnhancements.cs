/*
 * Sets up a BepInEx plugin that detaches its GameObject and keeps it alive across scene loads,
 * registers the clown settings in the BepInEx config file, and then applies every Harmony patch in
 * this assembly. Awake runs in a fixed order: persistence, banner log, config binding, then
 * patching, so the static config entries are already bound before any patched method can run.
 * Other code in the assembly can reach the shared state through the static Instance and the static
 * config entries. OnDestroy removes the patches registered under this plugin's Harmony id.
 * Failures in persistence setup or patching are logged, and the plugin stays loaded.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ZALDEDEX.ClownBeamTrackingEnhancements
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class ClownBeamTrackingEnhancements : BaseUnityPlugin
    {
        /// <summary>
        /// The GUID is also used as the Harmony id, so UnpatchSelf in OnDestroy removes only
        /// patches made under this id.
        /// </summary>
        public const string PluginGuid = "ZALDEDEX.ClownBeamTrackingEnhancements";
        public const string PluginName = "ClownBeamTrackingEnhancements";
        public const string PluginVersion = "1.2.0";
        /// <summary>
        /// Set at the start of Awake and stays null until Awake runs.
        /// </summary>
        internal static ClownBeamTrackingEnhancements Instance;
        /// <summary>
        /// Stays null if Awake has not run or the Harmony constructor threw, which is why OnDestroy
        /// checks it before unpatching.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Every config entry is bound once in BindConfigs and holds the value read from the config
        /// file, kept within that entry's acceptable range.
        /// </summary>
        internal static ConfigEntry<int> CfgAttackTrackSpeed;
        internal static ConfigEntry<int> CfgLaserRange;

        // Clown/ピエロ
        internal static ConfigEntry<bool> CfgAttackWalkEnabled;
        internal static ConfigEntry<bool> CfgZeroAttackStartDelay;
        internal static ConfigEntry<int> CfgBeamDurationMin;
        internal static ConfigEntry<int> CfgBeamDurationMax;
        internal static ConfigEntry<bool> CfgDisableKickAttack;
        internal static ConfigEntry<float> CfgKnockbackMultiplier;
        internal static ConfigEntry<bool> CfgAttackRandomMoveEnabled;
        internal static ConfigEntry<bool> CfgAttackRandomJumpEnabled;
        internal static ConfigEntry<bool> CfgAttackRandomTargetSwitchEnabled;
        internal static ConfigEntry<float> CfgVisionAngleMultiplier;
        internal static ConfigEntry<float> CfgVisionDistanceMultiplier;
        internal static ConfigEntry<float> CfgHearingMultiplier;
        internal static ConfigEntry<int> CfgAttackSpinChancePercent;
        internal static ConfigEntry<int> CfgAttackSpinSpeedDegPerSec;

        /// <summary>
        /// Unity calls this once when the plugin component loads, and binding must finish before
        /// PatchAll.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            try
            {
                // Ensure the GameObject itself is truly persistent (not just a component)....グローバルなゲームオブジェクトを永続化させる
                transform.parent = null;
                // HideAndDontSave hides the object from the hierarchy and keeps it out of saving
                // and unloading by scene cleanup.
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(gameObject);
            }
            catch (Exception ex)
            {
                // Ignore failures: DontDestroyOnLoad can fail depending on host environment.失敗を無視する：ホスト環境によっては DontDestroyOnLoad が失敗する可能性がある。
                Logger.LogWarning("Plugin persistence setup failed. プラグイン永続化設定失敗\n" + ex);
            }

            Logger.LogInfo("\n█████████████████████████████████████████████████████████████████████████████████████████████████████████████\n ▄▄▄▄▄▄▄ ▄▄                     ▄▄▄▄▄▄▄                       ▄▄▄▄▄▄▄▄▄\n███▀▀▀▀▀ ██                     ███▀▀███▄                     ▀▀▀███▀▀▀                ▄▄     ▀▀\n███      ██ ▄███▄ ██   ██ ████▄ ███▄▄███▀ ▄█▀█▄  ▀▀█▄ ███▄███▄   ███ ████▄  ▀▀█▄ ▄████ ██ ▄█▀ ██  ████▄ ▄████\n███      ██ ██ ██ ██ █ ██ ██ ██ ███  ███▄ ██▄█▀ ▄█▀██ ██ ██ ██   ███ ██ ▀▀ ▄█▀██ ██    ████   ██  ██ ██ ██ ██\n▀███████ ██ ▀███▀  ██▀██  ██ ██ ████████▀ ▀█▄▄▄ ▀█▄██ ██ ██ ██   ███ ██    ▀█▄██ ▀████ ██ ▀█▄ ██▄ ██ ██ ▀████\n                                                                                                           ██\n                                                                                                         ▀▀▀\n█████████████████████████████████████████████████████████████████████████████████████████████████████████████\n");
            // Called before the patch attempt and outside its try block, so an exception thrown
            // while binding ends Awake before any patch is applied.
            BindConfigs();
            try
            {
                harmony = new Harmony(PluginGuid);
                // PatchAll scans this plugin's own assembly for Harmony patch classes. An
                // exception here goes to the catch below, so the plugin stays loaded with whatever
                // state Harmony reached.
                harmony.PatchAll(typeof(ClownBeamTrackingEnhancements).Assembly);
                Logger.LogInfo("Harmony patches applied. Harmony Patch適用完了");
            }
            catch (Exception ex)
            {
                Logger.LogError("Failure: Harmony patch failed. Harmony Patch失敗\n" + ex);
            }
        }

        /// <summary>
        /// Unity calls this when the component is destroyed. Persistence means that should normally
        /// happen only at shutdown.
        /// </summary>
        private void OnDestroy()
        {
            // OnDestroy to remove patch....念のための保険
            try
            {
                if (harmony != null)
                {
                    harmony.UnpatchSelf();
                }
            }
            catch (Exception ex)
            {
                Logger.LogWarning("Harmony cleanup failed. Harmony解除失敗\n" + ex);
            }
        }

        /// <summary>
        /// Config.Bind creates an entry with its default if the config file lacks it, and otherwise
        /// reads the saved value. Section and key names are what users see in the file, so renaming
        /// one orphans existing settings.
        /// </summary>
        private void BindConfigs()
        {
            // The tracking speed and beam range both use the integer range 1 to 300, with defaults
            // of 15 and 10.
            CfgAttackTrackSpeed = Config.Bind("Clown", "AttackTrackSpeed", 15, new ConfigDescription("Horizontal tracking speed while attacking (AttackStart/Attack/AttackEnd) SpringQuaternion.speed. 攻撃中(AttackStart/Attack/AttackEnd)の水平追従速度 SpringQuaternion.speed", new AcceptableValueRange<int>(1, 300)));
            CfgLaserRange = Config.Bind("Clown", "BeamRange", 10, new ConfigDescription("Beam range distance EnemyBeamer.laserRange. ビーム射程距離 EnemyBeamer.laserRange", new AcceptableValueRange<int>(1, 300)));
            CfgAttackWalkEnabled = Config.Bind("Clown", "AttackWalkEnabled", true, "Allow walking during attack. true = walk while beaming, false = mostly stationary. 攻撃中の歩行許可 true=歩行しながらビーム false=停止寄り");
            CfgZeroAttackStartDelay = Config.Bind("Clown", "ZeroAttackStartDelay", false, "Set AttackStart wait time to 0. true = immediately transition to Attack. AttackStartの待機時間を0にする true=即Attackへ遷移");
            // Both duration bounds accept 1 to 300 seconds. The defaults give a window from 1 to 2
            // seconds.
            CfgBeamDurationMin = Config.Bind("Clown", "BeamDurationMinSeconds", 1, new ConfigDescription("Minimum beam attack duration in seconds (Attack state duration). ビーム攻撃時間の最小秒数 Attack状態の継続時間", new AcceptableValueRange<int>(1, 300)));
            CfgBeamDurationMax = Config.Bind("Clown", "BeamDurationMaxSeconds", 2, new ConfigDescription("Maximum beam attack duration in seconds (Attack state duration). ビーム攻撃時間の最大秒数 Attack状態の継続時間", new AcceptableValueRange<int>(1, 300)));
            CfgDisableKickAttack = Config.Bind("Clown", "DisableKickAttack", false, "Never perform kick (Melee) attack. true = disabled, false = vanilla. キック攻撃(Melee)を絶対に行わない true=無効 false=原作通り");
            // Knockback and the three vision and hearing multipliers share a 1.0 to 10.0
            // floating-point range, so no value below 1.0 is accepted.
            CfgKnockbackMultiplier = Config.Bind("Clown", "KnockbackMultiplier", 1.5f, new ConfigDescription("Beam knockback multiplier applied to HurtCollider.playerHitForce/playerTumbleForce/playerTumbleTorque. ビームのノックバック倍率 HurtCollider.playerHitForce/playerTumbleForce/playerTumbleTorqueへ倍率適用", new AcceptableValueRange<float>(1.0f, 10.0f)));
            CfgAttackRandomMoveEnabled = Config.Bind("Clown", "AttackRandomMoveEnabled", true, "Randomly move forward/back/left/right during attack. true = enabled, false = disabled. 攻撃中に前後左右へランダム移動する true=有効 false=無効");
            CfgAttackRandomJumpEnabled = Config.Bind("Clown", "AttackRandomJumpEnabled", true, "Randomly perform meaningless jumps during attack. true = enabled, false = disabled. 攻撃中にランダムで無意味ジャンプする true=有効 false=無効");
            CfgAttackRandomTargetSwitchEnabled = Config.Bind("Clown", "AttackRandomTargetSwitchEnabled", true, "If multiple players are in attackable range, randomly switch target instantly during attack. true = enabled, false = disabled. 攻撃可能範囲内に複数プレイヤーがいる場合 攻撃中にランダムでターゲットを瞬時に切替 true=有効 false=無効");
            // The default 1.5 stays within the 1.0 to 10.0 range.
            CfgVisionAngleMultiplier = Config.Bind("Clown", "VisionAngleMultiplier", 1.5f, new ConfigDescription("Vision angle multiplier: adjust VisionDot (dot threshold) by 1/multiplier (1.5 widens). 視野角拡張倍率 VisionDot(判定ドット)を1/倍率に調整 1.5=広がる", new AcceptableValueRange<float>(1.0f, 10.0f)));
            CfgVisionDistanceMultiplier = Config.Bind("Clown", "VisionDistanceMultiplier", 1.5f, new ConfigDescription("Vision distance multiplier applied to VisionDistance/VisionDistanceClose/VisionDistanceCloseCrouch. 視野距離拡張倍率 VisionDistance/VisionDistanceClose/VisionDistanceCloseCrouchへ倍率適用", new AcceptableValueRange<float>(1.0f, 10.0f)));
            CfgHearingMultiplier = Config.Bind("Clown", "HearingMultiplier", 1.5f, new ConfigDescription("Hearing (investigate range) multiplier applied to EnemyStateInvestigate.rangeMultiplier. 聴覚(Investigate範囲)倍率 EnemyStateInvestigate.rangeMultiplierへ倍率適用", new AcceptableValueRange<float>(1.0f, 10.0f)));
            // The spin chance is a whole percentage from 0 to 100, with a default of 10.
            CfgAttackSpinChancePercent = Config.Bind("Clown", "AttackSpinChancePercent", 10, new ConfigDescription("Chance (%) to always perform a spin-sweep during attack (like a grab-escape spin). 0=disabled 100=always. 攻撃中に掴み逃れ回転のような回転スイープを無条件で行う発生率(%) 0=無効 100=常時", new AcceptableValueRange<int>(0, 100)));
            // The spin speed is clamped between 90 and 3000 degrees per second, with a default of
            // 300.
            CfgAttackSpinSpeedDegPerSec = Config.Bind("Clown", "AttackSpinSpeedDegPerSec", 300, new ConfigDescription("Spin sweep speed during attack (deg/sec). Random variance is applied. 攻撃中の回転スイープ速度(度/秒) 実際はランダムばらけ適用", new AcceptableValueRange<int>(90, 3000)));
        }
    }
}
