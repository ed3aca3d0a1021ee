/*
 * EnemyOrbMerge: enemy orbs (0.5 m boxes) placed in a level merge on the host through
 * the contact that the frame loop sends, or through the fallback scan when they are within the
 * skin but not touching; then the winner order, both caps, the timing settings, the effects, clients
 * and scene loads. At 60 fps a merge tick comes every 4 frames with the default 0.05 s interval,
 * every 31 with 0.5 s.
 */
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using ZALDEDEX.EnemyOrbMerge;

namespace Plugins.Tests
{
    /// <summary>
    /// Each fact writes the plugin's config text, loads it, places orbs with Level.Orb, steps
    /// frames and checks values, survivors and side effects. A losing orb is destroyed, which
    /// Unity's truth test on the orb shows as false.
    /// </summary>
    public class EnemyOrbMergeTests
    {
        /// <summary>
        /// Turns off the fallback scan, so only contact from the frame loop merges orbs.
        /// </summary>
        private const string NoFallback = "[Performance]\nEnableFallbackPairScan = false\n";

        [Fact]
        public void TouchingOrbsMergeOnTheHost()
        {
            using World world = new World(multiplayer: true);
            Load(world, NoFallback);
            // Orbs 0.4 m apart overlap by 0.1 m, their boxes being 0.5 m wide.
            ValuableObject a = Orb(0f, 0f, 120f, 2001), b = Orb(0.4f, 0f, 80f, 2002);
            // 0.01 m apart: only the fallback scan, switched off here, would merge them.
            ValuableObject c = Orb(0f, 3f, 30f, 2003), d = Orb(0.51f, 3f, 40f, 2004);
            PhysGrabObjectImpactDetector loserDetector = b.GetComponent<PhysGrabObjectImpactDetector>();
            // The spy on the winner's object records every value RPC sent through its view.
            RpcSpy spy = a.gameObject.AddComponent<RpcSpy>();
            World.Frames(90);

            // 120 + 80 = 200, sent exactly once as a value RPC.
            Assert.Equal(200f, a.DollarValue);
            Assert.Equal(new[] { 200f }, spy.Values);
            Assert.False(b);
            Assert.Equal(0f, b.DollarValue);
            // The loser leaves the haul list, while the untouched c and d stay in it.
            Assert.Equal(new[] { a.gameObject, c.gameObject, d.gameObject }, RoundDirector.instance.dollarHaulList);
            // Neither orb ran the game's impact handling, and exactly one impact effect played.
            Assert.Equal(0, a.GetComponent<PhysGrabObjectImpactDetector>().impactsHandled);
            Assert.Equal(0, loserDetector.impactsHandled);
            Assert.Single(AssetManager.instance.impactEffects);
            Assert.True(c && d);
            Assert.Equal(30f, c.DollarValue);
            // With DebugLog unset, no merge line is logged.
            Assert.DoesNotContain(world.Logs, l => l.Contains("Merged orbs"));
        }

        [Fact]
        public void WinnerIsProtectedThenHeldThenHigherValueThenSmallerId()
        {
            using World world = new World();
            Load(world, NoFallback);
            // In each pair the expected loser comes first, and the rules below the tested one
            // would pick it.
            ValuableObject held = Orb(0f, 0f, 300f, 2001), item = Orb(0.4f, 0f, 50f, 2002);
            ValuableObject rich = Orb(0f, 3f, 300f, 2003), magnet = Orb(0.4f, 3f, 50f, 2004);
            ValuableObject richer = Orb(0f, 6f, 300f, 2005), grabbed = Orb(0.4f, 6f, 50f, 2006);
            ValuableObject poor = Orb(0f, 9f, 100f, 2007), high = Orb(0.4f, 9f, 300f, 2008);
            ValuableObject later = Orb(0f, 12f, 100f, 2010), early = Orb(0.4f, 12f, 100f, 2009);

            // held is held by a player standing 5 m away; item is guarded by an active orb item.
            held.GetComponent<PhysGrabObject>().playerGrabbing.Add(Level.Player("Holder", new Vector3(0f, 0f, -5f), 1001));
            // grabbed carries the grabbed flag but no holder.
            grabbed.GetComponent<PhysGrabObject>().grabbed = true;
            ProtectByOrbItem(item, true);
            ProtectByDrone(magnet, true);
            // Inactive items protect nothing.
            ProtectByOrbItem(rich, false);
            ProtectByDrone(rich, false);
            World.Frames(60);

            // Protection beats holding: item takes held's 300 for 350, and the drone's magnet
            // guards magnet the same way against rich, whose inactive orb item and drone count for
            // nothing.
            AssertMerged(item, held, 350f);
            AssertMerged(magnet, rich, 350f);
            // Grabbed beats richer's higher value, high's 300 beats poor's 100, and at equal
            // values of 100 the smaller view id 2009 wins.
            AssertMerged(grabbed, richer, 350f);
            AssertMerged(high, poor, 400f);
            AssertMerged(early, later, 200f);
        }

