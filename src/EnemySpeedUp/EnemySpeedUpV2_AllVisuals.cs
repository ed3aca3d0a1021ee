/*
 * Boots the mod as a BepInEx plugin that survives scene loads: it binds settings, installs Harmony
 * patches, builds the exclusion cache and starts a coroutine that hands newly spawned enemies to
 * LateSpawnSupport while the mod is enabled. Setting changes are debounced. The change handler
 * only stamps a time, and Update rebuilds the cache and reapplies multipliers to every enemy once
 * 0.25 s of unscaled time pass with no further change. OnDestroy detaches the event, stops the
 * coroutine and removes the patches, each in its own try so one failure does not skip the others.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections;
using UnityEngine;

namespace EnemySpeedUp;


[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
public sealed class EnemySpeedUpV2_AllVisuals : BaseUnityPlugin
{
    public const string PluginGuid = "ZALDEDEX.EnemySpeedUp";
    public const string PluginName = "EnemySpeedUp";
    public const string PluginVersion = "4.0.0";

    internal static EnemySpeedUpV2_AllVisuals Instance { get; private set; }

    /// <summary>
    /// Reads Instance on every call, so it throws until Awake has assigned it.
    /// </summary>
    internal static ManualLogSource Log => Instance.Logger;

    private Harmony _harmony;
    private Coroutine _lateSpawnSupportCoroutine;

    private void Awake()
    {
        // Assigned first because Log goes through Instance, and any log call before this line
        // would fail.
        Instance = this;
        transform.parent = null;
        gameObject.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(gameObject);

        // Binding comes before the cache rebuild, which reads ExcludedEnemies.Value, and before
        // the coroutine, which reads Enable.
        EnemySpeedUpConfig.Bind(Config);
        Config.SettingChanged += OnSettingChanged;

        _harmony = new Harmony(Info.Metadata.GUID);
        _harmony.PatchAll();
        DynamicEnemyAnimPatcher.PatchAll(_harmony);
        DynamicEnemyTimerPatcher.PatchAll(_harmony);
        RuntimeCache.Rebuild();
        _lateSpawnSupportCoroutine = StartCoroutine(CoLateSpawnSupport());

        Log.LogInfo($"{Info.Metadata.GUID} v{Info.Metadata.Version} loaded");
    }

    private void OnDestroy()
    {
        try
        {
            if (Config != null)
            {
                Config.SettingChanged -= OnSettingChanged;
            }
        }
        catch
        {
        }

        try
        {
            if (_lateSpawnSupportCoroutine != null)
            {
                StopCoroutine(_lateSpawnSupportCoroutine);
                _lateSpawnSupportCoroutine = null;
            }
        }
        catch
        {
        }

        try
        {
            _harmony?.UnpatchSelf();
        }
        catch
        {
        }
    }

    private IEnumerator CoLateSpawnSupport()
    {
        // The first pass waits two seconds. After that the interval is re-read on every loop,
        // clamped to 0.25–5 s, and falls back to 1 s if the entry is unbound, so a changed setting
        // takes effect at the next wait.
        yield return new WaitForSeconds(2f);
        while (true)
        {
            if (EnemySpeedUpConfig.Enable != null && EnemySpeedUpConfig.Enable.Value)
            {
                LateSpawnSupport.Apply();
            }

            float interval = 1f;
            if (EnemySpeedUpConfig.LateSpawnSupportIntervalSeconds != null)
            {
                interval = Mathf.Clamp(EnemySpeedUpConfig.LateSpawnSupportIntervalSeconds.Value, 0.25f, 5f);
            }
            yield return new WaitForSeconds(interval);
        }
    }

    private float _reloadAt;
    private bool _reloadQueued;

    private void Update()
    {
        if (!_reloadQueued)
        {
            return;
        }
        // Each change resets _reloadAt, so a burst of edits triggers one reload. Changes at 10.0 s
        // and 10.1 s reload on the first frame at or after 10.35 s.
        if (Time.unscaledTime - _reloadAt < 0.25f)
        {
            return;
        }

        _reloadQueued = false;
        RuntimeCache.Rebuild();
        ApplyUtil.ReapplyAll();

        if (EnemySpeedUpConfig.LogLevel.Value >= EnemySpeedUpLogLevel.Info)
        {
            RateLog.Info("ConfigReload", "Config reloaded. 設定再読み込み完了");
        }
    }

    private void OnSettingChanged(object sender, BepInEx.Configuration.SettingChangedEventArgs e)
    {
        _reloadAt = Time.unscaledTime;
        _reloadQueued = true;
    }
}
