/*
 * Keeps the local player's eye color and pupil size overridden in the game, driven by config
 * defaults and by Ctrl/Shift digit hotkeys, and shows a sliding HUD panel whenever the choice
 * changes. Update reads the keys and writes the runtime selection fields (default flags, single
 * preset, blink list, pupil multiplier), then raises a pending-reapply flag. The ApplyLoop
 * coroutine picks up the local avatar and renews timed override calls through ApplyEye and
 * ApplyPupil on every tick, so the overrides never run out while the plugin is enabled. Hotkey
 * choices are written back to config under a guard flag, which keeps the config-change handlers
 * from resetting them. Harmony prefixes block expression keys while a modifier is held, postfixes
 * on cosmetics setup methods open a short reapply window, and OnGUI draws the HUD from the same
 * state.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ZALDEDEX.EyesColorCustom
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class EyesColorCustomPlugin : BaseUnityPlugin
    {
        public const string PluginGuid = "ZALDEDEX.EyesColorCustom";
        public const string PluginName = "EyesColorCustom";
        public const string PluginVersion = "1.3.0";

        /// <summary>
        /// Set in Awake so the static Harmony patch methods can reach the live plugin's config and
        /// state; it stays null until then, and both patch classes then do nothing.
        /// </summary>
        private static EyesColorCustomPlugin Instance;

        private ConfigEntry<bool> _enabled;
        private ConfigEntry<EyeColorPreset> _defaultEyeColor;
        private ConfigEntry<float> _defaultPupilMultiplier;
        private ConfigEntry<float> _applyIntervalSeconds;
        private ConfigEntry<float> _blinkIntervalSeconds;

        private ConfigEntry<float> _hudHoldSeconds;
        private ConfigEntry<float> _hudFadeInSeconds;
        private ConfigEntry<float> _hudFadeOutSeconds;

        /// <summary>
        /// Local avatar and its health component from the last EnsureLocalCache. Setting them to
        /// null, as MarkReapply and the apply error handlers do, makes the next tick treat the
        /// avatar as new and apply everything again.
        /// </summary>
        private PlayerAvatar _cachedAvatar = null;
        private PlayerHealth _cachedHealth = null;

        /// <summary>
        /// Records whether an eye override was sent and which preset it used, so that switching to
        /// Off can reissue that same state once with a short duration. It is reset to false
        /// whenever the cached avatar changes.
        /// </summary>
        private bool _lastAppliedEyeOverride = false;
        private EyeColorPreset _lastAppliedEyePreset = EyeColorPreset.Random;

        private bool _lastAppliedPupilOverride = false;
        private float _lastCosmeticReapplyRequestTime = 0f;

        /// <summary>
        /// When true the eye follows the configured default, which is read live, so a new per-level
        /// Random roll takes effect without touching _eyeSingle. When false, _eyeSingle or the
        /// blink list decides the eye.
        /// </summary>
        private bool _eyeUseDefault = true;
        private EyeColorPreset _eyeSingle = EyeColorPreset.Off;
        /// <summary>
        /// Two or more entries make the eye cycle through them at the blink interval. Every writer
        /// clears it before filling it, and it stays empty in single and default mode.
        /// </summary>
        private readonly List<EyeColorPreset> _eyeBlinkList = new List<EyeColorPreset>();
        /// <summary>
        /// The Random default resolves to this value. It is rolled again at startup and on each
        /// scene event, so a single level change may roll twice and the later roll wins.
        /// </summary>
        private EyeColorPreset _randomEyeForLevel = EyeColorPreset.Red;

        private bool _pupilUseDefault = true;
        private float _pupilMultiplier = 1f;

        /// <summary>
        /// HUD state machine: time the current state began (unscaled, so pausing does not freeze
        /// it), the state itself, and the position and alpha computed each OnGUI pass by
        /// UpdateHudAnim.
        /// </summary>
        private float _hudStateStartUnscaled;
        private HudAnimState _hudState = HudAnimState.Hidden;
        private float _hudX;
        private float _hudY;
        private float _hudAlpha;

        private Texture2D _whiteTex;
        private bool _guiInited;
        private GUIStyle _hudTitleStyle;
        private GUIStyle _hudTextStyle;
        private GUIStyle _hudSmallStyle;
        private GUIStyle _hudMonoStyle;

        /// <summary>
        /// Digits that were held with Ctrl on the previous frame. HandleEyeInput uses them to treat
        /// a digit pressed while another is still held as a multi-color combo.
        /// </summary>
        private readonly HashSet<int> _ctrlHeldDigitsPrev = new HashSet<int>();

        private Harmony _harmony;
        /// <summary>
        /// Picked up by EnsureLocalCache, which applies both overrides and bumps the HUD.
        /// _savingFromHotkey is true only for the duration of a hotkey's own config write.
        /// </summary>
        private bool _pendingReapply = false;
        private bool _savingFromHotkey = false;

        /// <summary>
        /// Progress through the Shift+Z,A,B,U key sequence (0 to 3), the time by which it must
        /// finish, and whether the resulting ten-second effect is running and when it ends.
        /// </summary>
        private int _hiddenIndex = 0;
        private float _hiddenDeadline = 0f;
        private bool _hiddenActive = false;
        private float _hiddenEndTime = 0f;
        /// <summary>
        /// Colors the hidden effect shimmers through, and also the list the HUD shows while that
        /// effect runs.
        /// </summary>
        private readonly EyeColorPreset[] _hiddenEyes = new[]
        {
            EyeColorPreset.Red,
            EyeColorPreset.Green,
            EyeColorPreset.Love,
            EyeColorPreset.CeilingEye,
            EyeColorPreset.Inverted
        };
        /// <summary>
        /// Candidates for the Random default. Off and Random are left out, so a roll always yields
        /// a visible color.
        /// </summary>
        private readonly EyeColorPreset[] _randomPool = new[]
        {
            EyeColorPreset.Red,
            EyeColorPreset.Green,
            EyeColorPreset.Love,
            EyeColorPreset.CeilingEye,
            EyeColorPreset.Inverted
        };

        /// <summary>
        /// Order matters here: config entries must be bound before RollRandomEyeForLevel and
        /// ApplyConfigToRuntime read them, and the Harmony patches and apply coroutine start only
        /// after runtime state exists. Any exception is logged instead of being thrown.
        /// </summary>
        private void Awake()
        {
            Instance = this;

            try
            {
                // Detaching from the parent and marking the object DontDestroyOnLoad keeps this
                // component, its coroutine and its HUD alive across scene loads.
                gameObject.transform.parent = null;
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(gameObject);

                BindConfig();
                RollRandomEyeForLevel("awake");
                ApplyConfigToRuntime(bumpHud: false);

                _harmony = new Harmony(PluginGuid);
                // Patches every [HarmonyPatch] class in this assembly, which covers the two nested
                // patch classes at the end of this file.
                _harmony.PatchAll(typeof(EyesColorCustomPlugin).Assembly);

                StartCoroutine(ApplyLoop());

                // A change to either entry runs these handlers, and ApplyConfigToRuntime then puts
                // both eye and pupil back on their defaults. The hotkeys' own writes through
                // SaveEyeColorToConfig and SavePupilToConfig skip them, so a blink list just set
                // is kept.
                _defaultEyeColor.SettingChanged += (a, b) => { if (!_savingFromHotkey) ApplyConfigToRuntime(bumpHud: false); };
                _defaultPupilMultiplier.SettingChanged += (a, b) => { if (!_savingFromHotkey) ApplyConfigToRuntime(bumpHud: false); };

                // Both scene events roll a new Random color and force a full reapply, because the
                // local avatar is usually replaced when the level changes.
                SceneManager.sceneLoaded += OnSceneLoaded;
                SceneManager.activeSceneChanged += OnActiveSceneChanged;

                Logger.LogInfo(PluginName + " loaded for REPO 0.4.0. Version=" + PluginVersion);
            }
            catch (Exception e)
            {
                Logger.LogError("Failure: Awake\n" + e.ToString());
            }
        }

        /// <summary>
        /// Undoes Awake: detaches the scene handlers, removes this plugin's Harmony patches and
        /// destroys the one-pixel texture the HUD draws with. Each step is wrapped so that one
        /// failure does not stop the others.
        /// </summary>
        private void OnDestroy()
        {
            try { SceneManager.sceneLoaded -= OnSceneLoaded; } catch { }
            try { SceneManager.activeSceneChanged -= OnActiveSceneChanged; } catch { }
            try { if (_harmony != null) _harmony.UnpatchSelf(); } catch { }

            if (_whiteTex != null)
            {
                Destroy(_whiteTex);
                _whiteTex = null;
            }
        }

        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            RollRandomEyeForLevel("sceneLoaded:" + scene.name);
            MarkReapply();
        }

        private void OnActiveSceneChanged(Scene from, Scene to)
        {
            RollRandomEyeForLevel("activeSceneChanged:" + to.name);
            MarkReapply();
        }

        /// <summary>
        /// Config sections are numbered so they sort in order in the file. The ranges declared here
        /// are enforced again by clamps at every point of use.
        /// </summary>
        private void BindConfig()
        {
            _enabled = Config.Bind(
                "0_General",
                "Enabled",
                true,
                "Enable plugin. プラグイン有効化");

            _defaultEyeColor = Config.Bind(
                "1_Defaults",
                "DefaultEyeColor",
                EyeColorPreset.Random,
                "Default eye color preset. Random selects Red, Green, Love, CeilingEye, or Inverted on each level change. デフォルト目色プリセット Randomはレベル変更ごとにOff以外から選択");

            _defaultPupilMultiplier = Config.Bind(
                "1_Defaults",
                "DefaultPupilMultiplier",
                1f,
                new ConfigDescription(
                    "Default pupil size multiplier. デフォルト瞳孔倍率",
                    new AcceptableValueRange<float>(0.25f, 3.0f)
                )
            );

            _applyIntervalSeconds = Config.Bind(
                "2_Runtime",
                "ApplyIntervalSeconds",
                0.2f,
                new ConfigDescription(
                    "Apply loop interval seconds. 適用ループ間隔秒数",
                    new AcceptableValueRange<float>(0.05f, 2.0f)
                )
            );

            _blinkIntervalSeconds = Config.Bind(
                "2_Runtime",
                "BlinkIntervalSeconds",
                0.2f,
                new ConfigDescription(
                    "Blink interval seconds for multi-color selection. 複数色選択の点滅間隔秒数",
                    new AcceptableValueRange<float>(0.05f, 5.0f)
                )
            );

            _hudHoldSeconds = Config.Bind(
                "3_HUD",
                "HudHoldSeconds",
                5.0f,
                new ConfigDescription(
                    "HUD hold seconds before fade out. フェードアウトまでのHUD保持秒数",
                    new AcceptableValueRange<float>(0.0f, 10.0f)
                )
            );

            _hudFadeInSeconds = Config.Bind(
                "3_HUD",
                "HudFadeInSeconds",
                0.18f,
                new ConfigDescription(
                    "HUD fade in seconds. HUDフェードイン秒数",
                    new AcceptableValueRange<float>(0.0f, 2.0f)
                )
            );

            _hudFadeOutSeconds = Config.Bind(
                "3_HUD",
                "HudFadeOutSeconds",
                0.22f,
                new ConfigDescription(
                    "HUD fade out seconds. HUDフェードアウト秒数",
                    new AcceptableValueRange<float>(0.0f, 2.0f)
                )
            );
        }

        /// <summary>
        /// Drops any hotkey choice and returns eye and pupil to their configured defaults.
        /// MarkReapply inside it clears the avatar cache, so the next apply tick re-sends both
        /// overrides from scratch.
        /// </summary>
        private void ApplyConfigToRuntime(bool bumpHud)
        {
            _eyeUseDefault = true;
            _eyeBlinkList.Clear();
            _eyeSingle = GetConfiguredDefaultEyeColor();

            _pupilUseDefault = true;
            _pupilMultiplier = ClampPupil(_defaultPupilMultiplier.Value);

            MarkReapply();

            if (bumpHud)
            {
                BumpHud();
            }
        }

        /// <summary>
        /// UnityEngine.Random.Range with int arguments excludes the upper bound, giving an index
        /// from 0 to 4 into the five-entry pool. The range check and the catch fall back to the
        /// first entry and to Red respectively.
        /// </summary>
        private void RollRandomEyeForLevel(string reason)
        {
            try
            {
                int index = UnityEngine.Random.Range(0, _randomPool.Length);
                if (index < 0 || index >= _randomPool.Length)
                {
                    index = 0;
                }

                _randomEyeForLevel = _randomPool[index];
            }
            catch
            {
                _randomEyeForLevel = EyeColorPreset.Red;
            }
        }

        /// <summary>
        /// Resolves the Random setting to this level's rolled color and returns every other setting
        /// unchanged, so callers never receive Random from here.
        /// </summary>
        private EyeColorPreset GetConfiguredDefaultEyeColor()
        {
            if (_defaultEyeColor.Value == EyeColorPreset.Random)
            {
                return _randomEyeForLevel;
            }

            return _defaultEyeColor.Value;
        }

        /// <summary>
        /// Routes keys each frame: with Ctrl alone the digits pick eye colors, with Shift alone
        /// they pick pupil size, and with both held neither handler runs. While the plugin is
        /// disabled or a text field has focus, the held-digit snapshot and hidden-sequence progress
        /// are cleared so that no partial combo survives into later input.
        /// </summary>
        private void Update()
        {
            if (!_enabled.Value)
            {
                _ctrlHeldDigitsPrev.Clear();
                ResetHiddenCommand();
                return;
            }

            if (!SemiFunc.NoTextInputsActive())
            {
                _ctrlHeldDigitsPrev.Clear();
                ResetHiddenCommand();
                return;
            }

            bool ctrl = IsCtrlPressed();
            bool shift = IsShiftPressed();

            // Runs before the modifier branches so the Shift+letter sequence is tracked even on
            // frames where Shift+digit also reaches HandlePupilInput.
            UpdateHiddenCommand(shift);

            if (ctrl && shift)
            {
                _ctrlHeldDigitsPrev.Clear();
                return;
            }

            if (ctrl)
            {
                HandleEyeInput();
                return;
            }

            // Clears the snapshot whenever Ctrl is not held, so a combo only counts digits that
            // were held together with Ctrl.
            _ctrlHeldDigitsPrev.Clear();

            if (shift)
            {
                HandlePupilInput();
            }
        }

        /// <summary>
        /// For one second after a cosmetics postfix called MarkCosmeticReapply, the pending flag is
        /// raised again every frame. Each apply tick in that window therefore re-sends both
        /// overrides on top of whatever the cosmetics setup changed.
        /// </summary>
        private void LateUpdate()
        {
            if (!_enabled.Value)
            {
                return;
            }

            if ((Time.unscaledTime - _lastCosmeticReapplyRequestTime) < 1.0f)
            {
                _pendingReapply = true;
            }
        }

        /// <summary>
        /// Ctrl+0 returns the eye to default. Ctrl+4 to 9 map to Off, Red, Green, Love, CeilingEye
        /// and Inverted. A digit pressed while another is still held, or two pressed in the same
        /// frame, produces a blink list. Example: hold 5 and then press 8 gives previous {5} and
        /// pressed {8}, which yields [Red, CeilingEye]. PageUp and PageDown cycle the color and
        /// Backspace also restores default. Every branch ends by recording the currently held
        /// digits for the next frame.
        /// </summary>
        private void HandleEyeInput()
        {
            HashSet<int> heldNow = GetDigitsHeldNow();
            List<int> downNow = GetDigitsDownThisFrame();

            if (downNow.Contains(0))
            {
                SetEyeDefault();

                _ctrlHeldDigitsPrev.Clear();
                foreach (int d in heldNow)
                {
                    _ctrlHeldDigitsPrev.Add(d);
                }
                return;
            }

            if (downNow.Count > 0)
            {
                // 0 was handled above, so any pressed digit here is 4 to 9. Combo mode applies
                // when a digit was still held from the previous frame or when two or more went
                // down together.
                bool isCombo = (_ctrlHeldDigitsPrev.Count > 0) && downNow.Any(d => d != 0);
                if (downNow.Count >= 2)
                {
                    isCombo = true;
                }

                HashSet<int> comboDigits = new HashSet<int>();
                foreach (int d in _ctrlHeldDigitsPrev)
                {
                    if (d != 0) comboDigits.Add(d);
                }

                foreach (int d in downNow)
                {
                    if (d != 0) comboDigits.Add(d);
                }

                // Sorted by digit and deduplicated, so the blink order follows the key order 4 to
                // 9 whatever order the keys were pressed in.
                List<EyeColorPreset> mapped = MapEyePresetsFromDigits(comboDigits.ToList());

                if (mapped.Count > 0)
                {
                    _eyeUseDefault = false;

                    // The config stores only a single preset, so a blink list saves its first
                    // color, the one with the lowest digit. That color becomes the default the
                    // next time config is applied.
                    if (isCombo && mapped.Count >= 2)
                    {
                        _eyeBlinkList.Clear();
                        _eyeBlinkList.AddRange(mapped);
                        _eyeSingle = EyeColorPreset.Off;

                        SaveEyeColorToConfig(mapped[0]);
                    }
                    else
                    {
                        _eyeBlinkList.Clear();
                        _eyeSingle = mapped[0];

                        SaveEyeColorToConfig(mapped[0]);
                    }

                    MarkReapply();
                    BumpHud();

                    _ctrlHeldDigitsPrev.Clear();
                    foreach (int d in heldNow)
                    {
                        _ctrlHeldDigitsPrev.Add(d);
                    }
                    return;
                }
            }

            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                CycleEyeColor(+1);

                _ctrlHeldDigitsPrev.Clear();
                foreach (int d in heldNow)
                {
                    _ctrlHeldDigitsPrev.Add(d);
                }
                return;
            }

            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                CycleEyeColor(-1);

                _ctrlHeldDigitsPrev.Clear();
                foreach (int d in heldNow)
                {
                    _ctrlHeldDigitsPrev.Add(d);
                }
                return;
            }

            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                SetEyeDefault();

                _ctrlHeldDigitsPrev.Clear();
                foreach (int d in heldNow)
                {
                    _ctrlHeldDigitsPrev.Add(d);
                }
                return;
            }

            _ctrlHeldDigitsPrev.Clear();
            foreach (int d in heldNow)
            {
                _ctrlHeldDigitsPrev.Add(d);
            }
        }

        /// <summary>
        /// Shift+0 or Backspace restore the default and write 1.0 to config. Because default mode
        /// reads the config value live, the effective size becomes 1.0. Shift+4 to 9 set a size
        /// with Lerp, and when several go down together the highest digit wins. PageUp and PageDown
        /// step through the same six sizes.
        /// </summary>
        private void HandlePupilInput()
        {
            List<int> downNow = GetDigitsDownThisFrame();
            if (downNow.Count > 0)
            {
                if (downNow.Contains(0))
                {
                    SetPupilDefault();
                    SavePupilToConfig(1.0f);
                    return;
                }

                // DefaultIfEmpty(-1) keeps Max from throwing when only digits outside 4 to 9 are
                // down; -1 then fails the check below.
                int digit = downNow.Where(d => d >= 4 && d <= 9).DefaultIfEmpty(-1).Max();
                if (digit >= 4)
                {
                    SetPupilFromDigit(digit);
                    SavePupilToConfig(_pupilMultiplier);
                    MarkReapply();
                    BumpHud();
                    return;
                }
            }

            if (Input.GetKeyDown(KeyCode.PageUp))
            {
                CyclePupil(+1);
                return;
            }

            if (Input.GetKeyDown(KeyCode.PageDown))
            {
                CyclePupil(-1);
                return;
            }

            if (Input.GetKeyDown(KeyCode.Backspace))
            {
                SetPupilDefault();
                SavePupilToConfig(1.0f);
                return;
            }
        }

        /// <summary>
        /// Runs for the plugin's lifetime. While enabled it refreshes the avatar cache and renews
        /// both overrides on every pass; the wait time is recomputed each time so config edits take
        /// effect without a restart.
        /// </summary>
        private IEnumerator ApplyLoop()
        {
            while (true)
            {
                if (_enabled.Value)
                {
                    // EnsureLocalCache may already apply both overrides when a reapply is pending.
                    // The calls below then renew them again on the same tick.
                    EnsureLocalCache();

                    if (_cachedAvatar != null && _cachedHealth != null)
                    {
                        ApplyEye();
                        ApplyPupil();
                    }
                }

                float interval = Mathf.Clamp(_applyIntervalSeconds.Value, 0.05f, 2.0f);

                bool useBlink = _enabled.Value && _eyeBlinkList.Count >= 2;
                if (useBlink)
                {
                    float blinkInterval = Mathf.Clamp(_blinkIntervalSeconds.Value, 0.05f, 5.0f);
                    // While blinking, the loop waits at most half the blink interval, so each
                    // color step is sampled at least twice. Example: apply 0.2 and blink 0.2 give
                    // min(0.2, 0.1) = 0.1 seconds.
                    interval = Mathf.Clamp(Mathf.Min(interval, blinkInterval * 0.5f), 0.05f, 2.0f);
                }

                yield return new WaitForSeconds(interval);
            }
        }

        /// <summary>
        /// Looks up the local avatar and its health component. The explicit "!avatar" test catches
        /// Unity objects that were destroyed but are still referenced. When either is missing the
        /// cache is emptied and nothing is applied. A different avatar or health, which includes
        /// the first lookup after MarkReapply nulled the cache, clears the last-applied flags and
        /// forces a full apply followed by a HUD bump.
        /// </summary>
        private void EnsureLocalCache()
        {
            PlayerAvatar avatar = PlayerAvatar.instance;

            if (avatar == null || !avatar)
            {
                _cachedAvatar = null;
                _cachedHealth = null;
                return;
            }

            PlayerHealth health = avatar.playerHealth;
            if (health == null || !health)
            {
                _cachedAvatar = null;
                _cachedHealth = null;
                return;
            }

            bool changed = (_cachedAvatar != avatar) || (_cachedHealth != health);
            if (changed)
            {
                _cachedAvatar = avatar;
                _cachedHealth = health;
                _lastAppliedEyeOverride = false;
                _lastAppliedPupilOverride = false;
                _pendingReapply = true;
            }

            if (_pendingReapply)
            {
                ApplyEye();
                ApplyPupil();
                _pendingReapply = false;
                BumpHud();
            }
        }

        /// <summary>
        /// Sends the wanted eye state with a duration several ticks long so it cannot lapse between
        /// renewals. Example: apply 0.2 gives max(0.25, 0.8) = 0.8 seconds; while blinking or
        /// shimmering this is raised to at least 2.5 blink intervals. When the wanted preset is
        /// Off, the last sent state is issued once more with a 0.06-second duration instead. An
        /// exception drops the cached health so the next tick looks it up again.
        /// </summary>
        private void ApplyEye()
        {
            // Taken before the null check: the getter may end the hidden effect and drop the cache.
            EyeColorPreset desired = GetDesiredEyePreset(Mathf.Clamp(_blinkIntervalSeconds.Value, 0.05f, 5.0f));
            if (_cachedHealth == null || !_cachedHealth)
            {
                return;
            }

            // Off and Random have no eye state of their own in the game. Random cannot reach here
            // because GetDesiredEyePreset resolves it, but the check keeps MapPresetToState from
            // receiving it.
            bool apply = desired != EyeColorPreset.Off && desired != EyeColorPreset.Random;

            float applyInterval = Mathf.Clamp(_applyIntervalSeconds.Value, 0.05f, 2.0f);
            float duration = Mathf.Max(0.25f, applyInterval * 4.0f);
            if (_eyeBlinkList.Count >= 2 || _hiddenActive)
            {
                duration = Mathf.Max(duration, Mathf.Clamp(_blinkIntervalSeconds.Value, 0.05f, 5.0f) * 2.5f);
            }

            try
            {
                if (apply)
                {
                    PlayerHealth.EyeOverrideState state = MapPresetToState(desired);
                    _cachedHealth.EyeMaterialOverride(state, duration, 9999);
                    _lastAppliedEyeOverride = true;
                    _lastAppliedEyePreset = desired;
                }
                else
                {
                    if (_lastAppliedEyeOverride)
                    {
                        _cachedHealth.EyeMaterialOverride(MapPresetToState(_lastAppliedEyePreset), 0.06f, 9999);
                        _lastAppliedEyeOverride = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Failure: ApplyEye\n" + e.ToString());
                _cachedHealth = null;
            }
        }

        /// <summary>
        /// Uses the same renewal scheme as ApplyEye. Any size other than 1.0 (within 0.0001) is
        /// sent with the longer duration; a return to 1.0 is sent once with a 0.06-second duration.
        /// The hidden effect forces the maximum size of 3.0.
        /// </summary>
        private void ApplyPupil()
        {
            if (_cachedAvatar == null || !_cachedAvatar)
            {
                return;
            }

            float desired = _hiddenActive
                ? 3.0f
                : (_pupilUseDefault ? ClampPupil(_defaultPupilMultiplier.Value) : ClampPupil(_pupilMultiplier));
            // Compared with a tolerance, because a float that was clamped or saved to config may
            // not come back as exactly 1.0.
            bool apply = Math.Abs(desired - 1.0f) > 0.0001f;

            float applyInterval = Mathf.Clamp(_applyIntervalSeconds.Value, 0.05f, 2.0f);
            float duration = Mathf.Max(0.25f, applyInterval * 4.0f);

            try
            {
                if (apply)
                {
                    _cachedAvatar.OverridePupilSize(desired, 9999, 5f, 0.5f, 5f, 0.5f, duration);
                    _lastAppliedPupilOverride = true;
                }
                else
                {
                    if (_lastAppliedPupilOverride)
                    {
                        _cachedAvatar.OverridePupilSize(1.0f, 9999, 5f, 0.5f, 5f, 0.5f, 0.06f);
                        _lastAppliedPupilOverride = false;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.LogError("Failure: ApplyPupil\n" + e.ToString());
                _cachedAvatar = null;
            }
        }

        /// <summary>
        /// Decides the eye preset for this moment, in priority order: hidden shimmer, blink list, a
        /// single list entry, the configured default, then the hotkey single color. It has a side
        /// effect: once the hidden effect's time is over it switches the effect off and requests a
        /// reapply.
        /// </summary>
        private EyeColorPreset GetDesiredEyePreset(float blinkInterval)
        {
            if (_hiddenActive)
            {
                if (Time.unscaledTime >= _hiddenEndTime)
                {
                    _hiddenActive = false;
                    MarkReapply();
                }
                else
                {
                    float shimmerInterval = 0.035f;
                    // Steps through the five colors every 0.035 seconds. Example: at 1.0 seconds,
                    // floor(1.0/0.035) = 28, and 28 % 5 = 3 gives CeilingEye.
                    int index = (int)(Time.unscaledTime / shimmerInterval) % _hiddenEyes.Length;
                    if (index < 0) index = 0;
                    return _hiddenEyes[index];
                }
            }

            if (_eyeBlinkList.Count >= 2)
            {
                float intervalClamped = Mathf.Clamp(blinkInterval, 0.05f, 5.0f);

                // Time-driven rather than counter-driven, so the color shown depends only on the
                // clock. Example: interval 0.2, three colors, at 1.0 seconds gives 5 % 3 = 2, the
                // third color.
                int index = (int)(Time.unscaledTime / intervalClamped) % _eyeBlinkList.Count;
                if (index < 0) index = 0;

                return _eyeBlinkList[index];
            }

            if (_eyeBlinkList.Count == 1)
            {
                return _eyeBlinkList[0];
            }

            if (_eyeUseDefault)
            {
                return GetConfiguredDefaultEyeColor();
            }

            return _eyeSingle;
        }

        /// <summary>
        /// Gives up a hotkey eye choice without writing config. A Random default keeps following
        /// this level's roll.
        /// </summary>
        private void SetEyeDefault()
        {
            _eyeUseDefault = true;
            _eyeBlinkList.Clear();
            _eyeSingle = GetConfiguredDefaultEyeColor();

            MarkReapply();
            BumpHud();
        }

        /// <summary>
        /// Steps through Off and the five colors from whatever is shown now. Example: Inverted
        /// (index 5) +1 wraps to Off, and Off -1 becomes -1, corrected to 5, Inverted. A value
        /// outside this list maps to index 0 before stepping. The shown preset comes from
        /// GetDesiredEyePreset, so starting mid-blink cycles from whichever color happens to be
        /// visible.
        /// </summary>
        private void CycleEyeColor(int dir)
        {
            EyeColorPreset[] order = new[]
            {
                EyeColorPreset.Off,
                EyeColorPreset.Red,
                EyeColorPreset.Green,
                EyeColorPreset.Love,
                EyeColorPreset.CeilingEye,
                EyeColorPreset.Inverted
            };

            EyeColorPreset current = GetDesiredEyePreset(_blinkIntervalSeconds.Value);
            int idx = Array.IndexOf(order, current);
            if (idx < 0) idx = 0;

            idx = (idx + dir) % order.Length;
            // C# % keeps the sign of the left operand, so a negative step from index 0 would leave
            // -1 without this correction.
            if (idx < 0) idx += order.Length;

            _eyeUseDefault = false;
            _eyeBlinkList.Clear();
            _eyeSingle = order[idx];

            SaveEyeColorToConfig(_eyeSingle);

            MarkReapply();
            BumpHud();
        }

        /// <summary>
        /// Only the runtime state changes here; callers that also want config reset write 1.0
        /// themselves.
        /// </summary>
        private void SetPupilDefault()
        {
            _pupilUseDefault = true;
            _pupilMultiplier = ClampPupil(_defaultPupilMultiplier.Value);

            MarkReapply();
            BumpHud();
        }

        /// <summary>
        /// Maps digits 4 to 9 linearly onto 0.25 to 3.0. Example: 6 gives InverseLerp 0.4 and 0.25
        /// + 2.75 × 0.4 = 1.35; 4 gives 0.25 and 9 gives 3.0.
        /// </summary>
        private void SetPupilFromDigit(int digit)
        {
            float mult = Mathf.Lerp(0.25f, 3.0f, Mathf.InverseLerp(4f, 9f, digit));

            _pupilUseDefault = false;
            _pupilMultiplier = ClampPupil(mult);
        }

        /// <summary>
        /// Rounds the current size to its nearest digit, steps it and wraps within 4 to 9. Example:
        /// 1.0 gives 4 + 5 × (0.75 / 2.75) ≈ 5.36, rounded to 5; PageUp then gives 6, which is
        /// 1.35. The result is saved to config.
        /// </summary>
        private void CyclePupil(int dir)
        {
            int currentDigit = DigitFromPupil(_pupilUseDefault ? ClampPupil(_defaultPupilMultiplier.Value) : ClampPupil(_pupilMultiplier));
            int next = currentDigit + dir;

            if (next < 4) next = 9;
            if (next > 9) next = 4;

            SetPupilFromDigit(next);

            SavePupilToConfig(_pupilMultiplier);

            MarkReapply();
            BumpHud();
        }

        /// <summary>
        /// Random is never written here, so a configured Random default is only replaced by a
        /// concrete color. The guard flag is raised around the write so the SettingChanged handlers
        /// do not reset the runtime selection, and it is cleared even when saving throws.
        /// </summary>
        private void SaveEyeColorToConfig(EyeColorPreset preset)
        {
            if (preset == EyeColorPreset.Random)
            {
                return;
            }

            _savingFromHotkey = true;
            try
            {
                _defaultEyeColor.Value = preset;
                Config.Save();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Failure: SaveEyeColorToConfig\n" + e.ToString());
            }
            _savingFromHotkey = false;
        }

        private void SavePupilToConfig(float value)
        {
            _savingFromHotkey = true;
            try
            {
                _defaultPupilMultiplier.Value = ClampPupil(value);
                Config.Save();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Failure: SavePupilToConfig\n" + e.ToString());
            }
            _savingFromHotkey = false;
        }

        /// <summary>
        /// Besides raising the pending flag, this drops the avatar cache. The next EnsureLocalCache
        /// then counts as an avatar change, clears the last-applied flags and applies both
        /// overrides in full.
        /// </summary>
        private void MarkReapply()
        {
            _pendingReapply = true;
            _cachedAvatar = null;
            _cachedHealth = null;
        }

        /// <summary>
        /// Keeps the avatar cache and only forgets what was last applied, so the next tick re-sends
        /// both overrides. The timestamp opens the one-second window in LateUpdate.
        /// </summary>
        private void MarkCosmeticReapply()
        {
            _lastCosmeticReapplyRequestTime = Time.unscaledTime;
            _pendingReapply = true;
            _lastAppliedEyeOverride = false;
            _lastAppliedPupilOverride = false;
        }

        private void ResetHiddenCommand()
        {
            _hiddenIndex = 0;
            _hiddenDeadline = 0f;
        }

        /// <summary>
        /// Recognises Shift+Z, A, B, U typed within two seconds of the Z press. Pressing Z again
        /// restarts the sequence, and letting go of Shift, running past the deadline, or any other
        /// listed key resets it. Completing it starts the ten-second shimmer effect.
        /// </summary>
        private void UpdateHiddenCommand(bool shift)
        {
            if (!shift)
            {
                ResetHiddenCommand();
                return;
            }

            if (_hiddenIndex > 0 && Time.unscaledTime > _hiddenDeadline)
            {
                ResetHiddenCommand();
                return;
            }

            if (Input.GetKeyDown(KeyCode.Z))
            {
                _hiddenIndex = 1;
                _hiddenDeadline = Time.unscaledTime + 2.0f;
                return;
            }

            if (_hiddenIndex == 1 && Input.GetKeyDown(KeyCode.A))
            {
                _hiddenIndex = 2;
                return;
            }

            if (_hiddenIndex == 2 && Input.GetKeyDown(KeyCode.B))
            {
                _hiddenIndex = 3;
                return;
            }

            if (_hiddenIndex == 3 && Input.GetKeyDown(KeyCode.U))
            {
                ResetHiddenCommand();
                ActivateHiddenEffect();
                return;
            }

            if (_hiddenIndex > 0 && IsAnyNonModifierKeyDown())
            {
                ResetHiddenCommand();
            }
        }

        /// <summary>
        /// Starts a ten-second shimmer with maximum pupils, posts a fixed chat line, and requests a
        /// reapply and HUD bump so the effect shows at once.
        /// </summary>
        private void ActivateHiddenEffect()
        {
            _hiddenActive = true;
            _hiddenEndTime = Time.unscaledTime + 10.0f;

            SendHiddenChatMessage();
            MarkReapply();
            BumpHud();
        }

        private void SendHiddenChatMessage()
        {
            try
            {
                // Skipped when no chat manager exists yet, for example outside a level. An
                // exception is only logged as a warning.
                if (ChatManager.instance != null)
                {
                    ChatManager.instance.ForceSendMessage("I Love REPO JP");
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Failure: Hidden chat message\n" + e.ToString());
            }
        }

        /// <summary>
        /// Tells the hidden sequence whether a key that is not part of the current step went down.
        /// A frame in which a Shift key went down counts as no key, even if another key went down
        /// with it. Ctrl and keys outside the list below do not cancel the sequence.
        /// </summary>
        private static bool IsAnyNonModifierKeyDown()
        {
            if (!Input.anyKeyDown)
            {
                return false;
            }

            if (Input.GetKeyDown(KeyCode.LeftShift) || Input.GetKeyDown(KeyCode.RightShift))
            {
                return false;
            }

            KeyCode[] keys =
            {
                KeyCode.A, KeyCode.B, KeyCode.C, KeyCode.D, KeyCode.E, KeyCode.F, KeyCode.G, KeyCode.H,
                KeyCode.I, KeyCode.J, KeyCode.K, KeyCode.L, KeyCode.M, KeyCode.N, KeyCode.O, KeyCode.P,
                KeyCode.Q, KeyCode.R, KeyCode.S, KeyCode.T, KeyCode.U, KeyCode.V, KeyCode.W, KeyCode.X,
                KeyCode.Y, KeyCode.Z,
                KeyCode.Alpha0, KeyCode.Alpha1, KeyCode.Alpha2, KeyCode.Alpha3, KeyCode.Alpha4,
                KeyCode.Alpha5, KeyCode.Alpha6, KeyCode.Alpha7, KeyCode.Alpha8, KeyCode.Alpha9,
                KeyCode.Keypad0, KeyCode.Keypad1, KeyCode.Keypad2, KeyCode.Keypad3, KeyCode.Keypad4,
                KeyCode.Keypad5, KeyCode.Keypad6, KeyCode.Keypad7, KeyCode.Keypad8, KeyCode.Keypad9,
                KeyCode.Space, KeyCode.Return, KeyCode.Backspace, KeyCode.Tab, KeyCode.Escape,
                KeyCode.PageUp, KeyCode.PageDown,
                KeyCode.UpArrow, KeyCode.DownArrow, KeyCode.LeftArrow, KeyCode.RightArrow
            };

            foreach (KeyCode key in keys)
            {
                if (Input.GetKeyDown(key))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The texture is rebuilt whenever it is missing, while the styles are built only once.
        /// Styles are created inside OnGUI because Unity only allows GUI.skin to be read there.
        /// </summary>
        private void EnsureGui()
        {
            if (_whiteTex == null)
            {
                _whiteTex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
                _whiteTex.SetPixel(0, 0, Color.white);
                _whiteTex.Apply(false, true);
                _whiteTex.hideFlags = HideFlags.HideAndDontSave;
            }

            if (_guiInited)
            {
                return;
            }

            _hudTitleStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 16,
                fontStyle = FontStyle.Bold,
                alignment = TextAnchor.UpperLeft
            };

            _hudTextStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 13,
                alignment = TextAnchor.UpperLeft
            };

            _hudSmallStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.UpperLeft
            };

            _hudMonoStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = 12,
                alignment = TextAnchor.UpperLeft
            };

            _guiInited = true;
        }

        private void OnGUI()
        {
            if (!_enabled.Value)
            {
                return;
            }

            EnsureGui();
            DrawHudAnimated();
        }

        /// <summary>
        /// Draws a 620 by 132 panel: eye swatch and status text, a row of chips for the selected
        /// colors, the blink interval, the pupil value with a bar, and a hint line. Rectangles
        /// carry their own alpha multiplied by _hudAlpha because DrawRect replaces GUI.color,
        /// whereas the labels fade through the GUI.color set below.
        /// </summary>
        private void DrawHudAnimated()
        {
            float w = 620f;
            float h = 132f;
            float margin = 18f;

            // The animation is advanced inside OnGUI and therefore runs once per GUI event; it
            // depends only on the unscaled clock, so extra calls in the same frame give the same
            // values.
            UpdateHudAnim(w, h, margin);

            if (_hudState == HudAnimState.Hidden || _hudAlpha <= 0.001f)
            {
                return;
            }

            Rect r = new Rect(_hudX, _hudY, w, h);

            Color prevColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, _hudAlpha);

            DrawRect(new Rect(r.x + 4f, r.y + 6f, r.width, r.height), new Color(0f, 0f, 0f, 0.35f * _hudAlpha));
            DrawRect(r, new Color(0.05f, 0.05f, 0.06f, 0.78f * _hudAlpha));
            DrawBorder(r, 1.5f, new Color(1f, 1f, 1f, 0.2f * _hudAlpha));

            Rect inner = new Rect(r.x + 14f, r.y + 12f, r.width - 28f, r.height - 24f);

            EyeColorPreset activePreset = GetDesiredEyePreset(_blinkIntervalSeconds.Value);
            List<EyeColorPreset> showList = BuildEyeShowList();

            float pupilShow = _hiddenActive
                ? 3.0f
                : (_pupilUseDefault ? ClampPupil(_defaultPupilMultiplier.Value) : ClampPupil(_pupilMultiplier));

            GUI.Label(new Rect(inner.x, inner.y, inner.width, 20f), "Eye / Pupil", _hudTitleStyle);

            GUI.Label(new Rect(inner.x, inner.y + 26f, 70f, 20f), "Eye", _hudTextStyle);
            DrawColorSwatch(new Rect(inner.x + 44f, inner.y + 26f, 22f, 22f), GetPresetUiColor(activePreset), active: true, index: 0, showIndex: true);
            GUI.Label(new Rect(inner.x + 76f, inner.y + 26f, inner.width - 76f, 20f), BuildEyeStatusText(), _hudTextStyle);
            DrawEyeChipRow(inner.x, inner.y + 52f, showList, activePreset);
            GUI.Label(new Rect(inner.x + 430f, inner.y + 26f, 200f, 20f),
                "Blink " + Mathf.Clamp(_blinkIntervalSeconds.Value, 0.05f, 5.0f).ToString("0.00", CultureInfo.InvariantCulture) + "s",
                _hudSmallStyle);

            GUI.Label(new Rect(inner.x, inner.y + 90f, 70f, 20f), "Pupil", _hudTextStyle);
            GUI.Label(
                new Rect(inner.x + 76f, inner.y + 90f, 180f, 20f),
                ((_pupilUseDefault && !_hiddenActive) ? "Default " : string.Empty) + pupilShow.ToString("0.00", CultureInfo.InvariantCulture),
                _hudTextStyle);

            DrawPupilBar(new Rect(inner.x + 250f, inner.y + 94f, 350f, 14f), pupilShow);

            GUI.Label(new Rect(inner.x, inner.y + 112f, inner.width, 18f),
                "Ctrl+4-9 Eye  Ctrl+0 Default  Shift+4-9 Pupil  Shift+0 Default",
                _hudSmallStyle);

            GUI.color = prevColor;
        }

        /// <summary>
        /// Slides in from below the screen with ease-out, holds at bottom centre, then eases out
        /// toward the lower right while fading. Example at 1920 by 1080: on-screen position (650,
        /// 930), entry starts at y 1242, exit ends at (1282, 985). A fade time of zero makes that
        /// phase finish on its first frame.
        /// </summary>
        private void UpdateHudAnim(float w, float h, float margin)
        {
            float now = Time.unscaledTime;

            float fadeIn = Mathf.Clamp(_hudFadeInSeconds.Value, 0f, 2f);
            float fadeOut = Mathf.Clamp(_hudFadeOutSeconds.Value, 0f, 2f);
            float holdSec = Mathf.Clamp(_hudHoldSeconds.Value, 0f, 10f);

            float xOn = (Screen.width - w) * 0.5f;
            float yOn = Screen.height - margin - h;

            float yOffIn = Screen.height + h + 30f;
            float xOff = Screen.width - margin - w;
            float yOffOut = (Screen.height - margin - h) + 55f;

            if (_hudState == HudAnimState.Hidden)
            {
                _hudAlpha = 0f;
                return;
            }

            if (_hudState == HudAnimState.In)
            {
                float t = (fadeIn <= 0.0001f) ? 1f : Mathf.Clamp01((now - _hudStateStartUnscaled) / fadeIn);
                float k = EaseOutCubic(t);

                _hudAlpha = Mathf.Lerp(0f, 1f, k);
                _hudX = xOn;
                _hudY = Mathf.Lerp(yOffIn, yOn, k);

                if (t >= 1f)
                {
                    _hudState = HudAnimState.Hold;
                    _hudStateStartUnscaled = now;
                }

                return;
            }

            if (_hudState == HudAnimState.Hold)
            {
                _hudAlpha = 1f;
                _hudX = xOn;
                _hudY = yOn;

                if ((now - _hudStateStartUnscaled) >= holdSec)
                {
                    _hudState = HudAnimState.Out;
                    _hudStateStartUnscaled = now;
                }

                return;
            }

            if (_hudState == HudAnimState.Out)
            {
                float t = (fadeOut <= 0.0001f) ? 1f : Mathf.Clamp01((now - _hudStateStartUnscaled) / fadeOut);
                float k = EaseInCubic(t);

                _hudAlpha = Mathf.Lerp(1f, 0f, k);
                _hudX = Mathf.Lerp(xOn, xOff, k);
                _hudY = Mathf.Lerp(yOn, yOffOut, k);

                if (t >= 1f)
                {
                    _hudState = HudAnimState.Hidden;
                    _hudAlpha = 0f;
                }
            }
        }

        /// <summary>
        /// Bumping while the panel is entering or shown switches straight to Hold and restarts the
        /// hold timer, so an entry still under way jumps to full view. From Out or Hidden it starts
        /// a new entry.
        /// </summary>
        private void BumpHud()
        {
            float now = Time.unscaledTime;

            if (_hudState == HudAnimState.In || _hudState == HudAnimState.Hold)
            {
                _hudState = HudAnimState.Hold;
                _hudStateStartUnscaled = now;
                return;
            }

            _hudState = HudAnimState.In;
            _hudStateStartUnscaled = now;
        }

        /// <summary>
        /// Chips to draw: the shimmer colors, then the blink list, then the single effective color.
        /// An empty list means the eye is Off and the row shows "OFF".
        /// </summary>
        private List<EyeColorPreset> BuildEyeShowList()
        {
            if (_hiddenActive)
            {
                return new List<EyeColorPreset>(_hiddenEyes);
            }

            if (_eyeBlinkList.Count >= 1)
            {
                return new List<EyeColorPreset>(_eyeBlinkList);
            }

            if (_eyeUseDefault)
            {
                EyeColorPreset defaultPreset = GetConfiguredDefaultEyeColor();
                if (defaultPreset != EyeColorPreset.Off)
                {
                    return new List<EyeColorPreset> { defaultPreset };
                }

                return new List<EyeColorPreset>();
            }

            return (_eyeSingle != EyeColorPreset.Off) ? new List<EyeColorPreset> { _eyeSingle } : new List<EyeColorPreset>();
        }

        /// <summary>
        /// Chips are 44 by 28 with an 8-pixel gap, so the six colors fill 6 × 44 + 5 × 8 = 304
        /// pixels. Numbering and the caption appear only when two or more colors are listed; the
        /// chip matching the current blink color pulses.
        /// </summary>
        private void DrawEyeChipRow(float x, float y, List<EyeColorPreset> list, EyeColorPreset active)
        {
            if (list == null || list.Count == 0)
            {
                DrawRect(new Rect(x, y, 240f, 28f), new Color(1f, 1f, 1f, 0.06f * _hudAlpha));
                DrawBorder(new Rect(x, y, 240f, 28f), 1f, new Color(1f, 1f, 1f, 0.12f * _hudAlpha));
                GUI.Label(new Rect(x + 8f, y + 5f, 240f, 20f), "OFF", _hudMonoStyle);
                return;
            }

            float chipW = 44f;
            float chipH = 28f;
            float gap = 8f;

            if (list.Count >= 2)
            {
                GUI.Label(new Rect(x, y - 18f, 220f, 18f), "Selected Colors", _hudSmallStyle);
            }

            for (int i = 0; i < list.Count; i++)
            {
                EyeColorPreset p = list[i];
                Rect r = new Rect(x + (chipW + gap) * i, y, chipW, chipH);
                DrawColorSwatch(r, GetPresetUiColor(p), p == active, index: i + 1, showIndex: list.Count >= 2);
            }
        }

        /// <summary>
        /// Fill width is the size's position between 0.25 and 3.0. Example: 1.0 gives 0.27 of the
        /// 346-pixel inner width, about 94 pixels.
        /// </summary>
        private void DrawPupilBar(Rect r, float mult)
        {
            float t = Mathf.InverseLerp(0.25f, 3.0f, mult);
            t = Mathf.Clamp01(t);

            DrawRect(r, new Color(1f, 1f, 1f, 0.06f * _hudAlpha));
            DrawBorder(r, 1f, new Color(1f, 1f, 1f, 0.14f * _hudAlpha));

            DrawRect(new Rect(r.x + 2f, r.y + 2f, (r.width - 4f) * t, r.height - 4f), new Color(0.30f, 0.85f, 0.60f, 0.70f * _hudAlpha));

            GUI.Label(new Rect(r.x, r.y - 2f, 60f, 20f), "0.25", _hudSmallStyle);
            GUI.Label(new Rect(r.x + r.width - 60f, r.y - 2f, 60f, 20f), "3.00", _hudSmallStyle);
        }

        /// <summary>
        /// Draws a drop shadow, the fill and a border, which pulses at 10 radians per second when
        /// active, then an optional number and a one-letter tag at the right edge. The tag is
        /// recovered from the fill color, so a gray swatch for Off shows "-".
        /// </summary>
        private void DrawColorSwatch(Rect r, Color c, bool active, int index, bool showIndex)
        {
            DrawRect(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), new Color(0f, 0f, 0f, 0.30f * _hudAlpha));

            Color fill = c;
            fill.a *= _hudAlpha;

            DrawRect(r, fill);

            if (active)
            {
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 10f);
                DrawBorder(r, 2f, new Color(1f, 1f, 1f, (0.65f + 0.25f * pulse) * _hudAlpha));
            }
            else
            {
                DrawBorder(r, 1.5f, new Color(1f, 1f, 1f, 0.18f * _hudAlpha));
            }

            if (showIndex)
            {
                GUI.Label(new Rect(r.x + 6f, r.y + 5f, r.width - 12f, r.height - 10f), index.ToString(CultureInfo.InvariantCulture), _hudMonoStyle);
            }

            GUI.Label(new Rect(r.x + r.width - 16f, r.y + 5f, 16f, r.height - 10f), GetPresetShortNameFromColor(c), _hudMonoStyle);
        }

        /// <summary>
        /// Tints the one-pixel white texture with the given color. Texture2D.whiteTexture stands in
        /// until EnsureGui has created the texture.
        /// </summary>
        private void DrawRect(Rect r, Color c)
        {
            Color prev = GUI.color;
            GUI.color = c;
            GUI.DrawTexture(r, _whiteTex != null ? _whiteTex : Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// The four edges overlap at the corners, so with partial alpha the corners come out
        /// slightly darker.
        /// </summary>
        private void DrawBorder(Rect r, float thickness, Color c)
        {
            DrawRect(new Rect(r.x, r.y, r.width, thickness), c);
            DrawRect(new Rect(r.x, r.yMax - thickness, r.width, thickness), c);
            DrawRect(new Rect(r.x, r.y, thickness, r.height), c);
            DrawRect(new Rect(r.xMax - thickness, r.y, thickness, r.height), c);
        }

        /// <summary>
        /// In default mode the text reflects the config value directly and shows which color a
        /// Random default rolled. Otherwise a single blink entry or a single color is printed by
        /// its enum name.
        /// </summary>
        private string BuildEyeStatusText()
        {
            if (_hiddenActive)
            {
                return "Blink Red,Green,Love,CeilingEye,Inverted";
            }

            if (_eyeUseDefault)
            {
                if (_defaultEyeColor.Value == EyeColorPreset.Random)
                {
                    return "Default Random -> " + _randomEyeForLevel.ToString();
                }

                return "Default " + _defaultEyeColor.Value.ToString();
            }

            if (_eyeBlinkList.Count >= 2)
            {
                return "Blink " + string.Join(",", _eyeBlinkList.Select(x => x.ToString()).ToArray());
            }

            return _eyeSingle == EyeColorPreset.Off ? "OFF" : _eyeSingle.ToString();
        }

        /// <summary>
        /// Random is the first member and therefore the default value of the type. Random and Off
        /// are never sent to the game as eye states.
        /// </summary>
        private enum EyeColorPreset
        {
            Random,
            Off,
            Red,
            Green,
            Love,
            CeilingEye,
            Inverted
        }

        private enum HudAnimState
        {
            Hidden,
            In,
            Hold,
            Out
        }

        /// <summary>
        /// Used by the input prefixes below. It never blocks input while the plugin is missing or
        /// disabled.
        /// </summary>
        internal static bool ShouldSuppressExpressionInputs()
        {
            if (Instance == null || !Instance._enabled.Value)
            {
                return false;
            }

            // Ordinary text-entry fields still receive letters and digits.
            if (!SemiFunc.NoTextInputsActive())
            {
                return true;
            }

            // While Ctrl/Shift digit input is active, expression triggers must not fire.
            return IsCtrlPressed() || IsShiftPressed();
        }

        /// <summary>
        /// The six expression slots are the only keys the prefixes interfere with; every other key
        /// reaches the original methods unchanged.
        /// </summary>
        private static bool IsExpressionKey(InputKey key)
        {
            return key == InputKey.Expression1
                || key == InputKey.Expression2
                || key == InputKey.Expression3
                || key == InputKey.Expression4
                || key == InputKey.Expression5
                || key == InputKey.Expression6;
        }

        private static bool IsCtrlPressed()
        {
            return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }

        private static bool IsShiftPressed()
        {
            return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        /// <summary>
        /// Reads only 0 and 4 to 9, from both the top row and the keypad; 1 to 3 are ignored. A
        /// digit pressed on both rows in one frame is added once, and the list order is 4 to 9 then
        /// 0.
        /// </summary>
        private static List<int> GetDigitsDownThisFrame()
        {
            List<int> downs = new List<int>();

            if (Input.GetKeyDown(KeyCode.Alpha4) || Input.GetKeyDown(KeyCode.Keypad4)) downs.Add(4);
            if (Input.GetKeyDown(KeyCode.Alpha5) || Input.GetKeyDown(KeyCode.Keypad5)) downs.Add(5);
            if (Input.GetKeyDown(KeyCode.Alpha6) || Input.GetKeyDown(KeyCode.Keypad6)) downs.Add(6);
            if (Input.GetKeyDown(KeyCode.Alpha7) || Input.GetKeyDown(KeyCode.Keypad7)) downs.Add(7);
            if (Input.GetKeyDown(KeyCode.Alpha8) || Input.GetKeyDown(KeyCode.Keypad8)) downs.Add(8);
            if (Input.GetKeyDown(KeyCode.Alpha9) || Input.GetKeyDown(KeyCode.Keypad9)) downs.Add(9);
            if (Input.GetKeyDown(KeyCode.Alpha0) || Input.GetKeyDown(KeyCode.Keypad0)) downs.Add(0);

            return downs.Distinct().ToList();
        }

        /// <summary>
        /// The same digits as GetDigitsDownThisFrame, but for keys held now, which HandleEyeInput
        /// stores as next frame's snapshot.
        /// </summary>
        private static HashSet<int> GetDigitsHeldNow()
        {
            HashSet<int> held = new HashSet<int>();

            if (Input.GetKey(KeyCode.Alpha4) || Input.GetKey(KeyCode.Keypad4)) held.Add(4);
            if (Input.GetKey(KeyCode.Alpha5) || Input.GetKey(KeyCode.Keypad5)) held.Add(5);
            if (Input.GetKey(KeyCode.Alpha6) || Input.GetKey(KeyCode.Keypad6)) held.Add(6);
            if (Input.GetKey(KeyCode.Alpha7) || Input.GetKey(KeyCode.Keypad7)) held.Add(7);
            if (Input.GetKey(KeyCode.Alpha8) || Input.GetKey(KeyCode.Keypad8)) held.Add(8);
            if (Input.GetKey(KeyCode.Alpha9) || Input.GetKey(KeyCode.Keypad9)) held.Add(9);
            if (Input.GetKey(KeyCode.Alpha0) || Input.GetKey(KeyCode.Keypad0)) held.Add(0);

            return held;
        }

        /// <summary>
        /// Digits with no mapping are dropped. The rest are ordered by digit and duplicate presets
        /// removed. Example: [8, 5, 6] becomes [Red, Green, CeilingEye].
        /// </summary>
        private static List<EyeColorPreset> MapEyePresetsFromDigits(List<int> digits)
        {
            List<Tuple<int, EyeColorPreset>> mapped = new List<Tuple<int, EyeColorPreset>>();

            foreach (int d in digits)
            {
                EyeColorPreset p;
                if (TryMapEyeColorDigit(d, out p))
                {
                    mapped.Add(new Tuple<int, EyeColorPreset>(d, p));
                }
            }

            mapped = mapped.OrderBy(x => x.Item1).ToList();

            List<EyeColorPreset> uniq = new List<EyeColorPreset>();
            foreach (var m in mapped)
            {
                if (!uniq.Contains(m.Item2))
                {
                    uniq.Add(m.Item2);
                }
            }

            return uniq;
        }

        private static bool TryMapEyeColorDigit(int digit, out EyeColorPreset preset)
        {
            if (digit == 4) { preset = EyeColorPreset.Off; return true; }
            if (digit == 5) { preset = EyeColorPreset.Red; return true; }
            if (digit == 6) { preset = EyeColorPreset.Green; return true; }
            if (digit == 7) { preset = EyeColorPreset.Love; return true; }
            if (digit == 8) { preset = EyeColorPreset.CeilingEye; return true; }
            if (digit == 9) { preset = EyeColorPreset.Inverted; return true; }

            preset = EyeColorPreset.Off;
            return false;
        }

        /// <summary>
        /// Off and Random have no matching state and fall through to EyeRED; ApplyEye sends one of
        /// them only when re-sending the last applied preset.
        /// </summary>
        private static PlayerHealth.EyeOverrideState MapPresetToState(EyeColorPreset preset)
        {
            if (preset == EyeColorPreset.Red) return PlayerHealth.EyeOverrideState.EyeRED;
            if (preset == EyeColorPreset.Green) return PlayerHealth.EyeOverrideState.EyeGREEN;
            if (preset == EyeColorPreset.Love) return PlayerHealth.EyeOverrideState.EyeLOVE;
            if (preset == EyeColorPreset.CeilingEye) return PlayerHealth.EyeOverrideState.EyeCeilingEye;
            if (preset == EyeColorPreset.Inverted) return PlayerHealth.EyeOverrideState.EyeINVERTED;
            return PlayerHealth.EyeOverrideState.EyeRED;
        }

        /// <summary>
        /// Inverse of SetPupilFromDigit, rounded to the nearest digit and kept within 4 to 9, so
        /// values from config that fall between steps snap to a neighbour.
        /// </summary>
        private static int DigitFromPupil(float mult)
        {
            int digit = Mathf.RoundToInt(Mathf.Lerp(4f, 9f, Mathf.InverseLerp(0.25f, 3.0f, mult)));
            if (digit < 4) digit = 4;
            if (digit > 9) digit = 9;
            return digit;
        }

        /// <summary>
        /// Limits the pupil multiplier to 0.25 to 3.0, the same range declared for the config
        /// entry.
        /// </summary>
        private static float ClampPupil(float v)
        {
            if (v < 0.25f) return 0.25f;
            if (v > 3.0f) return 3.0f;
            return v;
        }

        /// <summary>
        /// Off, Random and any other value share a neutral gray, which GetPresetShortNameFromColor
        /// maps to "-".
        /// </summary>
        private static Color GetPresetUiColor(EyeColorPreset p)
        {
            if (p == EyeColorPreset.Red) return new Color(1f, 0.22f, 0.22f, 1f);
            if (p == EyeColorPreset.Green) return new Color(0.22f, 1f, 0.35f, 1f);
            if (p == EyeColorPreset.Love) return new Color(1f, 0.25f, 0.95f, 1f);
            if (p == EyeColorPreset.CeilingEye) return new Color(1f, 0.90f, 0.20f, 1f);
            if (p == EyeColorPreset.Inverted) return new Color(0.05f, 0.05f, 0.05f, 1f);
            return new Color(0.55f, 0.55f, 0.55f, 1f);
        }

        /// <summary>
        /// Threshold tests on the swatch color. For the colors above they give C, I, R, G and L;
        /// Love passes only the last test because its blue rules out R and its red and blue rule
        /// out G.
        /// </summary>
        private static string GetPresetShortNameFromColor(Color c)
        {
            if (c.r > 0.85f && c.g > 0.80f && c.b < 0.35f) return "C";
            if (c.r < 0.2f && c.g < 0.2f && c.b < 0.2f) return "I";
            if (c.r > 0.8f && c.g < 0.4f && c.b < 0.4f) return "R";
            if (c.g > 0.8f && c.r < 0.4f && c.b < 0.4f) return "G";
            if (c.r > 0.8f && c.b > 0.8f && c.g < 0.6f) return "L";
            return "-";
        }

        /// <summary>
        /// Fast start and slow finish for the entry slide. Example: t = 0.5 gives 1 − 0.125 =
        /// 0.875.
        /// </summary>
        private static float EaseOutCubic(float t)
        {
            float u = 1f - t;
            return 1f - (u * u * u);
        }

        /// <summary>
        /// Slow start for the exit slide. Example: t = 0.5 gives 0.125, so the panel has moved only
        /// an eighth of the way by half time.
        /// </summary>
        private static float EaseInCubic(float t)
        {
            return t * t * t;
        }

        [HarmonyPatch]
        private static class ExpressionInputSuppressPatches
        {
            /// <summary>
            /// A Harmony prefix that returns false skips the original method, and __result becomes
            /// its return value. Here that makes an expression key read as not pressed while the
            /// suppression condition holds.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputDown))]
            private static bool SemiFunc_InputDown_Prefix(InputKey key, ref bool __result)
            {
                if (!IsExpressionKey(key))
                {
                    return true;
                }

                if (ShouldSuppressExpressionInputs())
                {
                    __result = false;
                    return false;
                }

                return true;
            }

            /// <summary>
            /// Same rule as the InputDown prefix, applied to held keys so an expression that is
            /// already held is also interrupted.
            /// </summary>
            [HarmonyPrefix]
            [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.InputHold))]
            private static bool SemiFunc_InputHold_Prefix(InputKey key, ref bool __result)
            {
                if (!IsExpressionKey(key))
                {
                    return true;
                }

                if (ShouldSuppressExpressionInputs())
                {
                    __result = false;
                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// Targets are found by name at patch time. When the type is missing nothing is yielded,
        /// and names that do not resolve are skipped.
        /// </summary>
        [HarmonyPatch]
        private static class PlayerCosmeticsReapplyPatches
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                Type type = AccessTools.TypeByName("PlayerCosmetics");
                if (type == null)
                {
                    yield break;
                }

                string[] methodNames =
                {
                    "PlayerMaterialSetup",
                    "SetupColorsLogic",
                    "SetupColorsAllLogic"
                };

                foreach (string methodName in methodNames)
                {
                    MethodInfo method = AccessTools.Method(type, methodName);
                    if (method != null)
                    {
                        yield return method;
                    }
                }
            }

            /// <summary>
            /// Runs after each targeted cosmetics method and reacts only when it ran for the local
            /// player's avatar.
            /// </summary>
            private static void Postfix(object __instance)
            {
                if (Instance == null || __instance == null)
                {
                    return;
                }

                if (IsLocalPlayerCosmeticsInstance(__instance))
                {
                    Instance.MarkCosmeticReapply();
                }
            }

            /// <summary>
            /// Walks the private fields playerAvatarVisuals and then playerAvatar by reflection. A
            /// missing field, a null value, a non-avatar value or any exception all count as not
            /// local.
            /// </summary>
            private static bool IsLocalPlayerCosmeticsInstance(object instance)
            {
                try
                {
                    FieldInfo visualsField = AccessTools.Field(instance.GetType(), "playerAvatarVisuals");
                    if (visualsField == null)
                    {
                        return false;
                    }

                    object visualsValue = visualsField.GetValue(instance);
                    if (visualsValue == null)
                    {
                        return false;
                    }

                    FieldInfo avatarField = AccessTools.Field(visualsValue.GetType(), "playerAvatar");
                    if (avatarField == null)
                    {
                        return false;
                    }

                    PlayerAvatar avatar = avatarField.GetValue(visualsValue) as PlayerAvatar;
                    return avatar != null && avatar.isLocal;
                }
                catch
                {
                    return false;
                }
            }
        }
    }
}