        [Fact]
        public void CapsBlockMergesAtAndPastTheirLimits()
        {
            using World world = new World();
            // Caps of 1000 in value and one merge per orb, with a 1 s cooldown.
            EnemyOrbMergePlugin plugin = Load(world, "[General]\nMaxOrbValue = 1000\nMaxOrbMergeCount = 1\nReMergeCooldown = 1\n" + NoFallback);
            ValuableObject sum1 = Orb(0f, 0f, 600f, 2001), sum2 = Orb(0.4f, 0f, 400f, 2002);
            ValuableObject past1 = Orb(0f, 3f, 600f, 2003), past2 = Orb(0.4f, 3f, 500f, 2004);
            ValuableObject full = Orb(0f, 6f, 1000f, 2005), empty = Orb(0.4f, 6f, 0f, 2006);
            ValuableObject once1 = Orb(0f, 9f, 100f, 2007), once2 = Orb(0.4f, 9f, 200f, 2008);
            World.Frames(40);

            // 600 + 400 reaches the 1000 cap exactly and still merges; 100 + 200 merges with the
            // higher value winning.
            AssertMerged(sum1, sum2, 1000f);
            AssertMerged(once2, once1, 300f);
            // 600 + 500 would pass the cap; full and empty would sum to 1000 like sum1 and sum2,
            // yet stay apart.
            Assert.Equal(new[] { 600f, 500f, 1000f, 0f }, new[] { past1.DollarValue, past2.DollarValue, full.DollarValue, empty.DollarValue });
            foreach (ValuableObject blocked in new[] { past1, past2, full, empty })
            {
                // Each blocked orb is left with destroyDisable set, plays no electricity and gets
                // a next merge time later than now.
                Assert.True(blocked.GetComponent<PhysGrabObjectImpactDetector>().destroyDisable);
                Assert.Equal(0, blocked.GetComponent<PhysGrabObject>().deathPitEffects);
                Assert.True(World.GetField<float>(Entry(plugin, blocked), "NextMergeAllowedTime") > Time.time);
            }

            // once2 has merged once, the limit: a new orb touching it stays apart after the cooldown.
            ValuableObject late = Orb(0.8f, 9f, 50f, 2009);
            // 90 frames, 1.5 s, outlast the 1 s cooldown, so only the merge count keeps late
            // apart.
            World.Frames(90);
            Assert.Equal(300f, once2.DollarValue);
            Assert.Equal(50f, late.DollarValue);
            Assert.True(late.GetComponent<PhysGrabObjectImpactDetector>().destroyDisable);
        }

        [Fact]
        public void ArmDelayAndReMergeCooldownHoldMergesBack()
        {
            using World world = new World();
            Load(world, "[General]\nMergeArmDelay = 0.5\nReMergeCooldown = 1\n" + NoFallback);
            ValuableObject a = Orb(0f, 0f, 200f, 2001), b = Orb(-0.4f, 0f, 100f, 2002);
            // 24 frames, 0.4 s, fall short of the 0.5 s arm delay; by 40 frames the merge has
            // happened.
            World.Frames(24);
            Assert.True(b);
            World.Frames(16);
            AssertMerged(a, b, 300f);

            // c is armed about 0.5 s later, a's cooldown lasts about 0.35 s longer.
            ValuableObject c = Orb(0.4f, 0f, 50f, 2003);
            // 44 frames, about 0.73 s, are too few; 26 more, about 1.17 s after c appeared, let a
            // take c.
            World.Frames(44);
            Assert.True(c);
            World.Frames(26);
            AssertMerged(a, c, 350f);
        }

