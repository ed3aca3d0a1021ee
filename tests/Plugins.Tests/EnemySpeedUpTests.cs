/*
 * EnemySpeedUp's jobs (load, move speed, attack move speed, exclusion, damage rage, animation
 * and effects, timer acceleration, late spawn, live reload, logging), then the rules they rest on: no
 * compounding on re-apply, exclusion by exact type or GameObject name, the master-client rule, the
 * damage-rage factor and the debounced reload. The first late-spawn pass runs 2 s after load.
 */
using System.IO;
using System.Linq;
using EnemySpeedUp;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Plugins.Tests
{
    public class EnemySpeedUpTests
    {
        private const string Guid = EnemySpeedUpV2_AllVisuals.PluginGuid;
        /// <summary>
        /// 125 frames; the tests take a frame as 1/60 s (see the FirstPass / 60f timer checks), so
        /// this is about 2.08 s, just past the first late-spawn pass.
        /// </summary>
        private const int FirstPass = 125;
        /// <summary>
        /// 16 frames are about 0.27 s; the burst test shows that 14 frames after the last edit are
        /// not enough for the quarter-second reload wait and that 16 are.
        /// </summary>
        private const int Debounce = 16;

        /// <summary>
        /// When config is given, it is written to the plugin's file before loading, so the plugin
        /// binds those values; with null nothing is written first.
        /// </summary>
        private static EnemySpeedUpV2_AllVisuals Load(World world, string config = null)
        {
            if (config != null)
            {
                World.WriteConfig(Guid, config);
            }

            return world.Load<EnemySpeedUpV2_AllVisuals>();
        }

        private static EnemyNavMeshAgent Nav(GameObject enemy) => enemy.GetComponent<EnemyNavMeshAgent>();

        private static EnemyRigidbody Rb(GameObject enemy) => enemy.GetComponent<EnemyRigidbody>();

        /// <summary>
        /// Names matter because exclusion and the per-enemy log lines go by the GameObject name.
        /// </summary>
        private static GameObject Walker(string name) => Level.BuildWalker(name, Vector3.zero);

        /// <summary>
        /// Writing BoxedValue changes a live entry, but the effect only shows after the debounced
        /// reload, so the tests follow each call with Debounce frames before checking.
        /// </summary>
        private static void Set(EnemySpeedUpV2_AllVisuals plugin, string section, string key, object value) =>
            plugin.Config[section, key].BoxedValue = value;

        /// <summary>
        /// Counts matching lines, so a message logged once can be told from one logged twice or
        /// held back.
        /// </summary>
        private static int Count(World world, string text) => world.Logs.Count(l => l.Contains(text));

        [Fact]
        public void S1_LoadBindsPatchesCachesStartsPassAndUnloads()
        {
            using World world = new World();
            // The spaces around the comma are trimmed: the cached names come out as exactly Brute
            // and Runner.
            EnemySpeedUpV2_AllVisuals plugin = Load(world, "[Move]\nNavMoveMultiplier = 3\n[Exclude]\nExcludedEnemies = Brute , Runner\n");

            Assert.Equal(3f, EnemySpeedUpConfig.NavMoveMultiplier.Value);
            // Keys absent from the written text still appear in the file, so binding writes out
            // the defaults, here false for timer acceleration and Anim for damage rage.
            string file = File.ReadAllText(World.ConfigPath(Guid));
            Assert.Contains("EnableAttackIntervalAcceleration = false", file);
            Assert.Contains("DamageRageAffects = Anim", file);
            // The three lookups cover a plain patch, a transpiler and a postfix, each owned by the
            // plugin's id.
            Assert.Contains(Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyNavMeshAgent), "OverrideAgent")).Owners);
            Assert.Contains(Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyBeamerAnim), "Update")).Transpilers.Select(p => p.owner));
            Assert.Contains(Guid, Harmony.GetPatchInfo(AccessTools.Method(typeof(EnemyBeamer), "Update")).Postfixes.Select(p => p.owner));
            Assert.Equal(new[] { "Brute", "Runner" }, RuntimeCache.ExcludedNames.OrderBy(n => n));
            Assert.Contains(world.Logs, l => l.Contains("ZALDEDEX.EnemySpeedUp v4.0.0 loaded"));

            // Built after load, the walker is found by the pass: 3 base × 3 gives 9.
            GameObject walker = Walker("Walker");
            World.Frames(FirstPass);
            Assert.Equal(9f, Nav(walker).DefaultSpeed);

            // Destroying the plugin's object removes its patches and stops the passes, so a walker
            // built afterwards keeps its base 3 through another FirstPass frames.
            Object.Destroy(plugin.gameObject);
            Assert.False(World.IsPatchedBy(Guid));
            GameObject later = Walker("Later");
            World.Frames(FirstPass);
            Assert.Equal(3f, Nav(later).DefaultSpeed);
        }

        [Fact]
        public void S2_MoveSpeedsScaleFromOriginalsOnce()
        {
            using World world = new World();
            // Late-spawn passes are off, yet the walker built after load is still scaled once the
            // FirstPass frames have run.
            Load(world, "[Move]\nRbMoveMultiplier = 3\n[Runtime]\nEnableLateSpawnSupport = false\n");
            GameObject walker = Walker("Walker");

            World.Frames(FirstPass);

            // Nav uses the default 2, so speed 3 becomes 6 and acceleration 8 becomes 16; the
            // rigidbody uses 3, so idle 1 becomes 3 and chase 2 becomes 6, for position and
            // rotation alike.
            Assert.Equal(6f, Nav(walker).DefaultSpeed);
            Assert.Equal(16f, Nav(walker).DefaultAcceleration);
            EnemyRigidbody rb = Rb(walker);
            Assert.Equal(new[] { 3f, 6f, 3f, 6f }, new[] { rb.positionSpeedIdle, rb.positionSpeedChase, rb.rotationSpeedIdle, rb.rotationSpeedChase });
        }

        [Fact]
        public void S3_AttackMovesAskForScaledSpeeds()
        {
            using World world = new World();
            GameObject walker = Walker("Walker");
            // The plugin is loaded after the walker exists; the attack multipliers scale the
            // arguments of each override call rather than the stored speeds.
            Load(world, "[Move]\nNavAttackMoveMultiplier = 3\nRbAttackMoveMultiplier = 1.5\n");

            Nav(walker).OverrideAgent(4f, 10f, 1f);
            Rb(walker).OverrideFollowPosition(1f, 5f, 0.5f);
            World.Frames(1);

            // The agent gets 4 × 3 = 12 and 10 × 3 = 30; the follow call's second argument gives 5
            // × 1.5 = 7.5.
            Assert.Equal(12f, Nav(walker).speed);
            Assert.Equal(30f, Nav(walker).acceleration);
            Assert.Equal(7.5f, Rb(walker).overrideFollowPositionSpeed);
        }

        [Fact]
        public void S4_ExcludedEnemyIsLeftUntouched()
        {
            using World world = new World();
            GameObject clown = Level.BuildClown(Vector3.zero);
            GameObject walker = Walker("Walker");
            World.SetField(clown.GetComponent<EnemyBeamer>(), "laserCooldown", 3f);
            // One name excludes the whole clown: its moves, override calls, animator and beamer
            // timer all stay as built while the walker is scaled.
            Load(world, "[Exclude]\nExcludedEnemies = Clown\n[Anim]\nAnimationSpeedMultiplier = 2\n[State]\nEnableAttackIntervalAcceleration = true\n");

            World.Frames(FirstPass);
            Nav(clown).OverrideAgent(4f, 10f, 1f);
            Nav(walker).OverrideAgent(4f, 10f, 1f);

            // 3 and 2 are the built values, and 4 is the override argument passed through
            // unchanged.
            Assert.Equal(3f, Nav(clown).DefaultSpeed);
            Assert.Equal(2f, Rb(clown).positionSpeedChase);
            Assert.Equal(4f, Nav(clown).speed);
            Assert.Equal(1f, clown.GetComponentInChildren<Animator>().speed);
            // The cooldown falls only with real time: 3 − 125/60 ≈ 0.917.
            Assert.Equal(3f - FirstPass / 60f, World.GetField<float>(clown.GetComponent<EnemyBeamer>(), "laserCooldown"), 3);
            Assert.Equal(6f, Nav(walker).DefaultSpeed);
            // The walker takes the default 2 for both: 3 × 2 = 6, and the override 4 × 2 = 8.
            Assert.Equal(8f, Nav(walker).speed);
        }

        [Fact]
        public void S5_DamageRageRaisesChosenTargetsAsHealthDrops()
        {
            using World world = new World();
            GameObject clown = Level.BuildClown(Vector3.zero);
            GameObject walker = Walker("Walker");
            // MoveRb is left out of the targets, so the walker's rigidbody chase stays at 2 × 2 =
            // 4 while the nav and animator speeds rise.
            Load(world, "[DamageRage]\nDamageRageAffects = MoveNav, Anim\nDamageRageMaxMultiplier = 3\n");

            World.Frames(FirstPass);
            Assert.Equal(6f, Nav(walker).DefaultSpeed);
            // At full health the factor is 1, so the clown's animator stays at 1.
            Assert.Equal(1f, clown.GetComponentInChildren<Animator>().speed);

            // Health 25 of 100: rage 0.75, factor 1 + 0.75 x (3 - 1) = 2.5.
            walker.GetComponent<EnemyHealth>().healthCurrent = 25;
            clown.GetComponent<EnemyHealth>().healthCurrent = 25;
            World.Frames(60);
            Nav(walker).OverrideAgent(4f, 10f, 1f);

            // The stored speed is 6 × 2.5 = 15 and the override 4 × 2 × 2.5 = 20; the clown's
            // animator goes to 1 × 2.5.
            Assert.Equal(15f, Nav(walker).DefaultSpeed);
            Assert.Equal(20f, Nav(walker).speed);
            Assert.Equal(4f, Rb(walker).positionSpeedChase);
            Assert.Equal(2.5f, clown.GetComponentInChildren<Animator>().speed, 4);
        }

        [Fact]
        public void S6_VisualsAndEffectsRunAtAnimationSpeed()
        {
            using World world = new World();
            // The trail and line go on the same object as EnemyBeamerAnim, whose Animator and
            // ParticleSystem the asserts also read.
            GameObject visual = Level.BuildClown(Vector3.zero).GetComponentInChildren<EnemyBeamerAnim>().gameObject;
            TrailRenderer trail = visual.AddComponent<TrailRenderer>();
            trail.time = 0.6f;
            LineRenderer line = visual.AddComponent<LineRenderer>();
            line.sharedMaterial = new Material { mainTextureScale = new Vector2(2f, 1f) };
            // With multiplier 2, the speeds double, the trail's 0.6 s lifetime halves to 0.3 s,
            // and the line material's x texture scale doubles from 2 to 4 while y stays 1.
            Load(world, "[Anim]\nAnimationSpeedMultiplier = 2\n");

            World.Frames(30);

            Assert.Equal(2f, visual.GetComponent<Animator>().speed);
            Assert.Equal(2f, visual.GetComponent<ParticleSystem>().main.simulationSpeed);
            Assert.Equal(0.3f, trail.time, 4);
            Assert.Equal(4f, line.sharedMaterial.mainTextureScale.x);
            Assert.Equal(1f, line.sharedMaterial.mainTextureScale.y);
            // 30 frames are 0.5 s, which at double speed brings animationTime to 1.
            Assert.Equal(1f, visual.GetComponent<EnemyBeamerAnim>().animationTime, 3);
        }

        [Fact]
        public void S7_AttackTimersRunFasterButStunTimersDoNot()
        {
            using World world = new World();
            EnemyBeamer beamer = Level.BuildClown(Vector3.zero).GetComponent<EnemyBeamer>();
            World.SetField(beamer, "laserCooldown", 3f);
            World.SetField(beamer, "stunCooldown", 3f);
            // With factor 3 over 30 frames (0.5 s), the laser cooldown loses 0.5 × 3 = 1.5,
            // leaving 1.5, while the stun cooldown loses only the real 0.5, leaving 2.5.
            Load(world, "[State]\nEnableAttackIntervalAcceleration = true\nEnemyTimerMultiplier = 3\n");

            World.Frames(30);

            Assert.Equal(1.5f, World.GetField<float>(beamer, "laserCooldown"), 3);
            Assert.Equal(2.5f, World.GetField<float>(beamer, "stunCooldown"), 3);
        }

        [Fact]
        public void S8_LateSpawnGetsSpeedsOnTheNextPass()
        {
            using World world = new World();
            // A 0.5 s interval puts 30 frames between passes after the first.
            Load(world, "[Runtime]\nLateSpawnSupportIntervalSeconds = 0.5\n");
            World.Frames(FirstPass);

            // Spawned inactive, so it has not woken yet.
            GameObject late = new GameObject("Late");
            late.SetActive(false);
            // The components are added while the object is inactive, so only a pass can reach
            // them.
            late.AddComponent<EnemyNavMeshAgent>();
            late.AddComponent<EnemyRigidbody>();
            // 20 frames after the first pass, no new pass has run and the base 3 remains; by 30
            // frames the next pass has scaled nav to 6 and rigidbody chase to 4.
            World.Frames(20);
            Assert.Equal(3f, Nav(late).DefaultSpeed);
            World.Frames(10);
            Assert.Equal(6f, Nav(late).DefaultSpeed);
            Assert.Equal(4f, Rb(late).positionSpeedChase);
        }

        [Fact]
        public void S9_EditedFileRebuildsExclusionsAndReappliesAll()
        {
            using World world = new World();
            GameObject brute = Walker("Brute");
            GameObject runner = Walker("Runner");
            EnemySpeedUpV2_AllVisuals plugin = Load(world, "[Exclude]\nExcludedEnemies = Runner\n");
            World.Frames(FirstPass);
            Assert.Equal(3f, Nav(runner).DefaultSpeed);

            string path = World.ConfigPath(Guid);
            // The text edit relies on the file holding the default line NavMoveMultiplier = 2 and
            // the written exclusion; Reload then reads both changes at once.
            File.WriteAllText(path, File.ReadAllText(path).Replace("NavMoveMultiplier = 2", "NavMoveMultiplier = 3").Replace("ExcludedEnemies = Runner", "ExcludedEnemies = "));
            plugin.Config.Reload();
            World.Frames(Debounce);

            // Both read 3 × 3 = 9: Brute is scaled from its original 3 rather than from 6, and
            // Runner is scaled now that it is no longer excluded.
            Assert.Equal(9f, Nav(brute).DefaultSpeed);
            Assert.Equal(9f, Nav(runner).DefaultSpeed);
            Assert.Empty(RuntimeCache.ExcludedNames);
            // Two changed entries still give a single reload.
            Assert.Equal(1, Count(world, "Config reloaded."));
        }

        [Fact]
        public void S10_LogLevelThrottleAndAppliedMultipliers()
        {
            using World world = new World();
            GameObject runner = Walker("Runner");
            // At Warn, the per-enemy lines that appear once Info is set stay out of the log.
            EnemySpeedUpV2_AllVisuals plugin = Load(world, "[Logging]\nLogLevel = Warn\nLogAppliedMultipliers = true\n");
            World.Frames(FirstPass);
            Assert.Equal(6f, Nav(runner).DefaultSpeed);
            Assert.Equal(0, Count(world, "applied to Runner"));

            // Changing only the log level still reloads and reapplies, which logs one line per
            // target for the single walker.
            Set(plugin, "Logging", "LogLevel", EnemySpeedUpLogLevel.Info);
            World.Frames(Debounce);
            Assert.Equal(1, Count(world, "Config reloaded."));
            Assert.Equal(1, Count(world, "Nav x2 applied to Runner"));
            Assert.Equal(1, Count(world, "Rb x2 applied to Runner"));

            // This reload lands within the throttle window: speed becomes 3 × 3 = 9, but neither
            // the reload line nor a Nav x3 line is logged.
            Set(plugin, "Move", "NavMoveMultiplier", 3f);
            World.Frames(Debounce);
            Assert.Equal(9f, Nav(runner).DefaultSpeed);
            Assert.Equal(1, Count(world, "Config reloaded."));
            Assert.Equal(0, Count(world, "Nav x3"));

            // After 600 frames (10 s) the throttle has lapsed, so the next change logs a second
            // reload and Nav x4.
            World.Frames(600);
            Set(plugin, "Move", "NavMoveMultiplier", 4f);
            World.Frames(Debounce);
            Assert.Equal(2, Count(world, "Config reloaded."));
            Assert.Equal(1, Count(world, "Nav x4 applied to Runner"));
        }

        [Fact]
        public void ReapplyNeverCompoundsAndRestoresOriginals()
        {
            using World world = new World();
            GameObject clown = Level.BuildClown(Vector3.zero);
            GameObject walker = Walker("Walker");
            EnemySpeedUpV2_AllVisuals plugin = Load(world, "[Anim]\nAnimationSpeedMultiplier = 2\n");
            World.Frames(FirstPass);

            // A reload that changes no multiplier leaves 6, 4 and 2 rather than compounding them
            // to 12, 8 and 4.
            Set(plugin, "Logging", "LogLevel", EnemySpeedUpLogLevel.Debug);
            World.Frames(Debounce);
            Assert.Equal(6f, Nav(walker).DefaultSpeed);
            Assert.Equal(4f, Rb(walker).positionSpeedChase);
            Assert.Equal(2f, clown.GetComponentInChildren<Animator>().speed);

            // Dropping nav to 1 gives back the originals 3 and 8, and animation 3 gives 3 rather
            // than 2 × 3 = 6.
            Set(plugin, "Move", "NavMoveMultiplier", 1f);
            Set(plugin, "Anim", "AnimationSpeedMultiplier", 3f);
            World.Frames(Debounce);
            Assert.Equal(3f, Nav(walker).DefaultSpeed);
            Assert.Equal(8f, Nav(walker).DefaultAcceleration);
            Assert.Equal(3f, clown.GetComponentInChildren<Animator>().speed, 4);
            Assert.Equal(3f, clown.GetComponentInChildren<ParticleSystem>().main.simulationSpeed, 4);
        }

        [Fact]
        public void ExclusionMatchesExactTypeOrObjectNames()
        {
            using World world = new World();
            GameObject runner = Walker("Runner");
            EnemyBeamer beamer = Level.BuildClown(Vector3.zero).GetComponent<EnemyBeamer>();
            World.SetField(beamer, "laserCooldown", 3f);
            // Entries match whole and with case: EnemyRigidbody excludes only the walker's
            // rigidbody, so its nav still reaches 6; runner does not match Runner; EnemyBeamer
            // keeps the beamer's cooldown at real time.
            Load(world, "[Exclude]\nExcludedEnemies = EnemyRigidbody , runner,EnemyBeamer\n[State]\nEnableAttackIntervalAcceleration = true\n");

            World.Frames(FirstPass);

            Assert.Equal(2f, Rb(runner).positionSpeedChase);
            Assert.Equal(6f, Nav(runner).DefaultSpeed);
            Assert.Equal(3f - FirstPass / 60f, World.GetField<float>(beamer, "laserCooldown"), 3);
        }

        [Fact]
        public void ClientsLeaveMovesAloneButScaleVisualsUntilTheyHost()
        {
            using World world = new World(multiplayer: true, masterClient: false);
            GameObject clown = Level.BuildClown(Vector3.zero);
            World.SetField(clown.GetComponent<EnemyBeamer>(), "laserCooldown", 3f);
            Load(world, "[Anim]\nAnimationSpeedMultiplier = 2\n[State]\nEnableAttackIntervalAcceleration = true\n");

            World.Frames(FirstPass);
            Nav(clown).OverrideAgent(4f, 10f, 1f);
            Rb(clown).OverrideFollowPosition(1f, 5f);

            Assert.Equal(3f, Nav(clown).DefaultSpeed);
            Assert.Equal(2f, Rb(clown).positionSpeedChase);
            Assert.Equal(4f, Nav(clown).speed);
            Assert.Equal(5f, Rb(clown).overrideFollowPositionSpeed);
            Assert.Equal(3f - FirstPass / 60f, World.GetField<float>(clown.GetComponent<EnemyBeamer>(), "laserCooldown"), 3);
            Assert.Equal(2f, clown.GetComponentInChildren<Animator>().speed);

            // Once the flag turns true, a pass within 60 frames scales the moves to 6 and 4.
            PhotonNetwork.IsMasterClient = true;
            World.Frames(60);
            Assert.Equal(6f, Nav(clown).DefaultSpeed);
            Assert.Equal(4f, Rb(clown).positionSpeedChase);
        }

        [Fact]
        public void DamageRageFactorFollowsFlagsClampsAndDeath()
        {
            using World world = new World();
            GameObject hurt = Walker("Hurt");
            GameObject overkill = Walker("Overkill");
            GameObject dead = Walker("Dead");
            hurt.GetComponent<EnemyHealth>().healthCurrent = 50;
            overkill.GetComponent<EnemyHealth>().healthCurrent = -40;
            dead.GetComponent<EnemyHealth>().healthCurrent = 0;
            dead.GetComponent<EnemyHealth>().dead = true;
            Load(world, "[DamageRage]\nDamageRageAffects = MoveRb\nDamageRageMaxMultiplier = 3\n");

            World.Frames(FirstPass);
            Rb(hurt).OverrideFollowPosition(1f, 5f);

            // Hurt at 50 gives rage 0.5 and factor 1 + 0.5 × 2 = 2: chase is 2 × 2 × 2 = 8 and the
            // override 5 × 2 × 2 = 20, while nav stays at 6.
            Assert.Equal(8f, Rb(hurt).positionSpeedChase);
            Assert.Equal(20f, Rb(hurt).overrideFollowPositionSpeed);
            Assert.Equal(6f, Nav(hurt).DefaultSpeed);
            // Health −40 counts as full rage, giving factor 3 and 2 × 2 × 3 = 12; the dead enemy
            // gets factor 1 and stays at 4.
            Assert.Equal(12f, Rb(overkill).positionSpeedChase);
            Assert.Equal(4f, Rb(dead).positionSpeedChase);
        }

        [Fact]
        public void BurstOfEditsReloadsOnceAQuarterSecondAfterTheLast()
        {
            using World world = new World();
            GameObject walker = Walker("Walker");
            // The plugin loads with its defaults, so the walker sits at 3 × 2 = 6.
            EnemySpeedUpV2_AllVisuals plugin = Load(world);
            World.Frames(FirstPass);

            // The second edit comes 10 frames after the first; 14 frames after it (24 after the
            // first) nothing has reloaded, since the wait counts from the latest edit.
            Set(plugin, "Move", "NavMoveMultiplier", 3f);
            World.Frames(10);
            Set(plugin, "Move", "NavMoveMultiplier", 4f);
            World.Frames(14);
            Assert.Equal(6f, Nav(walker).DefaultSpeed);
            Assert.Equal(0, Count(world, "Config reloaded."));

            // At 16 frames after the last edit, one reload applies only the final value: 3 × 4 =
            // 12.
            World.Frames(2);
            Assert.Equal(12f, Nav(walker).DefaultSpeed);
            Assert.Equal(1, Count(world, "Config reloaded."));
        }
    }
}
