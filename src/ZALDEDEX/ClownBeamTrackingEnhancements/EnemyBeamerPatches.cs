/*
 * Harmony patches that take over the beamer enemy's attack behaviour and turn its senses up by
 * config multipliers. Cached field references and a delegate reach the enemy's private fields and
 * its UpdateState method. The OnVision prefix picks a target and starts the attack. The
 * StateAttack prefix replaces the attack state: on its first frame it sets a beam duration and
 * resets per-enemy timers, and every frame it runs spin, aim, walk, random move, jump and target
 * switch before counting down to AttackEnd. The RotationLogic and VerticalAimLogic prefixes then
 * turn the body and laser toward the aim this produces. Per-enemy state is kept in two
 * dictionaries keyed by Unity instance ID, and only the master client or a solo game moves the
 * enemy or changes its target.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace ZALDEDEX.ClownBeamTrackingEnhancements
{
    /// <summary>
    /// The class-level HarmonyPatch attribute lets Harmony find the patch methods below, and each
    /// of them names its own target method through its own attribute.
    /// </summary>
    [HarmonyPatch]
    internal static class EnemyBeamerPatches
    {
        /// <summary>
        /// These accessors are built once, when the class initializes, and every patch reuses them;
        /// reading or assigning through a FieldRef works directly on the private field of the given
        /// instance.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyBeamer, Enemy> FR_Enemy =
            AccessTools.FieldRefAccess<EnemyBeamer, Enemy>("enemy");

        private static readonly AccessTools.FieldRef<EnemyBeamer, PhotonView> FR_PhotonView =
            AccessTools.FieldRefAccess<EnemyBeamer, PhotonView>("photonView");

        private static readonly AccessTools.FieldRef<EnemyBeamer, Quaternion> FR_AimHorizontalTarget =
            AccessTools.FieldRefAccess<EnemyBeamer, Quaternion>("aimHorizontalTarget");

        private static readonly AccessTools.FieldRef<EnemyBeamer, float> FR_AimHorizontalResult =
            AccessTools.FieldRefAccess<EnemyBeamer, float>("aimHorizontalResult");

        private static readonly AccessTools.FieldRef<EnemyBeamer, float> FR_AimHorizontalLerp =
            AccessTools.FieldRefAccess<EnemyBeamer, float>("aimHorizontalLerp");

        private static readonly AccessTools.FieldRef<EnemyBeamer, Quaternion> FR_AimVerticalTarget =
            AccessTools.FieldRefAccess<EnemyBeamer, Quaternion>("aimVerticalTarget");

        private static readonly AccessTools.FieldRef<EnemyBeamer, bool> FR_StateImpulse =
            AccessTools.FieldRefAccess<EnemyBeamer, bool>("stateImpulse");

        private static readonly AccessTools.FieldRef<EnemyBeamer, float> FR_StateTimer =
            AccessTools.FieldRefAccess<EnemyBeamer, float>("stateTimer");

        private static readonly AccessTools.FieldRef<EnemyBeamer, float> FR_LaserRange =
            AccessTools.FieldRefAccess<EnemyBeamer, float>("laserRange");

        private static readonly AccessTools.FieldRef<EnemyBeamer, PlayerAvatar> FR_PlayerTarget =
            AccessTools.FieldRefAccess<EnemyBeamer, PlayerAvatar>("playerTarget");

        private static readonly AccessTools.FieldRef<EnemyBeamer, float> FR_LaserCooldown =
            AccessTools.FieldRefAccess<EnemyBeamer, float>("laserCooldown");

        private static readonly AccessTools.FieldRef<EnemyBeamer, Vector3> FR_SeekDestination =
            AccessTools.FieldRefAccess<EnemyBeamer, Vector3>("seekDestination");

        /// <summary>
        /// Every state change made in this class goes through this delegate to the private
        /// UpdateState, rather than writing currentState directly.
        /// </summary>
        private static readonly Action<EnemyBeamer, EnemyBeamer.State> CallUpdateState =
            AccessTools.MethodDelegate<Action<EnemyBeamer, EnemyBeamer.State>>(
                AccessTools.Method(typeof(EnemyBeamer), "UpdateState"));

        private static readonly AccessTools.FieldRef<EnemyBeamer, Vector3> FR_MeleeTarget =
            AccessTools.FieldRefAccess<EnemyBeamer, Vector3>("meleeTarget");

        private static readonly AccessTools.FieldRef<EnemyBeamer, bool> FR_MeleePlayer =
            AccessTools.FieldRefAccess<EnemyBeamer, bool>("meleePlayer");

        private static readonly AccessTools.FieldRef<EnemyBeamer, Quaternion> FR_HorizontalRotationTarget =
            AccessTools.FieldRefAccess<EnemyBeamer, Quaternion>("horizontalRotationTarget");

        // Enemyコンポーネント系
        private static readonly AccessTools.FieldRef<EnemyVision, PlayerAvatar> FR_VisionTriggeredPlayer =
            AccessTools.FieldRefAccess<EnemyVision, PlayerAvatar>("onVisionTriggeredPlayer");

        /// <summary>
        /// This flag is read in OnVision_Prefix, which puts off its decision while the enemy is
        /// mid-jump.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyJump, bool> FR_EnemyJump_Jumping =
            AccessTools.FieldRefAccess<EnemyJump, bool>("jumping");

        private static readonly AccessTools.FieldRef<EnemyGrounded, bool> FR_EnemyGrounded_Grounded =
            AccessTools.FieldRefAccess<EnemyGrounded, bool>("grounded");

        /// <summary>
        /// Grabbed and teleportedTimer both block the physics jump in PerformMeaninglessJumpNow,
        /// and the wrapped Unity Rigidbody is what receives the jump impulse.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyRigidbody, bool> FR_EnemyRigidbody_Grabbed =
            AccessTools.FieldRefAccess<EnemyRigidbody, bool>("grabbed");

        private static readonly AccessTools.FieldRef<EnemyRigidbody, float> FR_EnemyRigidbody_TeleportedTimer =
            AccessTools.FieldRefAccess<EnemyRigidbody, float>("teleportedTimer");

        private static readonly AccessTools.FieldRef<EnemyRigidbody, Rigidbody> FR_EnemyRigidbody_Rigidbody =
            AccessTools.FieldRefAccess<EnemyRigidbody, Rigidbody>("rb");

        /// <summary>
        /// RotationLogic_Prefix reads the agent velocity to face the walking direction outside
        /// attack and melee states.
        /// </summary>
        private static readonly AccessTools.FieldRef<EnemyNavMeshAgent, Vector3> FR_EnemyNavMeshAgent_AgentVelocity =
            AccessTools.FieldRefAccess<EnemyNavMeshAgent, Vector3>("AgentVelocity");

        /// <summary>
        /// Holds the vision and hearing values as they were before any multiplier was applied, so
        /// each new scaling starts from these base values and never compounds on an earlier result.
        /// </summary>
        private sealed class SenseOriginal
        {
            public float VisionDistance;
            public float VisionDistanceClose;
            public float VisionDistanceCloseCrouch;

            public float VisionDotStanding;
            public float VisionDotCrouch;
            public float VisionDotCrawl;
            public float PhysObjectVisionDot;

            public float HearingRangeMultiplier;
        }

        /// <summary>
        /// Holds one snapshot per beamer component, keyed by GetInstanceID and filled on the first
        /// ApplySenseMultipliers call for that instance.
        /// </summary>
        private static readonly Dictionary<int, SenseOriginal> SenseOriginals =
            new Dictionary<int, SenseOriginal>();

        /// <summary>
        /// This check guards every behaviour that moves the enemy, makes it jump or changes its
        /// target, so only the authoritative game instance drives them.
        /// </summary>
        private static bool IsMasterOrSolo()
        {
            return SemiFunc.IsMasterClientOrSingleplayer();
        }

        /// <summary>
        /// When the private enemy field is still null, the Enemy component is looked up on the same
        /// object and written back into the field, so later calls find it there.
        /// </summary>
        private static Enemy GetEnemy(EnemyBeamer beamer)
        {
            if (beamer == null) return null;

            Enemy enemy = FR_Enemy(beamer);
            if (enemy == null)
            {
                enemy = beamer.GetComponent<Enemy>();
                if (enemy != null)
                {
                    FR_Enemy(beamer) = enemy;
                }
            }

            return enemy;
        }

        /// <summary>
        /// Uses the same lazy fill as GetEnemy, writing the found PhotonView back into the private
        /// field; SetTargetAndSync needs this view to send its RPC.
        /// </summary>
        private static PhotonView GetPhotonView(EnemyBeamer beamer)
        {
            if (beamer == null) return null;

            PhotonView pv = FR_PhotonView(beamer);
            if (pv == null)
            {
                pv = beamer.GetComponent<PhotonView>();
                if (pv != null)
                {
                    FR_PhotonView(beamer) = pv;
                }
            }

            return pv;
        }

        private static EnemyVision GetEnemyVision(Enemy enemy)
        {
            if (enemy == null) return null;
            return enemy.GetComponent<EnemyVision>();
        }

        private static EnemyStateInvestigate GetEnemyStateInvestigate(Enemy enemy)
        {
            if (enemy == null) return null;
            return enemy.GetComponent<EnemyStateInvestigate>();
        }

        /// <summary>
        /// Looks on the Enemy's object first and falls back to the beamer's own object, returning
        /// null when neither exists or both arguments are null. The next three getters follow the
        /// same order.
        /// </summary>
        private static EnemyRigidbody GetEnemyRigidbody(Enemy enemy, EnemyBeamer beamer)
        {
            if (enemy != null)
            {
                EnemyRigidbody rb = enemy.GetComponent<EnemyRigidbody>();
                if (rb != null) return rb;
            }

            if (beamer != null)
            {
                return beamer.GetComponent<EnemyRigidbody>();
            }

            return null;
        }

        private static EnemyNavMeshAgent GetEnemyNavMeshAgent(Enemy enemy, EnemyBeamer beamer)
        {
            if (enemy != null)
            {
                EnemyNavMeshAgent nav = enemy.GetComponent<EnemyNavMeshAgent>();
                if (nav != null) return nav;
            }

            if (beamer != null)
            {
                return beamer.GetComponent<EnemyNavMeshAgent>();
            }

            return null;
        }

        private static EnemyJump GetEnemyJump(Enemy enemy, EnemyBeamer beamer)
        {
            if (enemy != null)
            {
                EnemyJump jump = enemy.GetComponent<EnemyJump>();
                if (jump != null) return jump;
            }

            if (beamer != null)
            {
                return beamer.GetComponent<EnemyJump>();
            }

            return null;
        }

        private static EnemyGrounded GetEnemyGrounded(Enemy enemy, EnemyBeamer beamer)
        {
            if (enemy != null)
            {
                EnemyGrounded grounded = enemy.GetComponent<EnemyGrounded>();
                if (grounded != null) return grounded;
            }

            if (beamer != null)
            {
                return beamer.GetComponent<EnemyGrounded>();
            }

            return null;
        }

        /// <summary>
        /// Returns the private playerTarget field, which can be null when the enemy has no target;
        /// every caller checks for that.
        /// </summary>
        private static PlayerAvatar GetTarget(EnemyBeamer beamer)
        {
            if (beamer == null) return null;
            return FR_PlayerTarget(beamer);
        }

        /// <summary>
        /// Timers here are countdowns in seconds, reduced by Time.deltaTime each frame, and a
        /// behaviour fires when its timer reaches zero or below. LastTargetViewId stores the Photon
        /// view ID of the last player picked by a random switch, where 0 means none yet. The Spin
        /// fields override the body's yaw in RotationLogic_Prefix for as long as Spinning is true.
        /// MoveTarget holds the point of the last random move until the agent reaches it.
        /// </summary>
        private sealed class AttackRuntime
        {
            public float NextMoveTimer;
            public Vector3? MoveTarget;
            public float NextJumpTimer;

            public float NextTargetSwitchTimer;
            public int LastTargetViewId;

            public float NextSpinCheckTimer;
            public bool Spinning;
            public float SpinTimer;
            public float SpinYaw;
            public float SpinSpeedDegPerSec;
        }

        private static readonly Dictionary<int, AttackRuntime> AttackRuntimes =
            new Dictionary<int, AttackRuntime>();

        /// <summary>
        /// On first use this creates the entry with random first delays for each behaviour. For
        /// example, the first random move comes 0.15 to 0.55 s after creation and the first jump
        /// 0.45 to 1.35 s after it.
        /// </summary>
        private static AttackRuntime GetRuntime(EnemyBeamer beamer)
        {
            if (beamer == null) return null;

            int key = beamer.GetInstanceID();
            if (!AttackRuntimes.TryGetValue(key, out AttackRuntime rt))
            {
                rt = new AttackRuntime();
                rt.NextMoveTimer = UnityEngine.Random.Range(0.15f, 0.55f);
                rt.NextJumpTimer = UnityEngine.Random.Range(0.45f, 1.35f);
                rt.NextTargetSwitchTimer = UnityEngine.Random.Range(0.05f, 0.25f);
                rt.NextSpinCheckTimer = UnityEngine.Random.Range(0.35f, 1.1f);
                rt.LastTargetViewId = 0;
                rt.Spinning = false;
                rt.SpinTimer = 0f;
                rt.SpinYaw = 0f;
                rt.SpinSpeedDegPerSec = 0f;
                AttackRuntimes[key] = rt;
            }

            return rt;
        }
        /// <summary>
        /// A target with no photonView is ignored, because its ViewID is what the RPC sends. The
        /// field is written locally first, and in multiplayer the RPC goes to RpcTarget.All, which
        /// includes the sender.
        /// </summary>
        private static void SetTargetAndSync(EnemyBeamer beamer, PlayerAvatar target)
        {
            if (beamer == null || target == null || target.photonView == null) return;

            FR_PlayerTarget(beamer) = target;

            if (GameManager.Multiplayer())
            {
                PhotonView pv = GetPhotonView(beamer);
                if (pv != null)
                {
                    pv.RPC("UpdatePlayerTargetRPC", RpcTarget.All, new object[]
                    {
                        target.photonView.ViewID
                    });
                }
            }
        }
        /// <summary>
        /// While a spin runs this returns early, so the aim target stays at its last value and
        /// RotationLogic_Prefix uses SpinYaw instead.
        /// </summary>
        private static void UpdateAimHorizontalToTarget(EnemyBeamer beamer)
        {
            AttackRuntime rt = GetRuntime(beamer);
            if (rt != null && rt.Spinning)
            {
                return;
            }

            PlayerAvatar target = GetTarget(beamer);
            if (target == null || target.PlayerVisionTarget == null || target.PlayerVisionTarget.VisionTransform == null)
            {
                return;
            }

            // Aiming from bottomTransform when it exists measures the direction from the enemy's
            // base, with the transform's own position as the fallback.
            Vector3 from = beamer.bottomTransform != null ? beamer.bottomTransform.position : beamer.transform.position;
            Vector3 to = target.PlayerVisionTarget.VisionTransform.position;
            Vector3 dir = to - from;
            // A squared length under 0.0001 means the two points are less than 1 cm apart, and
            // LookRotation would have no usable direction.
            if (dir.sqrMagnitude < 0.0001f)
            {
                return;
            }

            Quaternion worldRot = Quaternion.LookRotation(dir);
            // Only the yaw is kept, so the body turns flat; pitch is handled separately by
            // VerticalAimLogic_Prefix.
            worldRot = Quaternion.Euler(0f, worldRot.eulerAngles.y, 0f);

            FR_AimHorizontalTarget(beamer) = worldRot;
            // Resetting the offset to 0 makes RotationLogic_Prefix, which adds this result to the
            // target yaw, face the player exactly.
            FR_AimHorizontalResult(beamer) = 0f;
        }

        /// <summary>
        /// Sets the agent's destination to the target's position on every frame it is called. The
        /// callers run it just before ApplyAttackRandomMove, so when a random move fires on the
        /// same frame, its destination replaces this one, and it stands until the agent is within
        /// 0.25 m of it.
        /// </summary>
        private static void ApplyAttackWalkForward(EnemyBeamer beamer)
        {
            if (!ClownBeamTrackingEnhancements.CfgAttackWalkEnabled.Value) return;
            if (!IsMasterOrSolo()) return;

            PlayerAvatar target = GetTarget(beamer);
            if (target == null) return;

            Enemy enemy = GetEnemy(beamer);
            EnemyNavMeshAgent nav = GetEnemyNavMeshAgent(enemy, beamer);
            if (nav == null) return;

            AttackRuntime rt = GetRuntime(beamer);
            if (rt != null && rt.MoveTarget.HasValue)
            {
                Vector3 toMoveTarget = rt.MoveTarget.Value - nav.transform.position;
                toMoveTarget.y = 0f;
                if (toMoveTarget.sqrMagnitude > 0.0625f) return;
                rt.MoveTarget = null;
            }

            nav.Stop(0f);
            nav.SetDestination(target.transform.position);
        }
        /// <summary>
        /// When its countdown expires, this picks a point 0.8 to 2.2 m away along a random mix of
        /// the body's right and forward axes. For example, rx = 0.5, rz = -0.5 and dist = 1.5 give
        /// a point 1.5 m diagonally back and to the right, after the direction is flattened and
        /// normalized.
        /// </summary>
        private static void ApplyAttackRandomMove(EnemyBeamer beamer)
        {
            if (!ClownBeamTrackingEnhancements.CfgAttackRandomMoveEnabled.Value) return;
            if (!IsMasterOrSolo()) return;

            Enemy enemy = GetEnemy(beamer);
            if (beamer == null || enemy == null) return;

            EnemyNavMeshAgent nav = GetEnemyNavMeshAgent(enemy, beamer);
            if (nav == null) return;

            AttackRuntime rt = GetRuntime(beamer);
            if (rt == null) return;

            rt.NextMoveTimer -= Time.deltaTime;
            if (rt.NextMoveTimer > 0f) return;

            // After a move fires, the next one is scheduled 0.18 to 0.75 s later, which is a
            // longer range than the first delay.
            rt.NextMoveTimer = UnityEngine.Random.Range(0.18f, 0.75f);

            EnemyRigidbody enemyRigidbody = GetEnemyRigidbody(enemy, beamer);
            Vector3 basePos = enemyRigidbody != null ? enemyRigidbody.transform.position : beamer.transform.position;

            Vector3 right = beamer.transform.right;
            Vector3 forward = beamer.transform.forward;

            float rx = UnityEngine.Random.Range(-1f, 1f);
            float rz = UnityEngine.Random.Range(-1f, 1f);

            float dist = UnityEngine.Random.Range(0.8f, 2.2f);

            Vector3 dir = right * rx + forward * rz;
            // A mix shorter than 0.1 m, for example when both random values are near zero, falls
            // back to straight forward so that Normalize has a real direction to work with.
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = forward;
            }
            dir.y = 0f;
            dir.Normalize();

            Vector3 moveTo = basePos + dir * dist;
            rt.MoveTarget = moveTo;

            nav.Stop(0f);
            nav.SetDestination(moveTo);
        }

        /// <summary>
        /// Makes a physical hop only when the enemy is grounded, not stunned, not grabbed, and not
        /// inside its teleport timer; in any other case it does nothing. The horizontal direction
        /// is flattened and normalized, with the body's forward as the fallback.
        /// </summary>
        private static void PerformMeaninglessJumpNow(EnemyBeamer beamer, Vector3 horizontalDir)
        {
            if (!IsMasterOrSolo()) return;

            Enemy enemy = GetEnemy(beamer);
            EnemyRigidbody rb = GetEnemyRigidbody(enemy, beamer);
            Rigidbody unityRb = rb != null ? FR_EnemyRigidbody_Rigidbody(rb) : null;

            if (beamer == null || enemy == null || rb == null || unityRb == null) return;
            if (enemy.IsStunned()) return;
            if (FR_EnemyRigidbody_Grabbed(rb)) return;
            if (FR_EnemyRigidbody_TeleportedTimer(rb) > 0f) return;

            EnemyGrounded grounded = GetEnemyGrounded(enemy, beamer);
            if (grounded == null || !FR_EnemyGrounded_Grounded(grounded)) return;

            horizontalDir.y = 0f;
            if (horizontalDir.sqrMagnitude < 0.001f)
            {
                horizontalDir = beamer.transform.forward;
                horizontalDir.y = 0f;
            }
            horizontalDir.Normalize();

            // EnemyJump の設定値を流用するが、物理ジャンプは beamer 側で実行する
            float surfaceJumpForceUp = 5f;
            // When no EnemyJump component exists these defaults apply, so a direction of (1,0,0)
            // gives an impulse of (2,5,0).
            float surfaceJumpForceSide = 2f;

            EnemyJump jump = GetEnemyJump(enemy, beamer);
            if (jump != null)
            {
                surfaceJumpForceUp = jump.surfaceJumpForceUp;
                surfaceJumpForceSide = jump.surfaceJumpForceSide;
            }

            // The game's own JumpImpulse on EnemyRigidbody is called before the raw Unity impulse,
            // and the raw AddForce uses the up and side strengths chosen above.
            rb.JumpImpulse();

            Vector3 force = horizontalDir * surfaceJumpForceSide + Vector3.up * surfaceJumpForceUp;
            unityRb.AddForce(force, ForceMode.Impulse);
        }

        /// <summary>
        /// After the first jump, later jumps are spaced 0.35 to 2.1 s apart. The random local
        /// direction here is not normalized, because PerformMeaninglessJumpNow normalizes it and
        /// can still refuse the jump.
        /// </summary>
        private static void ApplyAttackRandomJump(EnemyBeamer beamer)
        {
            if (!ClownBeamTrackingEnhancements.CfgAttackRandomJumpEnabled.Value) return;
            if (!IsMasterOrSolo()) return;

            Enemy enemy = GetEnemy(beamer);
            EnemyRigidbody rb = GetEnemyRigidbody(enemy, beamer);
            if (beamer == null || enemy == null || rb == null) return;

            AttackRuntime rt = GetRuntime(beamer);
            if (rt == null) return;

            rt.NextJumpTimer -= Time.deltaTime;
            if (rt.NextJumpTimer > 0f) return;

            rt.NextJumpTimer = UnityEngine.Random.Range(0.35f, 2.1f);

            Vector3 right = beamer.transform.right;
            Vector3 forward = beamer.transform.forward;

            float x = UnityEngine.Random.Range(-1f, 1f);
            float z = UnityEngine.Random.Range(-1f, 1f);

            Vector3 dir = right * x + forward * z;
            if (dir.sqrMagnitude < 0.001f)
            {
                dir = forward;
            }

            PerformMeaninglessJumpNow(beamer, dir);
        }
        /// <summary>
        /// Every 0.1 to 0.8 s this picks a random other player whose vision point lies within laser
        /// range of laserStartTransform. The range is clamped to 1 to 300 in the same way as in
        /// LaserLogic_Prefix.
        /// </summary>
        private static void ApplyAttackRandomTargetSwitch(EnemyBeamer beamer)
        {
            if (!ClownBeamTrackingEnhancements.CfgAttackRandomTargetSwitchEnabled.Value) return;
            if (!IsMasterOrSolo()) return;
            if (beamer == null) return;

            AttackRuntime rt = GetRuntime(beamer);
            if (rt == null) return;

            rt.NextTargetSwitchTimer -= Time.deltaTime;
            if (rt.NextTargetSwitchTimer > 0f) return;

            rt.NextTargetSwitchTimer = UnityEngine.Random.Range(0.1f, 0.8f);

            PlayerAvatar current = GetTarget(beamer);

            float range = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgLaserRange.Value, 1f, 300f);
            Vector3 from = beamer.laserStartTransform != null ? beamer.laserStartTransform.position : beamer.transform.position;

            List<PlayerAvatar> players = SemiFunc.PlayerGetList();
            if (players == null || players.Count == 0) return;

            List<PlayerAvatar> candidates = new List<PlayerAvatar>();
            for (int i = 0; i < players.Count; i++)
            {
                PlayerAvatar p = players[i];
                if (p == null || p.photonView == null || p.PlayerVisionTarget == null || p.PlayerVisionTarget.VisionTransform == null) continue;

                if (current != null && p == current) continue;
                // The first pass also skips the player chosen by the previous random switch, which
                // can differ from the current target when OnVision_Prefix has changed the target
                // in the meantime.
                if (rt.LastTargetViewId != 0 && p.photonView.ViewID == rt.LastTargetViewId) continue;

                float dist = Vector3.Distance(from, p.PlayerVisionTarget.VisionTransform.position);
                if (dist > range) continue;

                candidates.Add(p);
            }

            // The second pass drops only the last-switch exclusion. For example, with A as the
            // current target, B as the last one switched to, and C out of range, the first pass is
            // empty and the second pass returns B. With only the current target in range, no
            // switch happens.
            if (candidates.Count == 0)
            {
                for (int i = 0; i < players.Count; i++)
                {
                    PlayerAvatar p = players[i];
                    if (p == null || p.photonView == null || p.PlayerVisionTarget == null || p.PlayerVisionTarget.VisionTransform == null) continue;
                    if (current != null && p == current) continue;

                    float dist = Vector3.Distance(from, p.PlayerVisionTarget.VisionTransform.position);
                    if (dist > range) continue;

                    candidates.Add(p);
                }
            }

            if (candidates.Count == 0) return;

            PlayerAvatar next = candidates[UnityEngine.Random.Range(0, candidates.Count)];
            if (next == null || next.photonView == null) return;

            SetTargetAndSync(beamer, next);
            // The pick is recorded and the aim is updated at once, so the body starts turning
            // toward the new target on this frame.
            rt.LastTargetViewId = next.photonView.ViewID;

            UpdateAimHorizontalToTarget(beamer);
        }

        /// <summary>
        /// While a spin runs, SpinYaw moves forward by speed times deltaTime each frame until
        /// SpinTimer runs out; then the next check is scheduled 0.35 to 1.45 s later. A chance of 0
        /// or less stops even the check timer from counting down.
        /// </summary>
        private static void ProcessAttackSpinSweep(EnemyBeamer beamer)
        {
            if (!IsMasterOrSolo()) return;

            AttackRuntime rt = GetRuntime(beamer);
            if (rt == null) return;

            if (rt.Spinning)
            {
                rt.SpinTimer -= Time.deltaTime;
                rt.SpinYaw += rt.SpinSpeedDegPerSec * Time.deltaTime;

                if (rt.SpinTimer <= 0f)
                {
                    rt.Spinning = false;
                    rt.SpinTimer = 0f;
                    rt.SpinSpeedDegPerSec = 0f;
                    rt.NextSpinCheckTimer = UnityEngine.Random.Range(0.35f, 1.45f);
                }
                return;
            }

            int chancePercent = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgAttackSpinChancePercent.Value, 0, 100);
            if (chancePercent <= 0) return;

            rt.NextSpinCheckTimer -= Time.deltaTime;
            if (rt.NextSpinCheckTimer > 0f) return;

            rt.NextSpinCheckTimer = UnityEngine.Random.Range(0.35f, 1.45f);

            // A roll from 0 to 99 starts a spin when it is below the chance, so a chance of 25
            // succeeds on rolls 0 to 24.
            int roll = UnityEngine.Random.Range(0, 100);
            if (roll >= chancePercent) return;

            rt.Spinning = true;
            rt.SpinTimer = UnityEngine.Random.Range(0.55f, 1.2f);
            // For example, a base of 720 deg/s gives a speed between 540 and 900. A 0.8 s spin at
            // 720 deg/s turns the body 576 degrees in total, starting from its current yaw plus or
            // minus 30 degrees.
            float baseSpin = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgAttackSpinSpeedDegPerSec.Value, 90f, 3000f);
            rt.SpinSpeedDegPerSec = UnityEngine.Random.Range(baseSpin * 0.75f, baseSpin * 1.25f);

            float baseYaw = beamer.transform.rotation.eulerAngles.y;
            rt.SpinYaw = baseYaw + UnityEngine.Random.Range(-30f, 30f);
        }
        /// <summary>
        /// Both bounds are raised to at least 0.05 s, and they are swapped when given in reverse,
        /// so a setting of min 3 and max 1 becomes the range 1 to 3.
        /// </summary>
        private static void GetBeamDuration(out float min, out float max)
        {
            min = Mathf.Max(0.05f, ClownBeamTrackingEnhancements.CfgBeamDurationMin.Value);
            max = Mathf.Max(0.05f, ClownBeamTrackingEnhancements.CfgBeamDurationMax.Value);
            if (min > max)
            {
                float tmp = min;
                min = max;
                max = tmp;
            }
        }
        /// <summary>
        /// The first call for an enemy stores the current values in the snapshot, and every call,
        /// including later ones, writes snapshot times multiplier. The multipliers are clamped to 1
        /// to 10, so a sense can never end up weaker than its base.
        /// </summary>
        private static void ApplySenseMultipliers(EnemyBeamer beamer)
        {
            Enemy enemy = GetEnemy(beamer);
            if (beamer == null || enemy == null) return;

            EnemyVision vision = GetEnemyVision(enemy);
            EnemyStateInvestigate inv = GetEnemyStateInvestigate(enemy);
            if (vision == null && inv == null) return;

            int key = beamer.GetInstanceID();
            if (!SenseOriginals.TryGetValue(key, out SenseOriginal orig))
            {
                orig = new SenseOriginal();

                if (vision != null)
                {
                    orig.VisionDistance = vision.VisionDistance;
                    orig.VisionDistanceClose = vision.VisionDistanceClose;
                    orig.VisionDistanceCloseCrouch = vision.VisionDistanceCloseCrouch;

                    orig.VisionDotStanding = vision.VisionDotStanding;
                    orig.VisionDotCrouch = vision.VisionDotCrouch;
                    orig.VisionDotCrawl = vision.VisionDotCrawl;
                    orig.PhysObjectVisionDot = vision.PhysObjectVisionDot;
                }

                if (inv != null)
                {
                    orig.HearingRangeMultiplier = inv.rangeMultiplier;
                }

                SenseOriginals[key] = orig;
            }

            // The multipliers are read from config on each call, so a second call made with a new
            // config value rescales from the base values.
            float visionAngle = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgVisionAngleMultiplier.Value, 1f, 10f);
            float visionDist = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgVisionDistanceMultiplier.Value, 1f, 10f);
            float hearing = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgHearingMultiplier.Value, 1f, 10f);

            if (vision != null)
            {
                vision.VisionDistance = orig.VisionDistance * visionDist;
                vision.VisionDistanceClose = orig.VisionDistanceClose * visionDist;
                vision.VisionDistanceCloseCrouch = orig.VisionDistanceCloseCrouch * visionDist;

                // dot を 0 側へ縮めて視野角を広げる
                float shrink = 1f / visionAngle;
                vision.VisionDotStanding = Mathf.Clamp(orig.VisionDotStanding * shrink, -1f, 1f);
                vision.VisionDotCrouch = Mathf.Clamp(orig.VisionDotCrouch * shrink, -1f, 1f);
                vision.VisionDotCrawl = Mathf.Clamp(orig.VisionDotCrawl * shrink, -1f, 1f);
                vision.PhysObjectVisionDot = Mathf.Clamp(orig.PhysObjectVisionDot * shrink, -1f, 1f);
            }

            if (inv != null)
            {
                // Hearing is the base multiplier times the config value, kept no lower than 0.01.
                inv.rangeMultiplier = Mathf.Max(0.01f, orig.HearingRangeMultiplier * hearing);
            }
        }

        /// <summary>
        /// Holds each beam HurtCollider's knockback as it was before the multiplier, keyed by its
        /// GetInstanceID, so a later apply rescales from these base values as SenseOriginals does.
        /// </summary>
        private sealed class KnockbackOriginal
        {
            public float PlayerHitForce;
            public float PlayerTumbleForce;
            public float PlayerTumbleTorque;
        }

        private static readonly Dictionary<int, KnockbackOriginal> KnockbackOriginals =
            new Dictionary<int, KnockbackOriginal>();

        /// <summary>
        /// Every HurtCollider under the clown, inactive ones included, gets its base hit force,
        /// tumble force and tumble torque times KnockbackMultiplier, clamped to 1 to 10 like the
        /// sense multipliers.
        /// </summary>
        private static void ApplyKnockbackMultiplier(EnemyBeamer beamer)
        {
            if (beamer == null) return;

            float knockback = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgKnockbackMultiplier.Value, 1f, 10f);
            foreach (HurtCollider hurt in beamer.GetComponentsInChildren<HurtCollider>(true))
            {
                int key = hurt.GetInstanceID();
                if (!KnockbackOriginals.TryGetValue(key, out KnockbackOriginal orig))
                {
                    orig = new KnockbackOriginal
                    {
                        PlayerHitForce = hurt.playerHitForce,
                        PlayerTumbleForce = hurt.playerTumbleForce,
                        PlayerTumbleTorque = hurt.playerTumbleTorque
                    };
                    KnockbackOriginals[key] = orig;
                }

                hurt.playerHitForce = orig.PlayerHitForce * knockback;
                hurt.playerTumbleForce = orig.PlayerTumbleForce * knockback;
                hurt.playerTumbleTorque = orig.PlayerTumbleTorque * knockback;
            }
        }

        /// <summary>
        /// Awake and OnSpawn both apply the multipliers, and because of the snapshot the second
        /// call does not stack on the first.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "Awake")]
        [HarmonyPostfix]
        private static void Awake_Postfix(EnemyBeamer __instance)
        {
            ApplySenseMultipliers(__instance);
            ApplyKnockbackMultiplier(__instance);
        }

        [HarmonyPatch(typeof(EnemyBeamer), "OnSpawn")]
        [HarmonyPostfix]
        private static void OnSpawn_Postfix(EnemyBeamer __instance)
        {
            ApplySenseMultipliers(__instance);
            ApplyKnockbackMultiplier(__instance);
        }

        /// <summary>
        /// With the kick setting off, the game's own OnVision runs unchanged. With it on, the
        /// original is always skipped. Clients and jumping enemies do nothing, and states outside
        /// the two groups below return without acting, so no melee state is ever entered from here.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "OnVision")]
        [HarmonyPrefix]
        private static bool OnVision_Prefix(EnemyBeamer __instance)
        {
            if (!ClownBeamTrackingEnhancements.CfgDisableKickAttack.Value)
            {
                return true;
            }

            if (!IsMasterOrSolo())
            {
                return false;
            }

            Enemy enemy = GetEnemy(__instance);
            if (enemy == null) return false;

            // ジャンプ中は判定保留
            EnemyJump jump = GetEnemyJump(enemy, __instance);
            if (jump != null && FR_EnemyJump_Jumping(jump))
            {
                return false;
            }

            // 視界と通常ターゲットの両方を見る
            EnemyVision vision = GetEnemyVision(enemy);
            PlayerAvatar seenPlayer =
                vision != null ? FR_VisionTriggeredPlayer(vision) : null;

            PlayerAvatar currentTarget = GetTarget(__instance);

            bool stateWhereOnVisionTriggers =
                __instance.currentState == EnemyBeamer.State.Roam ||
                __instance.currentState == EnemyBeamer.State.Idle ||
                __instance.currentState == EnemyBeamer.State.Seek ||
                __instance.currentState == EnemyBeamer.State.Leave ||
                __instance.currentState == EnemyBeamer.State.Investigate;

            if (stateWhereOnVisionTriggers)
            {
                // 視界で見つけたか、すでに追跡対象なら攻撃へ
                if (seenPlayer != null && currentTarget != seenPlayer)
                {
                    SetTargetAndSync(__instance, seenPlayer);
                    currentTarget = seenPlayer;
                }

                // Once the laser cooldown is at or below zero the enemy attacks at once; until
                // then it seeks toward its current target, if it has one.
                if (FR_LaserCooldown(__instance) <= 0f)
                {
                    CallUpdateState(__instance, EnemyBeamer.State.AttackStart);
                    return false;
                }

                if (currentTarget != null)
                {
                    FR_SeekDestination(__instance) = currentTarget.transform.position;
                    CallUpdateState(__instance, EnemyBeamer.State.Seek);
                }

                return false;
            }

            // During an attack the target is left unchanged, and the seek destination is only
            // refreshed when the player seen now is the one already targeted.
            if (__instance.currentState == EnemyBeamer.State.AttackStart ||
                __instance.currentState == EnemyBeamer.State.Attack ||
                __instance.currentState == EnemyBeamer.State.AttackEnd)
            {
                // 攻撃中はターゲット乗り換えを止める
                if (currentTarget != null && currentTarget == seenPlayer)
                {
                    FR_SeekDestination(__instance) = currentTarget.transform.position;
                }
                return false;
            }

            return false;
        }

        /// <summary>
        /// With zero start delay enabled, the first frame of AttackStart, when stateImpulse is set,
        /// goes straight to Attack and skips the original. Harmony still runs the postfix below on
        /// that same frame.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "StateAttackStart")]
        [HarmonyPrefix]
        private static bool StateAttackStart_Prefix(EnemyBeamer __instance)
        {
            if (!ClownBeamTrackingEnhancements.CfgZeroAttackStartDelay.Value)
                return true;

            if (!FR_StateImpulse(__instance))
                return true;

            CallUpdateState(__instance, EnemyBeamer.State.Attack);
            return false;
        }

        /// <summary>
        /// The order of calls matters. The spin runs first so that the aim step sees the current
        /// Spinning flag. Walking runs before random moves so that a random move can replace the
        /// walk destination. The target switch runs last and re-aims on its own.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "StateAttackStart")]
        [HarmonyPostfix]
        private static void StateAttackStart_Postfix(EnemyBeamer __instance)
        {
            ProcessAttackSpinSweep(__instance);
            UpdateAimHorizontalToTarget(__instance);
            ApplyAttackWalkForward(__instance);
            ApplyAttackRandomMove(__instance);
            ApplyAttackRandomJump(__instance);
            ApplyAttackRandomTargetSwitch(__instance);
        }

        /// <summary>
        /// Fully replaces the Attack state. Its first frame clears stateImpulse, sets the beam
        /// timer, cancels any spin, reschedules all random timers, drops any pending random move,
        /// puts the nav agent back on the body's position and clears its path, and resets the aim
        /// lerp. Every frame after that runs the same behaviour sequence as AttackStart and counts
        /// the timer down.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "StateAttack")]
        [HarmonyPrefix]
        private static bool StateAttack_Prefix(EnemyBeamer __instance)
        {
            if (FR_StateImpulse(__instance))
            {
                FR_StateImpulse(__instance) = false;

                GetBeamDuration(out float dMin, out float dMax);
                // Equal bounds give a fixed duration. Otherwise, for example, a range of 2 to 4
                // might draw 3.1 s, which is about 186 frames at 60 fps.
                FR_StateTimer(__instance) = (dMin == dMax) ? dMin : UnityEngine.Random.Range(dMin, dMax);

                AttackRuntime rt = GetRuntime(__instance);
                if (rt != null)
                {
                    rt.NextTargetSwitchTimer = UnityEngine.Random.Range(0.05f, 0.25f);
                    rt.NextSpinCheckTimer = UnityEngine.Random.Range(0.35f, 1.1f);
                    rt.NextJumpTimer = UnityEngine.Random.Range(0.35f, 1.1f);
                    rt.NextMoveTimer = UnityEngine.Random.Range(0.15f, 0.55f);
                    rt.MoveTarget = null;
                    rt.Spinning = false;
                    rt.SpinTimer = 0f;
                }

                Enemy enemy = GetEnemy(__instance);
                EnemyRigidbody rb = GetEnemyRigidbody(enemy, __instance);
                EnemyNavMeshAgent agent = GetEnemyNavMeshAgent(enemy, __instance);
                if (rb != null && agent != null)
                {
                    // Warping to the rigidbody's position lines the agent up with where the
                    // physics body actually is before the walk and random moves set new
                    // destinations.
                    agent.Warp(rb.transform.position, false);
                    agent.ResetPath();
                }

                FR_AimHorizontalLerp(__instance) = 0f;
            }

            ProcessAttackSpinSweep(__instance);
            UpdateAimHorizontalToTarget(__instance);
            ApplyAttackWalkForward(__instance);
            ApplyAttackRandomMove(__instance);
            ApplyAttackRandomJump(__instance);
            ApplyAttackRandomTargetSwitch(__instance);

            // The ref local lowers the private stateTimer field in place, and the following check
            // reads the updated value.
            ref float timer = ref FR_StateTimer(__instance);
            timer -= Time.deltaTime;
            if (timer <= 0f)
            {
                CallUpdateState(__instance, EnemyBeamer.State.AttackEnd);
            }

            return false;
        }

        /// <summary>
        /// Runs the same behaviour sequence during AttackEnd, so the enemy keeps tracking and
        /// moving while the attack ends.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "StateAttackEnd")]
        [HarmonyPostfix]
        private static void StateAttackEnd_Postfix(EnemyBeamer __instance)
        {
            ProcessAttackSpinSweep(__instance);
            UpdateAimHorizontalToTarget(__instance);
            ApplyAttackWalkForward(__instance);
            ApplyAttackRandomMove(__instance);
            ApplyAttackRandomJump(__instance);
            ApplyAttackRandomTargetSwitch(__instance);
        }

        /// <summary>
        /// Overwrites laserRange before every original LaserLogic call, clamped to 1 to 300, so
        /// changes to the config value take effect on the next frame.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "LaserLogic")]
        [HarmonyPrefix]
        private static void LaserLogic_Prefix(EnemyBeamer __instance)
        {
            FR_LaserRange(__instance) = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgLaserRange.Value, 1f, 300f);
        }

        /// <summary>
        /// Fully replaces the vertical aim. Outside the attack states, the aim transform eases back
        /// to level by 20 times deltaTime per frame, which is about 0.33 at 60 fps, and the laser
        /// ray snaps to level. During an attack with no valid target or laser ray, nothing changes
        /// on that frame.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "VerticalAimLogic")]
        [HarmonyPrefix]
        private static bool VerticalAimLogic_Prefix(EnemyBeamer __instance)
        {
            bool isAttackState =
                __instance.currentState == EnemyBeamer.State.AttackStart ||
                __instance.currentState == EnemyBeamer.State.Attack ||
                __instance.currentState == EnemyBeamer.State.AttackEnd;

            if (!isAttackState)
            {
                FR_AimVerticalTarget(__instance) = Quaternion.identity;

                if (__instance.aimVerticalTransform != null)
                {
                    __instance.aimVerticalTransform.localRotation =
                        Quaternion.Lerp(
                            __instance.aimVerticalTransform.localRotation,
                            FR_AimVerticalTarget(__instance),
                            20f * Time.deltaTime
                        );
                }

                if (__instance.laserRayTransform != null)
                {
                    __instance.laserRayTransform.localRotation = FR_AimVerticalTarget(__instance);
                }

                return false;
            }

            PlayerAvatar target = GetTarget(__instance);
            if (target == null || target.PlayerVisionTarget == null || target.PlayerVisionTarget.VisionTransform == null ||
                __instance.laserRayTransform == null)
            {
                return false;
            }

            // Only the pitch of the look rotation from the laser ray to the target's vision point
            // is kept, so it blends with the pitch-only value stored on the previous frame.
            Quaternion aimTarget = Quaternion.Euler(Quaternion.LookRotation(target.PlayerVisionTarget.VisionTransform.position - __instance.laserRayTransform.position).eulerAngles.x, 0f, 0f);

            Quaternion blendedAim = FR_AimVerticalTarget(__instance);
            // An identity value, set outside attacks, counts as no previous aim, so the first
            // attack frame takes the aim rotation directly instead of blending toward it at 2
            // times deltaTime.
            if (blendedAim == Quaternion.identity)
            {
                blendedAim = aimTarget;
            }
            else
            {
                blendedAim = Quaternion.Lerp(blendedAim, aimTarget, 2f * Time.deltaTime);
            }

            // The world rotation is applied only briefly so that eulerAngles.x can be read from
            // it, and the old rotation is put back before anything else reads the transform.
            Quaternion oldRot = __instance.laserRayTransform.rotation;
            __instance.laserRayTransform.rotation = blendedAim;
            Quaternion localRot = Quaternion.Euler(__instance.laserRayTransform.eulerAngles.x, 0f, 0f);
            __instance.laserRayTransform.rotation = oldRot;

            // The stored value is a pitch-only rotation, and on the next frame it is the value
            // blended toward aimTarget.
            FR_AimVerticalTarget(__instance) = localRot;

            if (__instance.aimVerticalTransform != null)
            {
                __instance.aimVerticalTransform.localRotation =
                    Quaternion.Lerp(
                        __instance.aimVerticalTransform.localRotation,
                        localRot,
                        20f * Time.deltaTime
                    );
            }

            // The laser ray gets the pitch at once, while aimVerticalTransform only follows by 20
            // times deltaTime per frame.
            __instance.laserRayTransform.localRotation = localRot;
            return false;
        }

        /// <summary>
        /// Fully replaces the body rotation. If none of the branches below sets a new target, the
        /// previous horizontalRotationTarget is kept, and the spring always eases the body toward
        /// the chosen target.
        /// </summary>
        [HarmonyPatch(typeof(EnemyBeamer), "RotationLogic")]
        [HarmonyPrefix]
        private static bool RotationLogic_Prefix(EnemyBeamer __instance)
        {
            Quaternion newRotTarget = FR_HorizontalRotationTarget(__instance);

            bool isAttackState =
                __instance.currentState == EnemyBeamer.State.AttackStart ||
                __instance.currentState == EnemyBeamer.State.Attack ||
                __instance.currentState == EnemyBeamer.State.AttackEnd;
            if (isAttackState)
            {
                AttackRuntime rt = GetRuntime(__instance);
                if (rt != null && rt.Spinning)
                {
                    newRotTarget = Quaternion.Euler(0f, rt.SpinYaw, 0f);
                }
                else
                {
                    Quaternion aim = FR_AimHorizontalTarget(__instance);
                    float aimYawOffset = FR_AimHorizontalResult(__instance);
                    // The aim yaw plus aimHorizontalResult gives the final yaw, and
                    // UpdateAimHorizontalToTarget resets that offset to 0 whenever it sets the
                    // aim.
                    newRotTarget = Quaternion.Euler(aim.eulerAngles.x, aim.eulerAngles.y + aimYawOffset, aim.eulerAngles.z);
                }
            }
            else if (__instance.currentState == EnemyBeamer.State.MeleeStart)
            {
                Enemy enemy = GetEnemy(__instance);
                EnemyRigidbody enemyRigidbody = GetEnemyRigidbody(enemy, __instance);
                Vector3 meleeTarget = FR_MeleeTarget(__instance);
                Vector3 basePos = enemyRigidbody != null ? enemyRigidbody.transform.position : __instance.transform.position;

                // Within 0.1 m of the melee point the direction is too short to use, so the
                // previous target stays.
                if (Vector3.Distance(meleeTarget, basePos) > 0.1f)
                {
                    newRotTarget = Quaternion.LookRotation(meleeTarget - basePos);
                    newRotTarget.eulerAngles = new Vector3(0f, newRotTarget.eulerAngles.y, 0f);
                }
            }
            else
            {
                Enemy enemy = GetEnemy(__instance);
                EnemyNavMeshAgent nav = GetEnemyNavMeshAgent(enemy, __instance);
                if (nav != null)
                {
                    Vector3 agentVelocity = FR_EnemyNavMeshAgent_AgentVelocity(nav);
                    // A normalized vector has a length of either 1 or 0, so this test in effect
                    // asks whether the agent is moving at all.
                    if (agentVelocity.normalized.magnitude > 0.1f)
                    {
                        newRotTarget = Quaternion.LookRotation(agentVelocity.normalized);
                        newRotTarget.eulerAngles = new Vector3(0f, newRotTarget.eulerAngles.y, 0f);
                    }
                }
            }

            // Passive states turn slowly at speed 5 with damping 0.7. Attack states use the
            // configured speed, clamped to 1 to 300, with damping 0.8. All other states, such as
            // melee and seek, use speed 10 with damping 0.8.
            if (__instance.currentState == EnemyBeamer.State.Spawn ||
                __instance.currentState == EnemyBeamer.State.Idle ||
                __instance.currentState == EnemyBeamer.State.Roam ||
                __instance.currentState == EnemyBeamer.State.Investigate ||
                __instance.currentState == EnemyBeamer.State.Leave)
            {
                __instance.horizontalRotationSpring.speed = 5f;
                __instance.horizontalRotationSpring.damping = 0.7f;
            }
            else if (isAttackState)
            {
                __instance.horizontalRotationSpring.speed = Mathf.Clamp(ClownBeamTrackingEnhancements.CfgAttackTrackSpeed.Value, 1f, 300f);
                __instance.horizontalRotationSpring.damping = 0.8f;
            }
            else
            {
                __instance.horizontalRotationSpring.speed = 10f;
                __instance.horizontalRotationSpring.damping = 0.8f;
            }

            // The target is written back so that the next frame can keep it when no branch picks a
            // new one.
            FR_HorizontalRotationTarget(__instance) = newRotTarget;
            __instance.transform.rotation = SemiFunc.SpringQuaternionGet(__instance.horizontalRotationSpring, newRotTarget);
            return false;
        }
    }
}