        [Fact]
        public void MergesWaitForTheCheckIntervalOnePerTick()
        {
            using World world = new World();
            Load(world, "[General]\nMergeCheckInterval = 0.5\nMergeArmDelay = 0\n" + NoFallback);
            ValuableObject a = Orb(0f, 0f, 200f, 2001), b = Orb(0.4f, 0f, 100f, 2002);
            ValuableObject c = Orb(0f, 3f, 200f, 2003), d = Orb(0.4f, 3f, 100f, 2004);
            // Ticks at frame 1 (nothing queued yet), then about every 30 frames.
            World.Frames(25);
            Assert.True(b && d);
            // By frame 45 the tick near frame 31 has merged a and b but not c and d.
            World.Frames(20);
            Assert.False(b);
            Assert.True(d);
            // The next tick, near frame 62, takes c and d.
            World.Frames(30);
            AssertMerged(c, d, 300f);
        }

        [Fact]
        public void EachTickDrainsAtMostMaxQueuedPairsEachPairOnce()
        {
            using World world = new World();
            EnemyOrbMergePlugin plugin = Load(world, "[General]\nMergeCheckInterval = 0.5\nMergeArmDelay = 0\nReMergeCooldown = 5\n" +
                "[Performance]\nEnableFallbackPairScan = false\nMaxQueuedPairsPerTick = 1\n");
            // A chain d-e-x (e wins d, then cools down while still touching x), and p-q queued behind.
            ValuableObject d = Orb(-0.4f, 0f, 10f, 2001), e = Orb(0f, 0f, 300f, 2002), x = Orb(0.4f, 0f, 5f, 2003);
            ValuableObject p = Orb(0f, 3f, 20f, 2004), q = Orb(0.4f, 3f, 10f, 2005);
            World.Frames(20);
            // By frame 20 three pairs wait, d-e, e-x and p-q, each once though they touch every
            // frame.
            Assert.Equal(3, World.GetField<ICollection>(plugin, "pendingPairQueue").Count);
            // The tick near frame 31 takes only d-e: 300 + 10 = 310.
            World.Frames(25);
            AssertMerged(e, d, 310f);
            // The third tick dequeued only the cooling e-x pair.
            World.Frames(30);
            // By frame 75 the tick near 62 has spent itself on e-x, blocked by e's 5 s cooldown;
            // the tick near 93 then merges p and q, 20 + 10.
            Assert.True(p && q && x);
            World.Frames(30);
            AssertMerged(p, q, 30f);
            Assert.True(x);
        }

        [Fact]
        public void FallbackScanMergesOrbsWithinTheSkin()
        {
            using World world = new World();
            Load(world, "[General]\nContactSkin = 0.05\n[Performance]\nFallbackPairScanInterval = 2\n");
            // b's face is 0.04 m from a's, inside the 0.05 m skin; d's gap of 0.07 m is outside
            // it.
            ValuableObject a = Orb(0f, 0f, 100f, 2001), b = Orb(0.54f, 0f, 50f, 2002);
            ValuableObject c = Orb(0f, 3f, 100f, 2003), d = Orb(0.57f, 3f, 50f, 2004);
            // The first scan (frame 1) finds them unarmed; the next comes after 40 ticks.
            World.Frames(100);
            // 40 ticks of 4 frames put the second scan near frame 161, after the 100 checked here
            // and before 220.
            Assert.True(b);
            World.Frames(120);
            AssertMerged(a, b, 150f);
            // The merge came from the scan, not from impact handling; c and d stay apart.
            Assert.Equal(0, a.GetComponent<PhysGrabObjectImpactDetector>().impactsHandled);
            Assert.True(c && d);
            Assert.Equal(100f, c.DollarValue);
        }

