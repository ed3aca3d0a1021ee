/*
 * The clown's senses, beam range, knockback, zero start delay, the attack with its walk, random
 * move, jump, target switch and spin, no kick and tracking (at one pitch rate whichever way the
 * clown faces), with the rules they rest on: no compounding,
 * reversed duration bounds, target switch only to another player in range with the fallback to the
 * last switched one, and clients never driving the clown.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using Xunit;
using ZALDEDEX.ClownBeamTrackingEnhancements;

namespace Plugins.Tests
{
    /// <summary>
    /// Each fact builds its own World, loads the plugin with a [Clown] config text and spawns the
    /// clown at the origin. Most then call EnemyVision.VisionTrigger and step frames at 60 per
    /// second, so a frame count divided by 60 gives seconds.
    /// </summary>
    public class ClownBeamTests
    {
        /// <summary>
        /// Turns off the attack's walk, random move, random jump and spin, so the clown only stands
        /// and aims; it is put in front of settings where aim or targets are measured.
        /// </summary>
        private const string Still = "AttackWalkEnabled = false\nAttackRandomMoveEnabled = false\nAttackRandomJumpEnabled = false\nAttackSpinChancePercent = 0\n";

        [Fact]
        public void SensesScaleFromTheirOriginalsWithoutCompounding()
        {
            using World world = new World();
            ClownBeamTrackingEnhancements plugin = Load(world, "VisionDistanceMultiplier = 2\nVisionAngleMultiplier = 2\nHearingMultiplier = 3\n");
            EnemyBeamer clown = Clown();
            EnemyVision vision = clown.GetComponent<EnemyVision>();

            // BuildClown ran Awake, then OnSpawn: both applied, the second from the originals.
            Assert.Equal(new[] { 24f, 8f, 4f }, new[] { vision.VisionDistance, vision.VisionDistanceClose, vision.VisionDistanceCloseCrouch });
            // The three vision dots and the physics-object dot are checked to four decimals; they
            // must keep these values when only the distance multiplier changes below.
            Assert.Equal(0.3f, vision.VisionDotStanding, 4);
            Assert.Equal(0.35f, vision.VisionDotCrouch, 4);
            Assert.Equal(0.4f, vision.VisionDotCrawl, 4);
            Assert.Equal(0.3f, vision.PhysObjectVisionDot, 4);
            // The hearing multiplier of 3 lands on the investigate state's rangeMultiplier.
            Assert.Equal(3f, clown.GetComponent<EnemyStateInvestigate>().rangeMultiplier);

            // Changes the live config entry, then spawns again: 36 is three times the same 12 m
            // base that gave 24 at a multiplier of 2, while scaling the already doubled 24 would
            // give 72.
            plugin.Config["Clown", "VisionDistanceMultiplier"].BoxedValue = 3f;
            clown.OnSpawn();
            Assert.Equal(36f, vision.VisionDistance);
            Assert.Equal(0.3f, vision.VisionDotStanding, 4);
        }

        [Fact]
        public void BeamRangeIsSetBeforeEveryLaserUpdate()
        {
            using World world = new World();
            ClownBeamTrackingEnhancements plugin = Load(world, "BeamRange = 25\n");
            EnemyBeamer clown = Clown();
            // The configured 25 is in the clown's laserRange field right after spawn.
            Assert.Equal(25f, World.GetField<float>(clown, "laserRange"));

            // The new value reaches the field within one frame with no new spawn, because the
            // range is written before each laser update.
            plugin.Config["Clown", "BeamRange"].BoxedValue = 40;
            World.Frames(1);
            Assert.Equal(40f, World.GetField<float>(clown, "laserRange"));
        }

        [Fact]
        public void KnockbackScalesTheBeamOnceFromItsOriginals()
        {
            using World world = new World();
            Load(world, "KnockbackMultiplier = 2\n");
            EnemyBeamer clown = Clown();
            HurtCollider beam = clown.GetComponentInChildren<HurtCollider>();

            // Doubled hit force, tumble force and tumble torque; a second OnSpawn must leave the
            // same numbers, not 40, 20 and 8.
            Assert.Equal(new[] { 20f, 10f, 4f }, new[] { beam.playerHitForce, beam.playerTumbleForce, beam.playerTumbleTorque });
            clown.OnSpawn();
            Assert.Equal(new[] { 20f, 10f, 4f }, new[] { beam.playerHitForce, beam.playerTumbleForce, beam.playerTumbleTorque });
        }

        [Fact]
        public void ZeroStartDelayGoesStraightToAttack()
        {
            using World world = new World();
            Load(world, "ZeroAttackStartDelay = true\n");
            EnemyBeamer clown = Clown();
            PlayerAvatar player = Level.Player("A", new Vector3(0f, 0f, 6f), 1001);

            // Sight puts the clown in AttackStart at once; with the zero delay the very next frame
            // is Attack with the laser on.
            clown.GetComponent<EnemyVision>().VisionTrigger(player);
            Assert.Equal(EnemyBeamer.State.AttackStart, clown.currentState);
            World.Frames(1);
            Assert.Equal(EnemyBeamer.State.Attack, clown.currentState);
            Assert.True(clown.laserActive);
        }

        [Fact]
        public void HostAttackLastsItsDurationWhileWalkingMovingJumpingSwitchingAndSpinning()
        {
            using World world = new World(multiplayer: true, masterClient: true);
            // Reversed bounds: the beam lasts 2..4 s.
            Load(world, "BeamDurationMinSeconds = 4\nBeamDurationMaxSeconds = 2\nAttackSpinChancePercent = 100\nAttackSpinSpeedDegPerSec = 1500\n");
            EnemyBeamer clown = Clown();
            TargetRpcLog rpcs = clown.gameObject.AddComponent<TargetRpcLog>();
            EnemyNavMeshAgent nav = clown.GetComponent<EnemyNavMeshAgent>();
            PlayerAvatar[] players = { Level.Player("A", new Vector3(0f, 0f, 6f), 1001), Level.Player("B", new Vector3(3f, 0f, 6f), 1002) };
            // Seeds Unity's random generator so the walk, moves, jumps, switches and spins come
            // out the same on every run.
            UnityEngine.Random.InitState(3);

            clown.GetComponent<EnemyVision>().VisionTrigger(players[0]);
            HashSet<PlayerAvatar> targets = new HashSet<PlayerAvatar>();
            int attackFrames = 0, walked = 0, moved = 0, movedRun = 0, longestMove = 0;
            float yaw = clown.transform.eulerAngles.y, run = 0f, longestRun = 0f;
            // Steps at most 600 frames, 10 s, and stops as soon as the clown leaves the three
            // attack states.
            for (int i = 0; i < 600 && IsAttacking(clown); i++)
            {
                World.Frames(1);
                // Only frames spent in Attack count toward the duration, not AttackStart or
                // AttackEnd.
                attackFrames += clown.currentState == EnemyBeamer.State.Attack ? 1 : 0;
                targets.Add(World.GetField<PlayerAvatar>(clown, "playerTarget"));
                // A frame whose navigation destination sits on a player counts as walking; any
                // other counts as a random move, and movedRun counts how many such frames follow
                // one another.
                if (players.Any(p => Vector3.Distance(nav.destination, p.transform.position) < 0.01f)) { walked++; movedRun = 0; }
                else { moved++; longestMove = Mathf.Max(longestMove, ++movedRun); }
                // DeltaAngle gives the signed yaw change in -180..180, so a wrap from 359 to 1
                // degree reads as +2. run keeps adding turns of the same sign and restarts from
                // the current turn when the sign flips, so it holds the present one-way turn.
                float turn = Mathf.DeltaAngle(yaw, clown.transform.eulerAngles.y);
                yaw = clown.transform.eulerAngles.y;
                run = turn * run > 0f ? run + turn : turn;
                longestRun = Mathf.Max(longestRun, Mathf.Abs(run));
            }

            Assert.Equal(EnemyBeamer.State.Seek, clown.currentState);
            // With the reversed 4 and 2 the beam lasts 2 to 4 s, 120 to 240 frames; the bounds
            // allow a little over one frame either side.
            Assert.InRange(attackFrames / 60f, 1.98f, 4.02f);
            Assert.True(walked > 0 && moved > 0, $"walked {walked}, moved {moved}");
            // A random move's point stands for the frames the agent takes to reach it.
            Assert.True(longestMove > 5, "longest random move " + longestMove);
            Assert.True(clown.GetComponent<EnemyRigidbody>().jumpImpulses > 0);
            Assert.True(clown.GetComponent<Rigidbody>().velocity.y > 0f);
            // Sorted by name the set must be exactly A then B: both players were targeted and no
            // other value was ever recorded.
            Assert.Equal(players, targets.OrderBy(p => p.name));
            // Target changes went out through the clown's PhotonView for both view ids.
            Assert.Contains(1002, rpcs.ViewIds);
            Assert.Contains(1001, rpcs.ViewIds);
            // More than 540 degrees one way, one and a half turns; at 1500 degrees per second a
            // frame turns 25 degrees, so that needs at least 22 frames of spin.
            Assert.True(longestRun > 540f, "longest one-way turn " + longestRun);
        }

        [Fact]
        public void TargetSwitchNeedsAnotherPlayerInRangeAndFallsBackToTheLastSwitched()
        {
            using World world = new World();
            Load(world, Still + "ZeroAttackStartDelay = true\nBeamDurationMinSeconds = 10\nBeamDurationMaxSeconds = 10\n");
            EnemyBeamer clown = Clown();
            PlayerAvatar a = Level.Player("A", new Vector3(0f, 0f, 6f), 1001);
            // B starts 40 m away, and the 90 frames below must show A as the only target.
            PlayerAvatar b = Level.Player("B", new Vector3(0f, 0f, 40f), 1002);
            UnityEngine.Random.InitState(7);

            clown.GetComponent<EnemyVision>().VisionTrigger(a);
            Assert.Equal(new[] { a }, TargetsOver(clown, 90).Distinct());

            // Moving B 3 m beside A brings it in range; within 60 frames the clown must switch to
            // it.
            b.transform.position = new Vector3(3f, 0f, 6f);
            Assert.Contains(b, TargetsOver(clown, 60));

            // The target turns back to A by the game's own RPC; B, the last switched, is the only other one.
            WaitFor(clown, b);
            // The game's own target RPC, carrying A's view id 1001.
            clown.GetComponent<PhotonView>().RPC("UpdatePlayerTargetRPC", RpcTarget.All, 1001);
            Assert.Equal(a, World.GetField<PlayerAvatar>(clown, "playerTarget"));
            Assert.Contains(b, TargetsOver(clown, 60));
        }

        [Fact]
        public void ClientsNeverMoveJumpSpinOrRetarget()
        {
            using World world = new World(multiplayer: true, masterClient: false);
            // Spin at every chance, so any turn on the client would show in the yaw.
            Load(world, "AttackSpinChancePercent = 100\n");
            EnemyBeamer clown = Clown();
            TargetRpcLog rpcs = clown.gameObject.AddComponent<TargetRpcLog>();
            PlayerAvatar a = Level.Player("A", new Vector3(0f, 0f, 6f), 1001);
            Level.Player("B", new Vector3(3f, 0f, 6f), 1002);

            clown.GetComponent<EnemyVision>().VisionTrigger(a);
            // The client still enters AttackStart on sight; movement, jumps, spins and target
            // changes are left to the host.
            Assert.Equal(EnemyBeamer.State.AttackStart, clown.currentState);
            float largestYaw = 0f;
            // 240 frames, 4 s, with the target checked every frame and the largest yaw away from 0
            // kept.
            for (int i = 0; i < 240; i++)
            {
                World.Frames(1);
                Assert.Equal(a, World.GetField<PlayerAvatar>(clown, "playerTarget"));
                largestYaw = Mathf.Max(largestYaw, Mathf.Abs(Mathf.DeltaAngle(0f, clown.transform.eulerAngles.y)));
            }

            Assert.Equal(EnemyBeamer.State.Seek, clown.currentState);
            // The clown stays at the origin with no path, no jump impulse, no target RPC and under
            // one degree of yaw.
            Assert.Equal(Vector3.zero, clown.transform.position);
            Assert.False(clown.GetComponent<EnemyNavMeshAgent>().hasPath);
            Assert.Equal(0, clown.GetComponent<EnemyRigidbody>().jumpImpulses);
            Assert.Empty(rpcs.ViewIds);
            Assert.True(largestYaw < 1f, "turned " + largestYaw);
        }

        [Fact]
        public void NoKickTargetsAndAttacksOrSeeksAClosePlayer()
        {
            using World world = new World();
            Load(world, "DisableKickAttack = true\nZeroAttackStartDelay = true\nBeamDurationMaxSeconds = 1\n");
            EnemyBeamer clown = Clown();
            PlayerAvatar close = Level.Player("Close", new Vector3(0f, 0f, 1f), 1001);

            clown.GetComponent<EnemyVision>().VisionTrigger(close);
            // With the kick disabled the clown targets the player 1 m away and starts the beam
            // instead.
            Assert.Equal(EnemyBeamer.State.AttackStart, clown.currentState);
            Assert.Equal(close, World.GetField<PlayerAvatar>(clown, "playerTarget"));
            // BeamDurationMaxSeconds of 1 ends the beam well inside 300 frames.
            for (int i = 0; i < 300 && IsAttacking(clown); i++)
            {
                World.Frames(1);
            }

            // Back in Seek with the laser cooling down: seeing the player again seeks it.
            Assert.Equal(EnemyBeamer.State.Seek, clown.currentState);
            clown.GetComponent<EnemyVision>().VisionTrigger(close);
            // The state stays Seek, the seek destination becomes the player's position and
            // meleePlayer stays false.
            Assert.Equal(EnemyBeamer.State.Seek, clown.currentState);
            Assert.Equal(close.transform.position, World.GetField<Vector3>(clown, "seekDestination"));
            Assert.False(World.GetField<bool>(clown, "meleePlayer"));
        }

        [Fact]
        public void BodyTurnsAtTrackSpeedAndLaserPitchesToTheVisionPoint()
        {
            using World world = new World();
            Load(world, Still + "AttackTrackSpeed = 30\nAttackRandomTargetSwitchEnabled = false\n");
            EnemyBeamer clown = Clown();
            // The player stands 6 m along x and 3 m up, so the body must turn to a yaw of 90
            // degrees and the laser must pitch up.
            PlayerAvatar high = Level.Player("High", new Vector3(6f, 3f, 0f), 1001);

            clown.GetComponent<EnemyVision>().VisionTrigger(high);
            // 30/s at 60 fps eases half way per frame: 45 of the 90 degrees to the player.
            World.Frames(1);
            // Checked to one decimal place.
            Assert.Equal(45f, clown.transform.eulerAngles.y, 1);
            Assert.Equal(LaserPitchTo(clown, high), clown.laserRayTransform.localEulerAngles.x, 1);

            // Each later frame halves the remaining gap again, so 50 frames leave far less than a
            // tenth of a degree.
            World.Frames(50);
            Assert.Equal(90f, clown.transform.eulerAngles.y, 1);
            // DeltaAngle compares the pitches across the 0/360 wrap, since an upward pitch reads
            // near 360.
            Assert.InRange(Mathf.DeltaAngle(LaserPitchTo(clown, high), clown.laserRayTransform.localEulerAngles.x), -1f, 1f);
        }

        [Fact]
        public void LaserPitchFollowsAClimbingTargetAtOneRateWhicheverWayTheClownFaces()
        {
            // The same climb measured with the player in front of the clown and behind it, at z of
            // 6 and -6.
            float facingForward = PitchShareAfterClimb(6f);
            float facingBack = PitchShareAfterClimb(-6f);

            // 2 x deltaTime per frame covers about 0.87 of the change in 1 s.
            Assert.Equal(0.87f, facingForward, 2);
            // Each frame keeps 1 - 2/60 of the gap, and (29/30)^60 is about 0.13, so about 0.87 is
            // covered; facing back must match to two decimals.
            Assert.Equal(facingForward, facingBack, 2);
        }

        /// <summary>
        /// The share of a target's 5 m climb that the laser pitch covers in 1 s of the beam, the
        /// target standing at z on the clown's level.
        /// </summary>
        private static float PitchShareAfterClimb(float z)
        {
            using World world = new World();
            Load(world, Still + "AttackTrackSpeed = 6\nAttackRandomTargetSwitchEnabled = false\nZeroAttackStartDelay = true\nBeamDurationMinSeconds = 5\nBeamDurationMaxSeconds = 5\n");
            EnemyBeamer clown = Clown();
            PlayerAvatar player = Level.Player("Climber", new Vector3(0f, 0f, z), 1001);
            clown.GetComponent<EnemyVision>().VisionTrigger(player);
            // 120 frames, 2 s, bring the beam into Attack and let the aim settle; the 5 s beam is
            // still on when the measure ends at 3 s.
            World.Frames(120);
            Assert.Equal(EnemyBeamer.State.Attack, clown.currentState);

            float from = clown.laserRayTransform.localEulerAngles.x;
            // The player rises 5 m; to is the pitch the laser would then need.
            player.transform.position += Vector3.up * 5f;
            float to = LaserPitchTo(clown, player);
            World.Frames(60);
            // The share is the pitch covered over the pitch needed, both signed DeltaAngle values,
            // so the 0/360 wrap does not spoil the ratio.
            return Mathf.DeltaAngle(from, clown.laserRayTransform.localEulerAngles.x) / Mathf.DeltaAngle(from, to);
        }

        private static ClownBeamTrackingEnhancements Load(World world, string settings)
        {
            // The settings go under a [Clown] section of the plugin's config file, written before
            // the plugin loads.
            World.WriteConfig(ClownBeamTrackingEnhancements.PluginGuid, "[Clown]\n" + settings);
            return world.Load<ClownBeamTrackingEnhancements>();
        }

        /// <summary>
        /// A clown at the origin, one frame on (Spawn to Idle).
        /// </summary>
        private static EnemyBeamer Clown()
        {
            EnemyBeamer clown = Level.BuildClown(Vector3.zero).GetComponent<EnemyBeamer>();
            World.Frames(1);
            return clown;
        }

        private static bool IsAttacking(EnemyBeamer clown) =>
            clown.currentState == EnemyBeamer.State.AttackStart || clown.currentState == EnemyBeamer.State.Attack || clown.currentState == EnemyBeamer.State.AttackEnd;

        private static List<PlayerAvatar> TargetsOver(EnemyBeamer clown, int frames)
        {
            List<PlayerAvatar> targets = new List<PlayerAvatar>();
            for (int i = 0; i < frames; i++)
            {
                World.Frames(1);
                targets.Add(World.GetField<PlayerAvatar>(clown, "playerTarget"));
            }

            return targets;
        }

        private static void WaitFor(EnemyBeamer clown, PlayerAvatar target)
        {
            // Gives up after 120 frames without failing; later checks then show whether the target
            // was reached.
            for (int i = 0; i < 120 && World.GetField<PlayerAvatar>(clown, "playerTarget") != target; i++)
            {
                World.Frames(1);
            }
        }

        /// <summary>
        /// Pitch, as Unity's 0..360 euler x, of the line from the laser origin to the player's
        /// vision point.
        /// </summary>
        private static float LaserPitchTo(EnemyBeamer clown, PlayerAvatar player) =>
            Quaternion.LookRotation(player.PlayerVisionTarget.VisionTransform.position - clown.laserRayTransform.position).eulerAngles.x;

        /// <summary>
        /// Records the target RPCs that the clown's PhotonView carries.
        /// </summary>
        private sealed class TargetRpcLog : MonoBehaviour
        {
            public readonly List<int> ViewIds = new List<int>();

            /// <summary>
            /// Named like the clown's target RPC, so each view id sent through the view is
            /// recorded.
            /// </summary>
            private void UpdatePlayerTargetRPC(int viewId) => ViewIds.Add(viewId);
        }
    }
}
