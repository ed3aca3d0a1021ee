/*
 * Merges enemy-dropped loot orbs on the host. A Harmony postfix on EnemyValuable.Start and a
 * once-per-second scene rescan register orbs into trackedOrbs. A prefix on
 * PhysGrabObjectImpactDetector.OnCollisionStay turns each orb-to-orb contact into a deduplicated
 * pending pair and skips the detector's own handling of that contact. Update runs only on the
 * master client or in single player; it drains that queue every MergeCheckInterval seconds, with
 * an optional slow all-pairs proximity scan as a backup. A merge picks a winner, writes the summed
 * value to it locally and by buffered RPC, makes it temporarily indestructible with effects, and
 * zeroes, unlists and destroys the loser, while per-entry arm delay, cooldown and a busy set keep
 * each orb in one merge at a time.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using BepInEx;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace ZALDEDEX.EnemyOrbMerge
{
    /// <summary>
    /// Registers the class with BepInEx under the GUID, name and version constants below; the
    /// GUID string also becomes the Harmony instance id in Awake, so UnpatchSelf in OnDestroy
    /// removes only the patches applied under that id.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public sealed class EnemyOrbMergePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Besides the attribute, PluginVersion appears only in the load log line.
        /// </summary>
        public const string PluginGuid = "ZALDEDEX.EnemyOrbMerge";
        public const string PluginName = "EnemyOrbMerge";
        public const string PluginVersion = "4.0.0";

        /// <summary>
        /// Static handle the nested Harmony patch classes use to reach the running plugin; set
        /// first in Awake and cleared in OnDestroy only while it still points at this instance.
        /// Both patches fall back to vanilla behaviour while it is null.
        /// </summary>
        internal static EnemyOrbMergePlugin Instance;

        /// <summary>
        /// Created in Awake after config and reflection caches exist, so a patched callback never
        /// reaches unbound config entries; set to null after UnpatchSelf.
        /// </summary>
        private Harmony harmony;

        /// <summary>
        /// Bound in BindConfig; the readers below clamp the value again (Mathf.Max or Mathf.Clamp)
        /// on top of the AcceptableValueRange bounds given at binding.
        /// </summary>
        private ConfigEntry<float> mergeCheckInterval;
        private ConfigEntry<float> mergeArmDelay;
        private ConfigEntry<float> remergeCooldown;
        private ConfigEntry<float> contactSkin;
        private ConfigEntry<int> maxOrbValue;
        private ConfigEntry<int> maxOrbMergeCount;
        private ConfigEntry<int> maxQueuedPairsPerTick;
        private ConfigEntry<float> fallbackPairScanInterval;
        private ConfigEntry<float> indestructibleTargetCacheInterval;
        private ConfigEntry<bool> enableFallbackPairScan;
        private ConfigEntry<bool> debugLog;

        /// <summary>
        /// Effect toggles are read from Value each time they are needed rather than cached in a
        /// field.
        /// </summary>
        private ConfigEntry<bool> playNetworkMergeEffect;
        private ConfigEntry<bool> playInvincibilityElectricityEffect;

        /// <summary>
        /// Private fields of ValuableObject reached by reflection; AccessTools.Field yields null
        /// when a field is absent, and GetDollarValueCurrent and SetDollarValuesLocal then skip
        /// that field instead of throwing.
        /// </summary>
        private static readonly FieldInfo ValuableCurrentField = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
        private static readonly FieldInfo ValuableOriginalField = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
        private static readonly FieldInfo ValuableSetField = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");

        /// <summary>
        /// Private EnemyValuable fields written by ReapplyVanillaEnemyOrbInvincibility and read or
        /// filled by GetEnemyOrbOuterMaterial; every use is guarded against a null FieldInfo.
        /// </summary>
        private static readonly FieldInfo EnemyValuableIndestructibleTimerField = AccessTools.Field(typeof(EnemyValuable), "indestructibleTimer");
        private static readonly FieldInfo EnemyValuableIndestructibleLerpField = AccessTools.Field(typeof(EnemyValuable), "indestructibleLerp");
        private static readonly FieldInfo EnemyValuableOuterMaterialField = AccessTools.Field(typeof(EnemyValuable), "outerMaterial");

        /// <summary>
        /// indestructibleSpawnTimer is written by SetImpactDetectorIndestructibleSpawnTimer;
        /// isIndestructible is read through GetBoolField by IsIndestructibleEffectTarget and counts
        /// as false when unreadable.
        /// </summary>
        private static readonly FieldInfo ImpactDetectorIndestructibleSpawnTimerField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "indestructibleSpawnTimer");
        private static readonly FieldInfo ImpactDetectorIsIndestructibleField = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "isIndestructible");

        /// <summary>
        /// Every orb known to the host, keyed by OrbEntry.Id. Entries are added by RegisterEnemyOrb
        /// and GetTrackedEntry, removed by CleanupTrackedOrbs when invalid and by TryMerge for the
        /// loser, and wiped on every scene load.
        /// </summary>
        private readonly Dictionary<int, OrbEntry> trackedOrbs = new Dictionary<int, OrbEntry>();
        /// <summary>
        /// Ids of the two orbs inside an in-progress TryMerge; added before any side effect and
        /// removed in finally, so IsEntryReady and TryMerge refuse to start a second merge on
        /// either orb while the first is running.
        /// </summary>
        private readonly HashSet<int> busyOrbIds = new HashSet<int>();
        /// <summary>
        /// Reused scratch lists: removeBuffer collects invalid ids because trackedOrbs cannot be
        /// modified while it is being enumerated, and scanBuffer holds the ready entries for the
        /// fallback pair scan.
        /// </summary>
        private readonly List<int> removeBuffer = new List<int>();
        private readonly List<OrbEntry> scanBuffer = new List<OrbEntry>();

        /// <summary>
        /// FIFO of contact pairs from collision callbacks. pendingPairKeys mirrors the queue with
        /// order-independent keys, so a pair that keeps touching across many physics steps is
        /// queued only once until it is dequeued.
        /// </summary>
        private readonly Queue<PendingPair> pendingPairQueue = new Queue<PendingPair>(32);
        private readonly HashSet<ulong> pendingPairKeys = new HashSet<ulong>();

        /// <summary>
        /// PhysGrabObjects currently protected by an active indestructible orb item or drone
        /// magnet; rebuilt from scratch at most every IndestructibleTargetCacheInterval seconds and
        /// used by SelectWinner to keep such an orb as the survivor.
        /// </summary>
        private readonly HashSet<PhysGrabObject> indestructibleTargets = new HashSet<PhysGrabObject>();

        /// <summary>
        /// Count-down timers decremented by Update or ProcessOrbMerges, where zero means run now,
        /// so after ResetTrackingState the rescan and first merge tick happen on the next eligible
        /// frame. nextIndestructibleTargetCacheRefreshTime is an absolute Time.time deadline
        /// instead.
        /// </summary>
        private float mergeCheckTimer;
        private float rescanTimer;
        private float fallbackPairScanTimer;
        private float nextIndestructibleTargetCacheRefreshTime;

        /// <summary>
        /// Item types and fields resolved by name once in CacheIndestructibleReflection; any of
        /// them may stay null when the game has no such type or field, and the cache builders then
        /// return without doing anything.
        /// </summary>
        private Type itemOrbIndestructibleType;
        private Type itemOrbType;
        private Type itemDroneIndestructibleType;
        private Type itemDroneType;

        private FieldInfo itemOrbIndestructibleItemOrbField;
        private FieldInfo itemOrbItemActiveField;
        private FieldInfo itemOrbObjectAffectedField;

        private FieldInfo itemDroneIndestructibleItemDroneField;
        private FieldInfo itemDroneItemActivatedField;
        private FieldInfo itemDroneMagnetActiveField;
        private FieldInfo itemDroneMagnetTargetPhysGrabObjectField;

        private void Awake()
        {
            // All setup is in one try: if any step throws, the later steps (patching, scene hook)
            // are skipped and only the error is logged.
            try
            {
                Instance = this;
                // DontDestroyOnLoad only works on root objects, so the plugin object is detached
                // first; together with HideAndDontSave this keeps it, and its Update loop, alive
                // across scene changes.
                transform.parent = null;
                gameObject.hideFlags = HideFlags.HideAndDontSave;
                DontDestroyOnLoad(gameObject);

                // Config is bound and reflection cached before PatchAll, because the patched
                // callbacks call into methods that read both.
                BindConfig();
                CacheIndestructibleReflection();

                harmony = new Harmony(PluginGuid);
                harmony.PatchAll();

                // Tracking holds references to scene objects, so every scene load clears it;
                // calling ResetTrackingState here also starts from an empty, zero-timer state.
                UnityEngine.SceneManagement.SceneManager.sceneLoaded += OnSceneLoaded;
                ResetTrackingState();

                LogInfo("Plugin loaded v" + PluginVersion);
            }
            catch (Exception e)
            {
                Logger.LogError("Awake failed\n" + e);
            }
        }

        private void OnDestroy()
        {
            // Clears the static only while it still refers to this object, so a different live
            // instance is not unset.
            if (Instance == this)
            {
                Instance = null;
            }

            // The empty catch keeps a failure while unsubscribing from blocking the unpatching
            // below.
            try
            {
                UnityEngine.SceneManagement.SceneManager.sceneLoaded -= OnSceneLoaded;
            }
            catch
            {
            }

            if (harmony != null)
            {
                harmony.UnpatchSelf();
                harmony = null;
            }
        }

        /// <summary>
        /// Defaults and allowed ranges for every setting; the lower bounds match the floors the
        /// readers apply, e.g. MergeCheckInterval is bounded at 0.01 and Update also uses
        /// Mathf.Max(0.01f, ...).
        /// </summary>
        private void BindConfig()
        {
            mergeCheckInterval = Config.Bind(
                "General",
                "MergeCheckInterval",
                0.05f,
                new ConfigDescription(
                    "Interval in seconds for processing queued orb merge contacts.接触済みオーブのマージ処理間隔",
                    new AcceptableValueRange<float>(0.01f, 1f)));

            mergeArmDelay = Config.Bind(
                "General",
                "MergeArmDelay",
                0.2f,
                new ConfigDescription(
                    "Delay in seconds after orb spawn before merge checks begin.オーブ生成後にマージ判定を開始するまでの待機秒数",
                    new AcceptableValueRange<float>(0f, 10f)));

            remergeCooldown = Config.Bind(
                "General",
                "ReMergeCooldown",
                0.05f,
                new ConfigDescription(
                    "Cooldown in seconds before a merged orb can merge again.マージ後のオーブが再度マージ可能になるまでの待機秒数",
                    new AcceptableValueRange<float>(0f, 10f)));

            contactSkin = Config.Bind(
                "General",
                "ContactSkin",
                0.02f,
                new ConfigDescription(
                    "Extra contact distance used only by fallback pair scan.フォールバック全ペア判定時のみ使う接触余裕距離",
                    new AcceptableValueRange<float>(0.001f, 0.5f)));

            // For both caps 0 means no limit; IsMergeBlockedByMaxValue and
            // IsMergeBlockedByMaxMergeCount show how a positive limit is applied.
            maxOrbValue = Config.Bind(
                "General",
                "MaxOrbValue",
                0,
                new ConfigDescription(
                    "Maximum merged orb value. 0 = unlimited.マージ後オーブの金額上限 0 = 無制限",
                    new AcceptableValueRange<int>(0, 1000000)));

            maxOrbMergeCount = Config.Bind(
                "General",
                "MaxOrbMergeCount",
                0,
                new ConfigDescription(
                    "Maximum number of successful merges allowed per orb lineage. 0 = unlimited.オーブ系統ごとの成功マージ回数上限 0 = 無制限",
                    new AcceptableValueRange<int>(0, 1000)));

            maxQueuedPairsPerTick = Config.Bind(
                "Performance",
                "MaxQueuedPairsPerTick",
                8,
                new ConfigDescription(
                    "Maximum queued orb contact pairs processed per tick. 1 tickあたりの接触ペア処理上限",
                    new AcceptableValueRange<int>(1, 64)));

            // While true, ProcessOrbMerges runs ProcessFallbackPairScan about every
            // FallbackPairScanInterval seconds; that scan compares every pair of ready orbs and
            // uses ContactSkin as its touch distance.
            enableFallbackPairScan = Config.Bind(
                "Performance",
                "EnableFallbackPairScan",
                true,
                "Enable a slow fallback pair scan for rare cases where collision callbacks do not enqueue contact pairs.接触イベントが入らない稀な状況用の低頻度全ペア判定");

            fallbackPairScanInterval = Config.Bind(
                "Performance",
                "FallbackPairScanInterval",
                0.5f,
                new ConfigDescription(
                    "Fallback all-pair scan interval seconds. Lower values are heavier.フォールバック全ペア判定間隔 秒数が小さいほど重い",
                    new AcceptableValueRange<float>(0.1f, 5f)));

            indestructibleTargetCacheInterval = Config.Bind(
                "Performance",
                "IndestructibleTargetCacheInterval",
                0.15f,
                new ConfigDescription(
                    "Interval seconds for refreshing indestructible orb/drone target cache.不滅オーブ/ドローン対象キャッシュ更新間隔",
                    new AcceptableValueRange<float>(0.05f, 2f)));

            debugLog = Config.Bind(
                "Debug",
                "DebugLog",
                false,
                "Enable debug logging.デバッグログ出力");

            playNetworkMergeEffect = Config.Bind(
                "Effect",
                "PlayNetworkMergeEffect",
                true,
                "Play a built-in network visible impact effect at merge position.マージ位置で既存のネットワーク可視衝突エフェクトを再生");

            playInvincibilityElectricityEffect = Config.Bind(
                "Effect",
                "PlayInvincibilityElectricityEffect",
                true,
                "Play built-in death pit electricity visuals while merged orb invincibility is active.マージ後無敵中に既存の穴落下ビリビリ演出を再生");
        }

        /// <summary>
        /// Resolves each item type by name and then its fields only when the type was found;
        /// absence leaves nulls, which CacheIndestructibleOrbTargets and
        /// CacheIndestructibleDroneTargets check before any use.
        /// </summary>
        private void CacheIndestructibleReflection()
        {
            itemOrbIndestructibleType = AccessTools.TypeByName("ItemOrbIndestructible");
            itemOrbType = AccessTools.TypeByName("ItemOrb");

            if (itemOrbIndestructibleType != null)
            {
                itemOrbIndestructibleItemOrbField = AccessTools.Field(itemOrbIndestructibleType, "itemOrb");
            }

            if (itemOrbType != null)
            {
                itemOrbItemActiveField = AccessTools.Field(itemOrbType, "itemActive");
                itemOrbObjectAffectedField = AccessTools.Field(itemOrbType, "objectAffected");
            }

            itemDroneIndestructibleType = AccessTools.TypeByName("ItemDroneIndestructible");
            itemDroneType = AccessTools.TypeByName("ItemDrone");

            if (itemDroneIndestructibleType != null)
            {
                itemDroneIndestructibleItemDroneField = AccessTools.Field(itemDroneIndestructibleType, "itemDrone");
            }

            if (itemDroneType != null)
            {
                itemDroneItemActivatedField = AccessTools.Field(itemDroneType, "itemActivated");
                itemDroneMagnetActiveField = AccessTools.Field(itemDroneType, "magnetActive");
                itemDroneMagnetTargetPhysGrabObjectField = AccessTools.Field(itemDroneType, "magnetTargetPhysGrabObject");
            }
        }

        private void OnSceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            ResetTrackingState();
        }

        /// <summary>
        /// Only the master client or single player runs any of this, so clients never merge, write
        /// values or destroy orbs themselves; they get the results through RPCs and network
        /// destroys.
        /// </summary>
        private void Update()
        {
            if (!CanRunLogic())
            {
                return;
            }

            // Runs every frame, outside the tick timers, so the electricity refresh keeps its own
            // 2.4 second spacing.
            UpdateInvincibilityElectricityEffects();

            if (rescanTimer > 0f)
            {
                rescanTimer -= Time.deltaTime;
            }
            else
            {
                // The rescan and cleanup run once per second at a fixed rate and register any
                // EnemyValuable not yet tracked, including ones the Start postfix did not
                // register.
                rescanTimer = 1f;
                RescanSceneOrbs();
                CleanupTrackedOrbs();
            }

            if (mergeCheckTimer > 0f)
            {
                mergeCheckTimer -= Time.deltaTime;
            }
            else
            {
                // The tick timer is reloaded before processing; e.g. with the default 0.05 the
                // queue is drained at most about twenty times a second, whatever the frame rate
                // above that.
                mergeCheckTimer = Mathf.Max(0.01f, mergeCheckInterval.Value);
                ProcessOrbMerges();
            }
        }

        /// <summary>
        /// Adds an orb only once; a later call for the same Id is ignored, so rescans and repeated
        /// contacts never reset the first registration's RegisteredTime (and so its arm delay) or
        /// its accumulated MergeCount.
        /// </summary>
        internal void RegisterEnemyOrb(EnemyValuable enemyValuable)
        {
            if (!CanTrackEnemyOrb(enemyValuable))
            {
                return;
            }

            // Create returns null when ValuableObject or PhysGrabObject is missing;
            // CanTrackEnemyOrb has already checked both, so this is a second guard.
            OrbEntry entry = OrbEntry.Create(enemyValuable);
            if (entry == null)
            {
                return;
            }

            if (trackedOrbs.ContainsKey(entry.Id))
            {
                return;
            }

            trackedOrbs.Add(entry.Id, entry);
            LogDebug("Tracked orb added: " + entry.Describe());
        }

        /// <summary>
        /// Called from the OnCollisionStay prefix for every contact of every impact detector.
        /// Returns true only on the host when both sides resolve to different, trackable enemy
        /// orbs; the prefix then skips the detector's original OnCollisionStay for that contact.
        /// The pair is queued for the next merge tick rather than merged inside the physics
        /// callback. For any other contact it returns false, and vanilla handling runs.
        /// </summary>
        internal bool ShouldIgnoreOrbToOrbBreak(PhysGrabObjectImpactDetector selfDetector, Collision collision)
        {
            if (!CanRunLogic())
            {
                return false;
            }

            EnemyValuable selfOrb = GetEnemyValuableFromDetector(selfDetector);
            if (selfOrb == null)
            {
                return false;
            }

            PhysGrabObjectImpactDetector otherDetector = GetImpactDetectorFromCollision(collision);
            EnemyValuable otherOrb = GetEnemyValuableFromDetector(otherDetector);
            if (otherOrb == null)
            {
                return false;
            }

            // Two colliders of the same orb can report each other; such a contact is left to
            // vanilla handling.
            if (selfOrb == otherOrb)
            {
                return false;
            }

            if (!CanTrackEnemyOrb(selfOrb) || !CanTrackEnemyOrb(otherOrb))
            {
                return false;
            }

            // Registering here covers orbs that touch before the once-per-second rescan has seen
            // them; duplicates are ignored.
            RegisterEnemyOrb(selfOrb);
            RegisterEnemyOrb(otherOrb);

            EnqueueContactPair(selfOrb, otherOrb);

            return true;
        }

        /// <summary>
        /// GameManager.instance is null outside a running game, so all logic stays inactive then.
        /// </summary>
        private bool CanRunLogic()
        {
            if (GameManager.instance == null)
            {
                return false;
            }

            return SemiFunc.IsMasterClientOrSingleplayer();
        }

        /// <summary>
        /// Clears every collection and timer; called from Awake and on each scene load, so no entry
        /// keeps pointing at an object from an unloaded scene.
        /// </summary>
        private void ResetTrackingState()
        {
            trackedOrbs.Clear();
            busyOrbIds.Clear();
            removeBuffer.Clear();
            scanBuffer.Clear();
            pendingPairQueue.Clear();
            pendingPairKeys.Clear();
            indestructibleTargets.Clear();
            mergeCheckTimer = 0f;
            rescanTimer = 0f;
            fallbackPairScanTimer = 0f;
            nextIndestructibleTargetCacheRefreshTime = 0f;
        }

        /// <summary>
        /// Passing true includes inactive objects; those get registered, but IsEntryValid rejects
        /// inactive orbs, so they are never merged while inactive.
        /// </summary>
        private void RescanSceneOrbs()
        {
            EnemyValuable[] found = FindObjectsOfType<EnemyValuable>(true);
            for (int i = 0; i < found.Length; i++)
            {
                RegisterEnemyOrb(found[i]);
            }
        }

        /// <summary>
        /// Drops entries that fail IsEntryValid (destroyed, inactive, dead, outside a valid scene
        /// or without usable colliders) and clears their busy mark; runs on the one-second rescan
        /// and at the start of every merge tick.
        /// </summary>
        private void CleanupTrackedOrbs()
        {
            removeBuffer.Clear();

            foreach (KeyValuePair<int, OrbEntry> kv in trackedOrbs)
            {
                if (!IsEntryValid(kv.Value))
                {
                    removeBuffer.Add(kv.Key);
                }
            }

            for (int i = 0; i < removeBuffer.Count; i++)
            {
                int id = removeBuffer[i];
                trackedOrbs.Remove(id);
                busyOrbIds.Remove(id);
            }
        }

        /// <summary>
        /// One merge tick: drains up to MaxQueuedPairsPerTick queued pairs and stops at the first
        /// TryMerge that returns true, so at most one merge or one cap-blocked pair is handled per
        /// tick. Pairs whose orbs are gone or not ready are dropped, not requeued; a contact that
        /// continues is queued again by a later collision callback. The fallback scan is reached
        /// only when no queued pair ended the tick early.
        /// </summary>
        private void ProcessOrbMerges()
        {
            CleanupTrackedOrbs();
            RefreshIndestructibleTargetCacheIfNeeded();

            // Clamped again to the config range; e.g. with a setting of 8, a backlog of 20 pairs
            // takes at least three ticks (8, 8, 4) when none of them merges.
            int maxPairs = Mathf.Clamp(maxQueuedPairsPerTick.Value, 1, 64);
            int processed = 0;

            while (pendingPairQueue.Count > 0 && processed < maxPairs)
            {
                PendingPair pending = pendingPairQueue.Dequeue();
                // The key is released at dequeue time, so the next collision callback can queue
                // the same pair again even if it is skipped below.
                pendingPairKeys.Remove(pending.Key);
                processed++;

                if (!trackedOrbs.TryGetValue(pending.FirstId, out OrbEntry first))
                {
                    continue;
                }

                if (!trackedOrbs.TryGetValue(pending.SecondId, out OrbEntry second))
                {
                    continue;
                }

                if (!IsEntryReady(first) || !IsEntryReady(second))
                {
                    continue;
                }

                if (TryMerge(first, second))
                {
                    return;
                }
            }

            if (enableFallbackPairScan.Value)
            {
                if (fallbackPairScanTimer > 0f)
                {
                    // This code runs once per merge tick, so the timer drops by the tick length
                    // rather than Time.deltaTime; e.g. with 0.05 and 0.5 the scan runs about every
                    // tenth tick that reaches this point, roughly every half second.
                    fallbackPairScanTimer -= Mathf.Max(0.01f, mergeCheckInterval.Value);
                }
                else
                {
                    fallbackPairScanTimer = Mathf.Max(0.1f, fallbackPairScanInterval.Value);
                    ProcessFallbackPairScan();
                }
            }
        }

        /// <summary>
        /// Brute-force backup: snapshots all ready entries with fresh bounds, then tests each
        /// unordered pair once (j starts at i + 1), n(n-1)/2 tests in all, e.g. 45 for 10 orbs. It
        /// returns at the first TryMerge that returns true, because a merge destroys an orb that
        /// later pairs in scanBuffer may still reference.
        /// </summary>
        private void ProcessFallbackPairScan()
        {
            scanBuffer.Clear();

            foreach (KeyValuePair<int, OrbEntry> kv in trackedOrbs)
            {
                OrbEntry entry = kv.Value;
                if (!IsEntryReady(entry))
                {
                    continue;
                }

                entry.UpdateCachedBounds();
                scanBuffer.Add(entry);
            }

            for (int i = 0; i < scanBuffer.Count; i++)
            {
                OrbEntry first = scanBuffer[i];
                if (!IsEntryReady(first))
                {
                    continue;
                }

                for (int j = i + 1; j < scanBuffer.Count; j++)
                {
                    OrbEntry second = scanBuffer[j];
                    if (!IsEntryReady(second))
                    {
                        continue;
                    }

                    if (!AreOrbsTouchingFallback(first, second))
                    {
                        continue;
                    }

                    if (TryMerge(first, second))
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up or creates both entries, rejects self-pairs, and queues the pair only when its
        /// order-independent key is not already pending, so A-B and B-A from the two detectors'
        /// callbacks become one queue item.
        /// </summary>
        private void EnqueueContactPair(EnemyValuable firstEnemyValuable, EnemyValuable secondEnemyValuable)
        {
            OrbEntry first = GetTrackedEntry(firstEnemyValuable);
            OrbEntry second = GetTrackedEntry(secondEnemyValuable);

            if (first == null || second == null)
            {
                return;
            }

            if (first.Id == second.Id)
            {
                return;
            }

            ulong key = BuildPairKey(first.Id, second.Id);
            if (pendingPairKeys.Contains(key))
            {
                return;
            }

            pendingPairKeys.Add(key);
            pendingPairQueue.Enqueue(new PendingPair(first.Id, second.Id, key));
        }

        /// <summary>
        /// Builds a fresh OrbEntry only to compute its Id, then returns the already tracked entry
        /// when there is one, keeping its timers and MergeCount; otherwise the new entry is added
        /// and returned. Unlike RegisterEnemyOrb it skips CanTrackEnemyOrb, but Create still
        /// returns null without ValuableObject or PhysGrabObject.
        /// </summary>
        private OrbEntry GetTrackedEntry(EnemyValuable enemyValuable)
        {
            if (enemyValuable == null)
            {
                return null;
            }

            OrbEntry created = OrbEntry.Create(enemyValuable);
            if (created == null)
            {
                return null;
            }

            if (trackedOrbs.TryGetValue(created.Id, out OrbEntry existing))
            {
                return existing;
            }

            trackedOrbs.Add(created.Id, created);
            return created;
        }

        /// <summary>
        /// Packs the smaller id into the high 32 bits and the larger into the low 32, so argument
        /// order does not matter; e.g. ids 1005 and 1001 both give (1001 &lt;&lt; 32) | 1005. The
        /// uint casts keep negative instance ids distinct, since each int maps to exactly one uint.
        /// </summary>
        private static ulong BuildPairKey(int firstId, int secondId)
        {
            uint smaller = (uint)Mathf.Min(firstId, secondId);
            uint larger = (uint)Mathf.Max(firstId, secondId);
            return ((ulong)smaller << 32) | larger;
        }

        /// <summary>
        /// Returns true when the pair was consumed, either merged or blocked by a cap, and false
        /// when nothing happened (invalid entry, busy orb, or an exception during the merge);
        /// callers stop their loop on true. Values are floored and clamped at 0 before summing,
        /// e.g. 120.7 and 80.0 give 120 + 80 = 200. The merge count is the larger count plus one,
        /// e.g. 2 and 0 give 3.
        /// </summary>
        private bool TryMerge(OrbEntry first, OrbEntry second)
        {
            if (!IsEntryValid(first) || !IsEntryValid(second))
            {
                return false;
            }

            if (busyOrbIds.Contains(first.Id) || busyOrbIds.Contains(second.Id))
            {
                return false;
            }

            int firstValue = Mathf.Max(0, Mathf.FloorToInt(GetDollarValueCurrent(first.ValuableObject)));
            int secondValue = Mathf.Max(0, Mathf.FloorToInt(GetDollarValueCurrent(second.ValuableObject)));
            int mergedValue = firstValue + secondValue;
            int mergedCount = Mathf.Max(first.MergeCount, second.MergeCount) + 1;

            // A blocked pair still gets invincibility and a cooldown on both orbs, so both stay
            // protected while touching and are not tried again until ReMergeCooldown has passed.
            if (IsMergeBlockedByMaxValue(firstValue, secondValue, mergedValue))
            {
                ApplyBlockedInvincibility(first, second);
                LogDebug(
                    "Merge blocked by max value: first=" + first.Describe() +
                    " second=" + second.Describe() +
                    " mergedValue=" + mergedValue +
                    " max=" + GetConfiguredMaxOrbValue());
                return true;
            }

            if (IsMergeBlockedByMaxMergeCount(first.MergeCount, second.MergeCount, mergedCount))
            {
                ApplyBlockedInvincibility(first, second);
                LogDebug(
                    "Merge blocked by max merge count: first=" + first.Describe() +
                    " second=" + second.Describe() +
                    " mergedCount=" + mergedCount +
                    " max=" + GetConfiguredMaxOrbMergeCount());
                return true;
            }

            // The loser is whichever entry is not the winner, compared by Id.
            OrbEntry winner = SelectWinner(first, second);
            OrbEntry loser = winner.Id == first.Id ? second : first;

            busyOrbIds.Add(winner.Id);
            busyOrbIds.Add(loser.Id);

            try
            {
                // The effect position is taken before anything changes because it needs the
                // loser's colliders, which are gone after DestroyLoser.
                Vector3 mergeEffectPosition = GetMergeEffectPosition(winner, loser);

                // The winner receives the sum and its protection before the loser is touched, so
                // the combined value already exists on the winner when the loser's share is
                // removed.
                ApplyMergedValue(winner, mergedValue);
                ReapplyVanillaEnemyOrbInvincibility(winner, true);

                PlayMergeEffects(winner, mergeEffectPosition);

                // The loser is set to 0 and unlisted before the destroy, so from here until the
                // destroy takes effect it holds 0 rather than repeating value that the winner
                // already carries.
                ZeroOutLocalValue(loser);
                RemoveLoserFromDollarHaulList(loser);
                DestroyLoser(loser);

                // Removed from tracking and from the protected set at once, so no later tick or
                // scan finds the destroyed orb; its still-queued pairs are dropped at dequeue
                // because TryGetValue fails.
                trackedOrbs.Remove(loser.Id);
                indestructibleTargets.Remove(loser.PhysGrabObject);

                // The winner carries the larger lineage count plus one, so the cap counts merges
                // along the longest chain, not the total of both sides.
                winner.MergeCount = mergedCount;
                winner.NextMergeAllowedTime = Time.time + Mathf.Max(0f, remergeCooldown.Value);

                LogDebug(
                    "Merged orbs: winner=" + winner.Describe() +
                    " loser=" + loser.Describe() +
                    " mergedValue=" + mergedValue +
                    " mergedCount=" + mergedCount);

                return true;
            }
            catch (Exception e)
            {
                Logger.LogError("Merge failed\n" + e);
                return false;
            }
            finally
            {
                busyOrbIds.Remove(loser.Id);
                busyOrbIds.Remove(winner.Id);
            }
        }

        /// <summary>
        /// Priority: an orb under an active indestructible orb item or drone magnet wins, then one
        /// held by a player, then the higher current value, then the smaller SortToken (its Id).
        /// E.g. with neither orb protected or held and values 300 and 150, the 300 orb survives;
        /// with equal values and Ids 1001 and 1005, 1001 survives. The protected or held orb is
        /// therefore the one that is kept rather than destroyed.
        /// </summary>
        private OrbEntry SelectWinner(OrbEntry first, OrbEntry second)
        {
            bool firstIndestructible = IsIndestructibleEffectTarget(first);
            bool secondIndestructible = IsIndestructibleEffectTarget(second);

            if (firstIndestructible != secondIndestructible)
            {
                return firstIndestructible ? first : second;
            }

            bool firstHeld = IsHeldByAnyPlayer(first);
            bool secondHeld = IsHeldByAnyPlayer(second);

            if (firstHeld != secondHeld)
            {
                return firstHeld ? first : second;
            }

            float firstValue = GetDollarValueCurrent(first.ValuableObject);
            float secondValue = GetDollarValueCurrent(second.ValuableObject);

            if (firstValue > secondValue)
            {
                return first;
            }

            if (secondValue > firstValue)
            {
                return second;
            }

            return first.SortToken <= second.SortToken ? first : second;
        }

        /// <summary>
        /// True when the orb's PhysGrabObject is in the cached protected set, or when its impact
        /// detector's private isIndestructible flag reads true; an unreadable flag counts as false.
        /// </summary>
        private bool IsIndestructibleEffectTarget(OrbEntry entry)
        {
            if (entry == null || entry.PhysGrabObject == null)
            {
                return false;
            }

            if (indestructibleTargets.Contains(entry.PhysGrabObject))
            {
                return true;
            }

            if (entry.ImpactDetector != null && GetBoolField(ImpactDetectorIsIndestructibleField, entry.ImpactDetector, false))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Rebuilds the protected set at most once per interval (floored at 0.05 seconds) and only
        /// on merge ticks, so SelectWinner may see state up to one interval old. Clearing first
        /// makes targets that are no longer protected drop out at the next refresh.
        /// </summary>
        private void RefreshIndestructibleTargetCacheIfNeeded()
        {
            if (Time.time < nextIndestructibleTargetCacheRefreshTime)
            {
                return;
            }

            nextIndestructibleTargetCacheRefreshTime = Time.time + Mathf.Max(0.05f, indestructibleTargetCacheInterval.Value);
            indestructibleTargets.Clear();
            CacheIndestructibleOrbTargets();
            CacheIndestructibleDroneTargets();
        }

        /// <summary>
        /// Collects every PhysGrabObject in objectAffected of each active ItemOrb whose
        /// ItemOrbIndestructible component is active in the hierarchy. The ItemOrb comes from the
        /// itemOrb field or, failing that, from a component on the same object; a reflection error
        /// skips only that item.
        /// </summary>
        private void CacheIndestructibleOrbTargets()
        {
            if (itemOrbIndestructibleType == null || itemOrbType == null || itemOrbItemActiveField == null || itemOrbObjectAffectedField == null)
            {
                return;
            }

            UnityEngine.Object[] found = FindObjectsOfType(itemOrbIndestructibleType);
            for (int i = 0; i < found.Length; i++)
            {
                Component comp = found[i] as Component;
                if (comp == null || !comp.gameObject.activeInHierarchy)
                {
                    continue;
                }

                object itemOrbObject = null;

                try
                {
                    if (itemOrbIndestructibleItemOrbField != null)
                    {
                        itemOrbObject = itemOrbIndestructibleItemOrbField.GetValue(comp);
                    }

                    if (itemOrbObject == null)
                    {
                        itemOrbObject = comp.GetComponent(itemOrbType);
                    }
                }
                catch
                {
                    itemOrbObject = null;
                }

                if (itemOrbObject == null)
                {
                    continue;
                }

                try
                {
                    object active = itemOrbItemActiveField.GetValue(itemOrbObject);
                    // Anything but a boxed true, including a field of another type, skips this
                    // item.
                    if (!(active is bool) || !((bool)active))
                    {
                        continue;
                    }

                    // objectAffected only has to be enumerable; elements that are not
                    // PhysGrabObject are ignored.
                    System.Collections.IEnumerable enumerable = itemOrbObjectAffectedField.GetValue(itemOrbObject) as System.Collections.IEnumerable;
                    if (enumerable == null)
                    {
                        continue;
                    }

                    foreach (object item in enumerable)
                    {
                        PhysGrabObject physObj = item as PhysGrabObject;
                        if (physObj != null)
                        {
                            indestructibleTargets.Add(physObj);
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Same pattern for drones: a drone counts only when both itemActivated and magnetActive
        /// read true, and then only its single magnetTargetPhysGrabObject is added.
        /// </summary>
        private void CacheIndestructibleDroneTargets()
        {
            if (itemDroneIndestructibleType == null || itemDroneType == null ||
                itemDroneItemActivatedField == null || itemDroneMagnetActiveField == null ||
                itemDroneMagnetTargetPhysGrabObjectField == null)
            {
                return;
            }

            UnityEngine.Object[] found = FindObjectsOfType(itemDroneIndestructibleType);
            for (int i = 0; i < found.Length; i++)
            {
                Component comp = found[i] as Component;
                if (comp == null || !comp.gameObject.activeInHierarchy)
                {
                    continue;
                }

                object drone = null;

                try
                {
                    if (itemDroneIndestructibleItemDroneField != null)
                    {
                        drone = itemDroneIndestructibleItemDroneField.GetValue(comp);
                    }

                    if (drone == null)
                    {
                        drone = comp.GetComponent(itemDroneType);
                    }
                }
                catch
                {
                    drone = null;
                }

                if (drone == null)
                {
                    continue;
                }

                try
                {
                    object activated = itemDroneItemActivatedField.GetValue(drone);
                    object magnetActive = itemDroneMagnetActiveField.GetValue(drone);

                    if (!(activated is bool) || !((bool)activated))
                    {
                        continue;
                    }

                    if (!(magnetActive is bool) || !((bool)magnetActive))
                    {
                        continue;
                    }

                    PhysGrabObject physObj = itemDroneMagnetTargetPhysGrabObjectField.GetValue(drone) as PhysGrabObject;
                    if (physObj != null)
                    {
                        indestructibleTargets.Add(physObj);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Writes the value on the host first, then in multiplayer sends DollarValueSetRPC with
        /// RpcTarget.AllBuffered so every player receives it, including the host and players who
        /// join later. Without a PhotonView only the host's copy changes.
        /// </summary>
        private void ApplyMergedValue(OrbEntry winner, int mergedValue)
        {
            float value = Mathf.Max(0, mergedValue);
            SetDollarValuesLocal(winner.ValuableObject, value);

            if (SemiFunc.IsMultiplayer())
            {
                PhotonView photonView = winner.PhotonView;
                if (photonView != null)
                {
                    photonView.RPC("DollarValueSetRPC", RpcTarget.AllBuffered, value);
                }
            }
        }

        /// <summary>
        /// Re-arms the game's own enemy-orb protection on the orb: sets destroyDisable, a 0.1
        /// second indestructibleSpawnTimer and OverrideIndestructible(0.1f), restarts
        /// indestructibleTimer at 5 with its lerp at 0, and reapplies the indestructible fresnel
        /// look. The merge path passes true to start the electricity visual; cap-blocked pairs pass
        /// false, which clears any electricity timers. Errors are logged and swallowed, so the
        /// calling merge goes on.
        /// </summary>
        private void ReapplyVanillaEnemyOrbInvincibility(OrbEntry orb, bool allowElectricityEffect)
        {
            try
            {
                if (orb == null || orb.EnemyValuable == null || orb.ImpactDetector == null)
                {
                    return;
                }

                EnemyValuable enemyValuable = orb.EnemyValuable;
                PhysGrabObjectImpactDetector impactDetector = orb.ImpactDetector;

                impactDetector.destroyDisable = true;
                SetImpactDetectorIndestructibleSpawnTimer(impactDetector, 0.1f);

                if (orb.PhysGrabObject != null)
                {
                    orb.PhysGrabObject.OverrideIndestructible(0.1f);
                }

                if (EnemyValuableIndestructibleTimerField != null)
                {
                    EnemyValuableIndestructibleTimerField.SetValue(enemyValuable, 5f);
                }

                if (EnemyValuableIndestructibleLerpField != null)
                {
                    EnemyValuableIndestructibleLerpField.SetValue(enemyValuable, 0f);
                }

                ApplyEnemyOrbIndestructibleVisuals(enemyValuable);

                if (allowElectricityEffect)
                {
                    BeginInvincibilityElectricityEffect(orb);
                }
                else
                {
                    orb.InvincibilityEffectEndTime = 0f;
                    orb.NextInvincibilityEffectRefreshTime = 0f;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("ReapplyVanillaEnemyOrbInvincibility failed\n" + e);
            }
        }

        /// <summary>
        /// The electricity window is 5 seconds, the same as the indestructibleTimer value set
        /// above; the first effect is created at once and UpdateInvincibilityElectricityEffects
        /// repeats it. With the option off both times are zeroed, so no refresh happens.
        /// </summary>
        private void BeginInvincibilityElectricityEffect(OrbEntry winner)
        {
            if (!playInvincibilityElectricityEffect.Value)
            {
                if (winner != null)
                {
                    winner.InvincibilityEffectEndTime = 0f;
                    winner.NextInvincibilityEffectRefreshTime = 0f;
                }
                return;
            }

            if (winner == null)
            {
                return;
            }

            winner.InvincibilityEffectEndTime = Time.time + 5f;
            winner.NextInvincibilityEffectRefreshTime = 0f;

            RefreshInvincibilityElectricityEffect(winner);
        }

        /// <summary>
        /// Re-creates the effect for each entry whose window is still open and whose refresh time
        /// has come; a 5 second window with 2.4 second spacing gives three calls, at 0, 2.4 and 4.8
        /// seconds after the merge. Turning the option off stops refreshes but leaves the stored
        /// times.
        /// </summary>
        private void UpdateInvincibilityElectricityEffects()
        {
            if (!playInvincibilityElectricityEffect.Value)
            {
                return;
            }

            foreach (OrbEntry entry in trackedOrbs.Values)
            {
                if (entry == null)
                {
                    continue;
                }

                if (entry.InvincibilityEffectEndTime <= Time.time)
                {
                    continue;
                }

                if (entry.NextInvincibilityEffectRefreshTime > Time.time)
                {
                    continue;
                }

                RefreshInvincibilityElectricityEffect(entry);
            }
        }

        /// <summary>
        /// Skips invalid orbs; the next refresh time is set only after DeathPitEffectCreate
        /// returns, so a call that throws is tried again on the next frame while the window is
        /// open.
        /// </summary>
        private void RefreshInvincibilityElectricityEffect(OrbEntry entry)
        {
            try
            {
                if (!IsEntryValid(entry) || entry.PhysGrabObject == null)
                {
                    return;
                }

                entry.PhysGrabObject.DeathPitEffectCreate();
                entry.NextInvincibilityEffectRefreshTime = Time.time + 2.4f;
            }
            catch (Exception e)
            {
                Logger.LogError("RefreshInvincibilityElectricityEffect failed\n" + e);
            }
        }

        /// <summary>
        /// Negative seconds are raised to 0 before writing.
        /// </summary>
        private static void SetImpactDetectorIndestructibleSpawnTimer(PhysGrabObjectImpactDetector impactDetector, float seconds)
        {
            if (impactDetector == null || ImpactDetectorIndestructibleSpawnTimerField == null)
            {
                return;
            }

            ImpactDetectorIndestructibleSpawnTimerField.SetValue(impactDetector, Mathf.Max(0f, seconds));
        }

        /// <summary>
        /// Copies the EnemyValuable's own indestructible fresnel power and colour onto its outer
        /// material; the shader property ids are looked up on each call.
        /// </summary>
        private static void ApplyEnemyOrbIndestructibleVisuals(EnemyValuable enemyValuable)
        {
            if (enemyValuable == null)
            {
                return;
            }

            Material material = GetEnemyOrbOuterMaterial(enemyValuable);
            if (material == null)
            {
                return;
            }

            int fresnelPowerId = Shader.PropertyToID("_FresnelPower");
            int fresnelColorId = Shader.PropertyToID("_FresnelColor");

            material.SetFloat(fresnelPowerId, enemyValuable.fresnelPowerIndestructible);
            material.SetColor(fresnelColorId, enemyValuable.fresnelColorIndestructible);
        }

        /// <summary>
        /// Prefers the material already stored in the private outerMaterial field; otherwise it
        /// takes outerMeshRenderer.material, which in Unity gives the renderer its own material
        /// instance. That instance is stored back into the field, so later calls reuse it.
        /// </summary>
        private static Material GetEnemyOrbOuterMaterial(EnemyValuable enemyValuable)
        {
            if (enemyValuable == null)
            {
                return null;
            }

            if (EnemyValuableOuterMaterialField != null)
            {
                Material cached = EnemyValuableOuterMaterialField.GetValue(enemyValuable) as Material;
                if (cached != null)
                {
                    return cached;
                }
            }

            if (enemyValuable.outerMeshRenderer == null)
            {
                return null;
            }

            Material material = enemyValuable.outerMeshRenderer.material;
            if (material != null && EnemyValuableOuterMaterialField != null)
            {
                EnemyValuableOuterMaterialField.SetValue(enemyValuable, material);
            }

            return material;
        }

        /// <summary>
        /// Only the local copy is changed; no RPC is sent because the loser is destroyed right
        /// after.
        /// </summary>
        private void ZeroOutLocalValue(OrbEntry loser)
        {
            SetDollarValuesLocal(loser.ValuableObject, 0f);
        }

        /// <summary>
        /// Takes the loser out of RoundDirector.dollarHaulList when both exist; a failure is logged
        /// and does not stop the merge.
        /// </summary>
        private void RemoveLoserFromDollarHaulList(OrbEntry loser)
        {
            if (loser == null || loser.GameObject == null)
            {
                return;
            }

            try
            {
                if (RoundDirector.instance != null && RoundDirector.instance.dollarHaulList != null)
                {
                    RoundDirector.instance.dollarHaulList.Remove(loser.GameObject);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("RemoveLoserFromDollarHaulList failed\n" + e);
            }
        }

        /// <summary>
        /// In multiplayer the loser goes through PhotonNetwork.Destroy, so its removal reaches
        /// every client; in single player a plain Destroy is used.
        /// </summary>
        private void DestroyLoser(OrbEntry loser)
        {
            if (SemiFunc.IsMultiplayer())
            {
                if (loser.GameObject != null)
                {
                    PhotonNetwork.Destroy(loser.GameObject);
                }
            }
            else
            {
                if (loser.GameObject != null)
                {
                    Destroy(loser.GameObject);
                }
            }
        }

        /// <summary>
        /// Returns 0, meaning unlimited, when the entry was never bound.
        /// </summary>
        private int GetConfiguredMaxOrbValue()
        {
            if (maxOrbValue == null)
            {
                return 0;
            }

            return Mathf.Max(0, maxOrbValue.Value);
        }

        /// <summary>
        /// A pair is blocked when either orb already meets the cap or the sum exceeds it. E.g. with
        /// max 1000: 600 + 500 = 1100 is blocked, 600 + 400 = 1000 is allowed, and 1000 + 0 is
        /// blocked because the first already equals the cap.
        /// </summary>
        private bool IsMergeBlockedByMaxValue(int firstValue, int secondValue, int mergedValue)
        {
            int max = GetConfiguredMaxOrbValue();
            if (max <= 0)
            {
                return false;
            }

            if (firstValue >= max || secondValue >= max)
            {
                return true;
            }

            return mergedValue > max;
        }

        private int GetConfiguredMaxOrbMergeCount()
        {
            if (maxOrbMergeCount == null)
            {
                return 0;
            }

            return Mathf.Max(0, maxOrbMergeCount.Value);
        }

        /// <summary>
        /// Same rule for merge counts. E.g. with max 2: counts 1 and 1 give 2, allowed; counts 1
        /// and 0 give 2, allowed; counts 2 and 0 are blocked because the first has already reached
        /// 2.
        /// </summary>
        private bool IsMergeBlockedByMaxMergeCount(int firstMergeCount, int secondMergeCount, int mergedCount)
        {
            int max = GetConfiguredMaxOrbMergeCount();
            if (max <= 0)
            {
                return false;
            }

            if (firstMergeCount >= max || secondMergeCount >= max)
            {
                return true;
            }

            return mergedCount > max;
        }

        /// <summary>
        /// Both orbs get the protection without electricity and share one cooldown end; e.g. at
        /// Time.time 30 with the default 0.05, neither is ready before 30.05.
        /// </summary>
        private void ApplyBlockedInvincibility(OrbEntry first, OrbEntry second)
        {
            try
            {
                ReapplyVanillaEnemyOrbInvincibility(first, false);
                ReapplyVanillaEnemyOrbInvincibility(second, false);

                float cooldownUntil = Time.time + Mathf.Max(0f, remergeCooldown.Value);
                if (first != null)
                {
                    first.NextMergeAllowedTime = cooldownUntil;
                }

                if (second != null)
                {
                    second.NextMergeAllowedTime = cooldownUntil;
                }
            }
            catch (Exception e)
            {
                Logger.LogError("ApplyBlockedInvincibility failed\n" + e);
            }
        }

        /// <summary>
        /// Counts an orb as held when any player is in playerGrabbing or either grab flag is set.
        /// </summary>
        private static bool IsHeldByAnyPlayer(OrbEntry entry)
        {
            if (entry == null || entry.PhysGrabObject == null)
            {
                return false;
            }

            PhysGrabObject physGrabObject = entry.PhysGrabObject;

            if (physGrabObject.playerGrabbing != null && physGrabObject.playerGrabbing.Count > 0)
            {
                return true;
            }

            if (physGrabObject.grabbed || physGrabObject.grabbedLocal)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Three checks, each costlier than the last, returning false early: bounding-sphere
        /// distance, then axis-aligned bounds grown by the skin, then per-collider closest points.
        /// E.g. radii 0.3 and 0.25 with the default skin 0.02 give a limit of 0.57, so centres 0.6
        /// apart are rejected before any collider query.
        /// </summary>
        private bool AreOrbsTouchingFallback(OrbEntry first, OrbEntry second)
        {
            first.UpdateCachedBounds();
            second.UpdateCachedBounds();

            if (!first.HasCachedBounds || !second.HasCachedBounds)
            {
                return false;
            }

            float skin = Mathf.Max(0.001f, contactSkin.Value);
            float maxDistance = first.CachedRadius + second.CachedRadius + skin;
            if ((first.CachedBounds.center - second.CachedBounds.center).sqrMagnitude > maxDistance * maxDistance)
            {
                return false;
            }

            Bounds expandedFirst = first.CachedBounds;
            Bounds expandedSecond = second.CachedBounds;
            // Bounds.Expand grows the total size, so adding skin * 2 moves each face outward by
            // skin.
            expandedFirst.Expand(skin * 2f);
            expandedSecond.Expand(skin * 2f);

            if (!expandedFirst.Intersects(expandedSecond))
            {
                return false;
            }

            return AreEntryCollidersCloseEnough(first, second, skin);
        }

        /// <summary>
        /// True as soon as any usable collider of the first orb is within skin of any usable
        /// collider of the second.
        /// </summary>
        private static bool AreEntryCollidersCloseEnough(OrbEntry first, OrbEntry second, float skin)
        {
            for (int i = 0; i < first.Colliders.Count; i++)
            {
                Collider firstCollider = first.Colliders[i];
                if (!IsColliderUsable(firstCollider))
                {
                    continue;
                }

                for (int j = 0; j < second.Colliders.Count; j++)
                {
                    Collider secondCollider = second.Colliders[j];
                    if (!IsColliderUsable(secondCollider))
                    {
                        continue;
                    }

                    if (AreCollidersCloseEnough(firstCollider, secondCollider, skin))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Ready means valid, not in a merge, past the arm delay since registration and past the
        /// re-merge cooldown. E.g. an orb registered at 10.0 with the default 0.2 delay cannot
        /// merge before 10.2.
        /// </summary>
        private bool IsEntryReady(OrbEntry entry)
        {
            if (!IsEntryValid(entry))
            {
                return false;
            }

            if (busyOrbIds.Contains(entry.Id))
            {
                return false;
            }

            if (Time.time < entry.RegisteredTime + Mathf.Max(0f, mergeArmDelay.Value))
            {
                return false;
            }

            if (Time.time < entry.NextMergeAllowedTime)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Also refills an empty collider list, so an orb whose colliders were unusable at
        /// registration becomes valid once they are usable; an orb with no usable collider is
        /// invalid and is removed by CleanupTrackedOrbs.
        /// </summary>
        private bool IsEntryValid(OrbEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            if (entry.EnemyValuable == null || entry.GameObject == null || entry.ValuableObject == null || entry.PhysGrabObject == null)
            {
                return false;
            }

            if (!entry.GameObject.scene.IsValid())
            {
                return false;
            }

            if (!entry.GameObject.activeInHierarchy)
            {
                return false;
            }

            if (entry.PhysGrabObject.dead)
            {
                return false;
            }

            if (entry.Colliders == null || entry.Colliders.Count == 0)
            {
                entry.RefreshColliders();
            }

            return entry.Colliders != null && entry.Colliders.Count > 0;
        }

        /// <summary>
        /// Checks presence only: a non-null orb in a valid scene with ValuableObject and
        /// PhysGrabObject on the same object. Activity, death and colliders are left to
        /// IsEntryValid.
        /// </summary>
        private bool CanTrackEnemyOrb(EnemyValuable enemyValuable)
        {
            if (enemyValuable == null)
            {
                return false;
            }

            if (enemyValuable.gameObject == null)
            {
                return false;
            }

            if (!enemyValuable.gameObject.scene.IsValid())
            {
                return false;
            }

            if (enemyValuable.GetComponent<ValuableObject>() == null)
            {
                return false;
            }

            if (enemyValuable.GetComponent<PhysGrabObject>() == null)
            {
                return false;
            }

            return true;
        }

        private void PlayMergeEffects(OrbEntry winner, Vector3 mergeEffectPosition)
        {
            if (playNetworkMergeEffect.Value)
            {
                PlayNetworkVisibleMergeEffect(winner, mergeEffectPosition);
            }
        }

        /// <summary>
        /// In multiplayer the impact effect goes to all players as ImpactEffectRPC on the winner's
        /// PhotonView; in single player AssetManager plays it directly. Either way it returns
        /// without an effect when the winner has no PhotonView or impact detector.
        /// </summary>
        private void PlayNetworkVisibleMergeEffect(OrbEntry winner, Vector3 mergeEffectPosition)
        {
            try
            {
                if (winner == null || winner.PhotonView == null || winner.ImpactDetector == null)
                {
                    return;
                }

                if (SemiFunc.IsMultiplayer())
                {
                    winner.PhotonView.RPC("ImpactEffectRPC", RpcTarget.All, mergeEffectPosition);
                    return;
                }

                if (AssetManager.instance != null)
                {
                    AssetManager.instance.PhysImpactEffect(mergeEffectPosition);
                }
            }
            catch (Exception e)
            {
                Logger.LogError("PlayNetworkVisibleMergeEffect failed\n" + e);
            }
        }

        /// <summary>
        /// Uses the midpoint of the nearest collider points when any usable pair exists, else the
        /// midpoint of the two PhysGrabObject centre points, else of the transforms, else the
        /// origin.
        /// </summary>
        private Vector3 GetMergeEffectPosition(OrbEntry first, OrbEntry second)
        {
            if (TryGetClosestPointsBetweenEntries(first, second, out Vector3 firstPoint, out Vector3 secondPoint))
            {
                return (firstPoint + secondPoint) * 0.5f;
            }

            if (first != null && second != null && first.PhysGrabObject != null && second.PhysGrabObject != null)
            {
                return (first.PhysGrabObject.centerPoint + second.PhysGrabObject.centerPoint) * 0.5f;
            }

            if (first != null && second != null && first.GameObject != null && second.GameObject != null)
            {
                return (first.GameObject.transform.position + second.GameObject.transform.position) * 0.5f;
            }

            return Vector3.zero;
        }

        /// <summary>
        /// Tries every usable collider pair and keeps the one whose approximate closest points are
        /// nearest; returns false when either side has no usable collider.
        /// </summary>
        private static bool TryGetClosestPointsBetweenEntries(OrbEntry first, OrbEntry second, out Vector3 firstPoint, out Vector3 secondPoint)
        {
            firstPoint = Vector3.zero;
            secondPoint = Vector3.zero;

            if (first == null || second == null)
            {
                return false;
            }

            float bestSqrDistance = float.MaxValue;
            bool found = false;

            for (int f = 0; f < first.Colliders.Count; f++)
            {
                Collider firstCollider = first.Colliders[f];
                if (!IsColliderUsable(firstCollider))
                {
                    continue;
                }

                for (int s = 0; s < second.Colliders.Count; s++)
                {
                    Collider secondCollider = second.Colliders[s];
                    if (!IsColliderUsable(secondCollider))
                    {
                        continue;
                    }

                    // Approximation: the point on the first collider nearest the second's bounds
                    // centre, then the point on the second nearest to that; this is not an exact
                    // minimum distance between the shapes.
                    Vector3 closestOnFirst = firstCollider.ClosestPoint(secondCollider.bounds.center);
                    Vector3 closestOnSecond = secondCollider.ClosestPoint(closestOnFirst);
                    float sqrDistance = (closestOnFirst - closestOnSecond).sqrMagnitude;

                    if (!found || sqrDistance < bestSqrDistance)
                    {
                        bestSqrDistance = sqrDistance;
                        firstPoint = closestOnFirst;
                        secondPoint = closestOnSecond;
                        found = true;
                    }
                }
            }

            return found;
        }

        private void LogInfo(string message)
        {
            Logger.LogInfo(message);
        }

        /// <summary>
        /// Debug lines are written at Info level, and only while DebugLog is enabled.
        /// </summary>
        private void LogDebug(string message)
        {
            if (debugLog.Value)
            {
                Logger.LogInfo(message);
            }
        }

        /// <summary>
        /// Tries the collided GameObject itself, then the parents of its transform, then the
        /// parents of the specific collider, because a collider can sit on a child of the object
        /// that carries the detector.
        /// </summary>
        private static PhysGrabObjectImpactDetector GetImpactDetectorFromCollision(Collision collision)
        {
            if (collision == null)
            {
                return null;
            }

            if (collision.gameObject != null)
            {
                PhysGrabObjectImpactDetector detector = collision.gameObject.GetComponent<PhysGrabObjectImpactDetector>();
                if (detector != null)
                {
                    return detector;
                }
            }

            if (collision.transform != null)
            {
                PhysGrabObjectImpactDetector detector = collision.transform.GetComponentInParent<PhysGrabObjectImpactDetector>();
                if (detector != null)
                {
                    return detector;
                }
            }

            if (collision.collider != null)
            {
                PhysGrabObjectImpactDetector detector = collision.collider.GetComponentInParent<PhysGrabObjectImpactDetector>();
                if (detector != null)
                {
                    return detector;
                }
            }

            return null;
        }

        /// <summary>
        /// Looks on the detector's own object first, then up the hierarchy.
        /// </summary>
        private static EnemyValuable GetEnemyValuableFromDetector(PhysGrabObjectImpactDetector detector)
        {
            if (detector == null)
            {
                return null;
            }

            EnemyValuable own = detector.GetComponent<EnemyValuable>();
            if (own != null)
            {
                return own;
            }

            return detector.GetComponentInParent<EnemyValuable>();
        }

        /// <summary>
        /// Uses the same two-step closest-point approximation and compares against skin squared to
        /// avoid a square root; e.g. skin 0.02 accepts points up to 0.02 apart, a squared distance
        /// of 0.0004.
        /// </summary>
        private static bool AreCollidersCloseEnough(Collider firstCollider, Collider secondCollider, float skin)
        {
            Vector3 closestOnFirst = firstCollider.ClosestPoint(secondCollider.bounds.center);
            Vector3 closestOnSecond = secondCollider.ClosestPoint(closestOnFirst);
            return (closestOnFirst - closestOnSecond).sqrMagnitude <= skin * skin;
        }

        /// <summary>
        /// Unions the world-space bounds of usable colliders, starting from the first usable one
        /// rather than default(Bounds) so the origin is never pulled in; returns false when none is
        /// usable.
        /// </summary>
        private static bool TryGetCombinedBounds(List<Collider> colliders, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool initialized = false;

            for (int i = 0; i < colliders.Count; i++)
            {
                Collider collider = colliders[i];
                if (!IsColliderUsable(collider))
                {
                    continue;
                }

                if (!initialized)
                {
                    bounds = collider.bounds;
                    initialized = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            return initialized;
        }

        /// <summary>
        /// Triggers, disabled colliders and colliders on inactive objects are excluded everywhere
        /// colliders are used.
        /// </summary>
        private static bool IsColliderUsable(Collider collider)
        {
            return collider != null && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Returns defaultValue for a null field or instance, a non-bool value, or a reflection
        /// error.
        /// </summary>
        private static bool GetBoolField(FieldInfo fieldInfo, object instance, bool defaultValue)
        {
            if (fieldInfo == null || instance == null)
            {
                return defaultValue;
            }

            try
            {
                object value = fieldInfo.GetValue(instance);
                if (value is bool)
                {
                    return (bool)value;
                }
            }
            catch
            {
                return defaultValue;
            }

            return defaultValue;
        }

        /// <summary>
        /// Reads the private dollarValueCurrent and converts any boxed numeric type to float;
        /// returns 0 when it cannot be read.
        /// </summary>
        private static float GetDollarValueCurrent(ValuableObject valuableObject)
        {
            if (valuableObject == null || ValuableCurrentField == null)
            {
                return 0f;
            }

            object value = ValuableCurrentField.GetValue(valuableObject);
            if (value == null)
            {
                return 0f;
            }

            return Convert.ToSingle(value);
        }

        /// <summary>
        /// Writes the same value into original and current and marks the value as set, on this
        /// machine only; ApplyMergedValue adds the RPC for other players.
        /// </summary>
        private static void SetDollarValuesLocal(ValuableObject valuableObject, float value)
        {
            if (valuableObject == null)
            {
                return;
            }

            if (ValuableOriginalField != null)
            {
                ValuableOriginalField.SetValue(valuableObject, value);
            }

            if (ValuableCurrentField != null)
            {
                ValuableCurrentField.SetValue(valuableObject, value);
            }

            if (ValuableSetField != null)
            {
                ValuableSetField.SetValue(valuableObject, true);
            }
        }

        /// <summary>
        /// Per-orb tracking record. Component references, Id and RegisteredTime are fixed at
        /// creation; MergeCount, the timing fields, the colliders and the cached bounds are updated
        /// by the plugin over the entry's life.
        /// </summary>
        private sealed class OrbEntry
        {
            public readonly EnemyValuable EnemyValuable;
            public readonly ValuableObject ValuableObject;
            public readonly PhysGrabObject PhysGrabObject;
            public readonly PhysGrabObjectImpactDetector ImpactDetector;
            public readonly PhotonView PhotonView;
            public readonly GameObject GameObject;
            public readonly int Id;
            public readonly int SortToken;
            public readonly float RegisteredTime;
            public readonly List<Collider> Colliders = new List<Collider>();
            public int MergeCount;
            public float NextMergeAllowedTime;
            public float InvincibilityEffectEndTime;
            public float NextInvincibilityEffectRefreshTime;
            public Bounds CachedBounds;
            public bool HasCachedBounds;
            public float CachedRadius;

            private OrbEntry(EnemyValuable enemyValuable)
            {
                EnemyValuable = enemyValuable;
                GameObject = enemyValuable.gameObject;
                ValuableObject = enemyValuable.GetComponent<ValuableObject>();
                PhysGrabObject = enemyValuable.GetComponent<PhysGrabObject>();
                ImpactDetector = enemyValuable.GetComponent<PhysGrabObjectImpactDetector>();
                PhotonView = enemyValuable.GetComponent<PhotonView>();
                // A positive network ViewID is used so the id matches across machines; otherwise
                // the local GameObject instance id is used.
                Id = PhotonView != null && PhotonView.ViewID > 0 ? PhotonView.ViewID : GameObject.GetInstanceID();
                SortToken = Id;
                RegisteredTime = Time.time;
                MergeCount = 0;
                NextMergeAllowedTime = 0f;
                InvincibilityEffectEndTime = 0f;
                NextInvincibilityEffectRefreshTime = 0f;
                CachedBounds = default(Bounds);
                HasCachedBounds = false;
                CachedRadius = 0f;
                // Colliders are collected before bounds because UpdateCachedBounds reads the
                // collider list.
                RefreshColliders();
                UpdateCachedBounds();
            }

            /// <summary>
            /// Returns null rather than an entry without the value and physics components, which
            /// IsEntryValid and TryMerge both rely on.
            /// </summary>
            public static OrbEntry Create(EnemyValuable enemyValuable)
            {
                if (enemyValuable == null)
                {
                    return null;
                }

                ValuableObject valuableObject = enemyValuable.GetComponent<ValuableObject>();
                PhysGrabObject physGrabObject = enemyValuable.GetComponent<PhysGrabObject>();
                if (valuableObject == null || physGrabObject == null)
                {
                    return null;
                }

                return new OrbEntry(enemyValuable);
            }

            /// <summary>
            /// Searches inactive children too, but IsColliderUsable keeps only enabled, non-trigger
            /// colliders on active objects.
            /// </summary>
            public void RefreshColliders()
            {
                Colliders.Clear();

                if (GameObject == null)
                {
                    return;
                }

                Collider[] found = GameObject.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < found.Length; i++)
                {
                    Collider collider = found[i];
                    if (IsColliderUsable(collider))
                    {
                        Colliders.Add(collider);
                    }
                }
            }

            /// <summary>
            /// CachedRadius is the half-diagonal of the combined box, so a sphere of that radius
            /// around the box centre encloses every collider; e.g. extents (0.2, 0.2, 0.1) give a
            /// radius of 0.3.
            /// </summary>
            public void UpdateCachedBounds()
            {
                HasCachedBounds = TryGetCombinedBounds(Colliders, out Bounds bounds);

                if (!HasCachedBounds)
                {
                    CachedBounds = default(Bounds);
                    CachedRadius = 0f;
                    return;
                }

                CachedBounds = bounds;
                CachedRadius = bounds.extents.magnitude;
            }

            public string Describe()
            {
                string objectName = GameObject != null ? GameObject.name : "null";
                return objectName + "#" + Id + "(mergeCount=" + MergeCount + ")";
            }
        }

        /// <summary>
        /// Queue item holding the ids as reported plus the precomputed key, so the key can be
        /// removed from pendingPairKeys at dequeue without being rebuilt.
        /// </summary>
        private struct PendingPair
        {
            public readonly int FirstId;
            public readonly int SecondId;
            public readonly ulong Key;

            public PendingPair(int firstId, int secondId, ulong key)
            {
                FirstId = firstId;
                SecondId = secondId;
                Key = key;
            }
        }

        /// <summary>
        /// Postfix on EnemyValuable.Start registers each orb as it starts; it runs on every
        /// machine, but only the host's Update ever processes the entries.
        /// </summary>
        [HarmonyPatch(typeof(EnemyValuable), "Start")]
        private static class EnemyValuableStartPatch
        {
            private static void Postfix(EnemyValuable __instance)
            {
                EnemyOrbMergePlugin plugin = EnemyOrbMergePlugin.Instance;
                if (plugin == null)
                {
                    return;
                }

                plugin.RegisterEnemyOrb(__instance);
            }
        }

        /// <summary>
        /// Prefix on OnCollisionStay: returning false skips the original method for this one
        /// contact, which happens only for orb-to-orb contacts on the host; every other contact
        /// runs the vanilla code.
        /// </summary>
        [HarmonyPatch(typeof(PhysGrabObjectImpactDetector), "OnCollisionStay")]
        private static class PhysGrabObjectImpactDetectorOnCollisionStayPatch
        {
            private static bool Prefix(PhysGrabObjectImpactDetector __instance, Collision collision)
            {
                EnemyOrbMergePlugin plugin = EnemyOrbMergePlugin.Instance;
                if (plugin == null)
                {
                    return true;
                }

                if (plugin.ShouldIgnoreOrbToOrbBreak(__instance, collision))
                {
                    plugin.LogDebug("Queued orb-to-orb merge pair");
                    return false;
                }

                return true;
            }
        }
    }
}