        [Fact]
        public void MergePlaysEffectsAndGivesTheWinnerTheIndestructibleLook()
        {
            using World world = new World();
            Load(world, NoFallback);
            ValuableObject a = Orb(0f, 0f, 120f, 2001), b = Orb(0.4f, 0f, 80f, 2002);
            MeshRenderer outer = a.gameObject.AddComponent<MeshRenderer>();
            // The renderer has only a shared material, which the merge look must reach.
            outer.sharedMaterial = new Material();
            // Steps one frame at a time until b is gone, so the checks below see the merge frame.
            for (int i = 0; i < 60 && b; i++)
            {
                World.Frames(1);
            }

            Assert.False(b);
            Vector3 effect = Assert.Single(AssetManager.instance.impactEffects);
            // 0.25 is the x of a's face toward b, not the 0.2 midpoint of the two centres.
            Assert.True(effect == new Vector3(0.25f, 0f, 0f));
            EnemyValuable orb = a.GetComponent<EnemyValuable>();
            // Reading outer.material copies sharedMaterial unless the renderer already owns a
            // copy, so the check holds whichever of the two the plugin wrote.
            Assert.Equal(orb.fresnelPowerIndestructible, outer.material.GetFloat("_FresnelPower"));
            Assert.Equal(orb.fresnelColorIndestructible, outer.material.GetColor("_FresnelColor"));
            // Over 4.9 s of the 5 s timer remain, since the merge was on this frame.
            Assert.True(World.GetField<float>(orb, "indestructibleTimer") > 4.9f);
            Assert.True(a.GetComponent<PhysGrabObjectImpactDetector>().destroyDisable);
            Assert.True(World.GetField<float>(a.GetComponent<PhysGrabObjectImpactDetector>(), "indestructibleSpawnTimer") > 0f);
            Assert.True(a.GetComponent<PhysGrabObject>().overrideIndestructibleTimer > 0f);

            // Electricity at 0, 2.4 and 4.8 s of the 5 s invincibility, then no more.
            PhysGrabObject winner = a.GetComponent<PhysGrabObject>();
            // One burst at the merge; 150 frames, 2.5 s, pass the 2.4 s burst, 300 pass the 4.8 s
            // one, and 450, 7.5 s, add none.
            Assert.Equal(1, winner.deathPitEffects);
            World.Frames(150);
            Assert.Equal(2, winner.deathPitEffects);
            World.Frames(150);
            Assert.Equal(3, winner.deathPitEffects);
            World.Frames(150);
            Assert.Equal(3, winner.deathPitEffects);
        }

        [Fact]
        public void EffectSettingsOffPlayNoEffects()
        {
            using World world = new World();
            // Both effect settings off; the merge itself still happens.
            Load(world, "[Effect]\nPlayNetworkMergeEffect = false\nPlayInvincibilityElectricityEffect = false\n" + NoFallback);
            ValuableObject a = Orb(0f, 0f, 120f, 2001), b = Orb(0.4f, 0f, 80f, 2002);
            World.Frames(180);

            AssertMerged(a, b, 200f);
            Assert.Empty(AssetManager.instance.impactEffects);
            Assert.Equal(0, a.GetComponent<PhysGrabObject>().deathPitEffects);
        }

        [Fact]
        public void ClientNeverMerges()
        {
            using World world = new World(multiplayer: true, masterClient: false);
            Load(world, "");
            ValuableObject a = Orb(0f, 0f, 120f, 2001), b = Orb(0.4f, 0f, 80f, 2002);
            // Protected as the game does, so the game's own impact handling keeps them.
            a.GetComponent<PhysGrabObjectImpactDetector>().destroyDisable = true;
            b.GetComponent<PhysGrabObjectImpactDetector>().destroyDisable = true;
            World.Frames(60);

            Assert.True(a && b);
            Assert.Equal(120f, a.DollarValue);
            Assert.Equal(80f, b.DollarValue);
            // The game's impact handling ran on the client, and no merge effect played.
            Assert.True(a.GetComponent<PhysGrabObjectImpactDetector>().impactsHandled > 0);
            Assert.Empty(AssetManager.instance.impactEffects);
        }

        [Fact]
        public void DebugLogLogsEachStepAndSceneLoadClearsTracking()
        {
            using World world = new World();
            EnemyOrbMergePlugin plugin = Load(world, "[Debug]\nDebugLog = true\n");
            Orb(0f, 0f, 120f, 2001);
            Orb(0.4f, 0f, 80f, 2002);
            World.Frames(30);
            // An orb appears in the log as its name, #, view id and merge count.
            Assert.Contains("[Info   :EnemyOrbMerge] Tracked orb added: Orb 2002#2002(mergeCount=0)", world.Logs);
            Assert.Contains("[Info   :EnemyOrbMerge] Queued orb-to-orb merge pair", world.Logs);
            Assert.Contains(world.Logs, l => l.StartsWith("[Info   :EnemyOrbMerge] Merged orbs: winner=Orb 2001#2001(mergeCount=1) loser=") &&
                l.EndsWith("#2002(mergeCount=0) mergedValue=200 mergedCount=1"));

            Orb(0f, 3f, 10f, 2003);
            Orb(0.4f, 3f, 20f, 2004);
            World.Frames(5);
            // Five frames later 2001, 2003 and 2004 are tracked, and the new pair waits in the
            // queue unmerged.
            Assert.Equal(3, World.GetField<IDictionary>(plugin, "trackedOrbs").Count);
            Assert.Single(World.GetField<ICollection>(plugin, "pendingPairQueue"));

            // LoadScene destroys every object not kept; the plugin outlives it and drops all
            // tracked orbs and queued pairs.
            SceneManager.LoadScene("Next level");
            Assert.True(plugin);
            Assert.Empty(World.GetField<IDictionary>(plugin, "trackedOrbs"));
            Assert.Empty(World.GetField<ICollection>(plugin, "pendingPairQueue"));
        }

        private static EnemyOrbMergePlugin Load(World world, string config)
        {
            // The config text is written as given, sections included, before the plugin loads.
            World.WriteConfig(EnemyOrbMergePlugin.PluginGuid, config);
            return world.Load<EnemyOrbMergePlugin>();
        }

        /// <summary>
        /// Orbs stand at height 0, named after their view id, as the debug log shows.
        /// </summary>
        private static ValuableObject Orb(float x, float z, float value, int viewId) =>
            Level.Orb("Orb " + viewId, new Vector3(x, 0f, z), value, viewId);

        /// <summary>
        /// Unity's truth test shows the winner alive and the loser destroyed.
        /// </summary>
        private static void AssertMerged(ValuableObject winner, ValuableObject loser, float sum)
        {
            Assert.True(winner);
            Assert.False(loser);
            Assert.Equal(sum, winner.DollarValue);
        }

        private static void ProtectByOrbItem(ValuableObject orb, bool active)
        {
            ItemOrb item = new GameObject("Orb item").AddComponent<ItemOrb>();
            item.itemActive = active;
            item.objectAffected.Add(orb.GetComponent<PhysGrabObject>());
            // The part reaches its orb item through its itemOrb field, set here by name.
            World.SetField(new GameObject("Orb item part").AddComponent<ItemOrbIndestructible>(), "itemOrb", item);
        }

        private static void ProtectByDrone(ValuableObject orb, bool magnetActive)
        {
            ItemDrone drone = new GameObject("Drone").AddComponent<ItemDrone>();
            drone.itemActivated = true;
            drone.magnetActive = magnetActive;
            drone.magnetTargetPhysGrabObject = orb.GetComponent<PhysGrabObject>();
            World.SetField(new GameObject("Drone part").AddComponent<ItemDroneIndestructible>(), "itemDrone", drone);
        }

        /// <summary>
        /// trackedOrbs is keyed by the orb's PhotonView id.
        /// </summary>
        private static object Entry(EnemyOrbMergePlugin plugin, ValuableObject orb) =>
            World.GetField<IDictionary>(plugin, "trackedOrbs")[orb.GetComponent<PhotonView>().ViewID];

        /// <summary>
        /// Receives the value RPC as another component of the orb's view would.
        /// </summary>
        private sealed class RpcSpy : MonoBehaviour
        {
            public readonly List<float> Values = new List<float>();

            /// <summary>
            /// Named like the value RPC, so each value sent through the view is recorded.
            /// </summary>
            private void DollarValueSetRPC(float value) => Values.Add(value);
        }
    }
}
