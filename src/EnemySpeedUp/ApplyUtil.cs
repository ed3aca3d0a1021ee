/*
 * Applies the configured multipliers to enemies. Movement speeds of navmesh and rigidbody enemies
 * change only on the host or in a single-player game, while animator and effect speeds may change
 * on every client. Each target's original values are stored the first time it is touched, and
 * every later apply multiplies from them, so repeated or reloaded applies never compound.
 * ReapplyAll recomputes every enemy after a settings change, ApplyNewOnly touches only enemies
 * without stored originals, and the damage-rage factor folds lost health into each multiplier.
 */
using Photon.Pun;
using System.Collections.Generic;
using UnityEngine;

namespace EnemySpeedUp;

internal static class ApplyUtil
{
    /// <summary>
    /// Keyed by component instance ID. An entry also marks the enemy as handled, which is how
    /// ApplyNewOnly tells new enemies apart.
    /// </summary>
    private static readonly Dictionary<int, NavOriginal> NavOriginals = new Dictionary<int, NavOriginal>();
    private static readonly Dictionary<int, RbOriginal> RbOriginals = new Dictionary<int, RbOriginal>();

    private struct NavOriginal
    {
        internal float DefaultSpeed;
        internal float DefaultAcceleration;
    }

    private struct RbOriginal
    {
        internal float PositionSpeedIdle;
        internal float PositionSpeedChase;
        internal float RotationSpeedIdle;
        internal float RotationSpeedChase;
    }

    internal static void ReapplyAll()
    {
        // Inactive objects are included, and each enemy has its own try so one failure does not
        // stop the rest.
        EnemyNavMeshAgent[] navAgents = Object.FindObjectsOfType<EnemyNavMeshAgent>(true);
        foreach (EnemyNavMeshAgent agent in navAgents)
        {
            try
            {
                ApplyNav(agent);
            }
            catch
            {
            }
        }

        EnemyRigidbody[] rbs = Object.FindObjectsOfType<EnemyRigidbody>(true);
        foreach (EnemyRigidbody rb in rbs)
        {
            try
            {
                ApplyRb(rb);
            }
            catch
            {
            }
        }
    }

    internal static void ApplyNewOnly()
    {
        EnemyNavMeshAgent[] navAgents = Object.FindObjectsOfType<EnemyNavMeshAgent>(true);
        foreach (EnemyNavMeshAgent agent in navAgents)
        {
            try
            {
                if (agent == null)
                {
                    continue;
                }
                // Enemies that ShouldApplyGameplay rejects never get an entry, so they are retried
                // on every pass and picked up once they qualify.
                if (!NavOriginals.ContainsKey(agent.GetInstanceID()))
                {
                    ApplyNav(agent);
                }
            }
            catch
            {
            }
        }

        EnemyRigidbody[] rbs = Object.FindObjectsOfType<EnemyRigidbody>(true);
        foreach (EnemyRigidbody rb in rbs)
        {
            try
            {
                if (rb == null)
                {
                    continue;
                }
                if (!RbOriginals.ContainsKey(rb.GetInstanceID()))
                {
                    ApplyRb(rb);
                }
            }
            catch
            {
            }
        }
    }

    internal static bool ShouldApplyGameplay(Component component)
    {
        if (component == null)
        {
            return false;
        }

        if (!EnemySpeedUpConfig.Enable.Value)
        {
            return false;
        }

        if (GameManager.instance == null)
        {
            return false;
        }

        if (RuntimeCache.IsExcluded(component))
        {
            return false;
        }

        // In multiplayer only the master client changes movement values. ShouldApplyVisual omits
        // this check, so visuals scale on every client.
        if (GameManager.Multiplayer() && !PhotonNetwork.IsMasterClient)
        {
            return false;
        }

        return true;
    }

    internal static bool ShouldApplyVisual(Component component)
    {
        if (component == null)
        {
            return false;
        }

        if (!EnemySpeedUpConfig.Enable.Value)
        {
            return false;
        }

        if (GameManager.instance == null)
        {
            return false;
        }

        if (RuntimeCache.IsExcluded(component))
        {
            return false;
        }

        return true;
    }

    internal static void ApplyNav(EnemyNavMeshAgent instance)
    {
        if (instance == null || !ShouldApplyGameplay(instance))
        {
            return;
        }

        int id = instance.GetInstanceID();
        if (!NavOriginals.TryGetValue(id, out NavOriginal original))
        {
            original = new NavOriginal
            {
                DefaultSpeed = instance.DefaultSpeed,
                DefaultAcceleration = instance.DefaultAcceleration
            };
            NavOriginals[id] = original;
        }

        // Example: an original DefaultSpeed of 3, NavMoveMultiplier 2 and a rage factor of 1.5
        // give 9. A reload with multiplier 1 restores 3, because the stored original is used
        // rather than the current value.
        float multiplier = GetDamageRageMultiplier(instance.gameObject, EnemySpeedUpDamageRageAffects.MoveNav) * EnemySpeedUpConfig.NavMoveMultiplier.Value;
        instance.DefaultSpeed = Mathf.Max(0.1f, original.DefaultSpeed * multiplier);
        instance.DefaultAcceleration = Mathf.Max(0f, original.DefaultAcceleration * multiplier);
        LogApplied("Nav", instance, multiplier);
    }

    internal static void ApplyRb(EnemyRigidbody instance)
    {
        if (instance == null || !ShouldApplyGameplay(instance))
        {
            return;
        }

        int id = instance.GetInstanceID();
        if (!RbOriginals.TryGetValue(id, out RbOriginal original))
        {
            original = new RbOriginal
            {
                PositionSpeedIdle = instance.positionSpeedIdle,
                PositionSpeedChase = instance.positionSpeedChase,
                RotationSpeedIdle = instance.rotationSpeedIdle,
                RotationSpeedChase = instance.rotationSpeedChase
            };
            RbOriginals[id] = original;
        }

        float multiplier = GetDamageRageMultiplier(instance.gameObject, EnemySpeedUpDamageRageAffects.MoveRb) * EnemySpeedUpConfig.RbMoveMultiplier.Value;
        instance.positionSpeedIdle = Mathf.Max(0.1f, original.PositionSpeedIdle * multiplier);
        instance.positionSpeedChase = Mathf.Max(0.1f, original.PositionSpeedChase * multiplier);
        instance.rotationSpeedIdle = Mathf.Max(0.1f, original.RotationSpeedIdle * multiplier);
        // All four rigidbody speeds share one multiplier and the same 0.1 floor.
        instance.rotationSpeedChase = Mathf.Max(0.1f, original.RotationSpeedChase * multiplier);
        LogApplied("Rb", instance, multiplier);
    }

    /// <summary>
    /// With LogAppliedMultipliers on, logs the multiplier an enemy got, throttled per enemy and kind.
    /// </summary>
    internal static void LogApplied(string kind, Component component, float multiplier)
    {
        if (EnemySpeedUpConfig.LogAppliedMultipliers.Value)
        {
            RateLog.Info(kind + ":" + component.GetInstanceID(), kind + " x" + multiplier.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " applied to " + component.gameObject.name);
        }
    }

    internal static float GetVisualMultiplier(Component component)
    {
        if (component == null)
        {
            return 1f;
        }

        float multiplier = EnemySpeedUpConfig.AnimationSpeedMultiplier.Value;
        multiplier *= GetDamageRageMultiplier(component.gameObject, EnemySpeedUpDamageRageAffects.Anim);
        // The floor of 0.01 keeps animation and delta-time scaling from reaching zero.
        return Mathf.Max(0.01f, multiplier);
    }

    internal static float GetDamageRageMultiplier(GameObject owner, EnemySpeedUpDamageRageAffects target)
    {
        if (owner == null)
        {
            return 1f;
        }

        // The factor stays 1 unless the DamageRageAffects flag set includes the requested target.
        if ((EnemySpeedUpConfig.DamageRageAffects.Value & target) == 0)
        {
            return 1f;
        }

        EnemyHealth health = owner.GetComponentInParent<EnemyHealth>();
        if (health == null)
        {
            health = owner.GetComponent<EnemyHealth>();
        }

        if (health == null)
        {
            return 1f;
        }

        if (health.dead)
        {
            return 1f;
        }

        // Max health is at least 1 to avoid dividing by zero, and the current value is clamped
        // into 0..max.
        float max = Mathf.Max(1f, health.health);
        float current = Mathf.Clamp(health.healthCurrent, 0f, max);
        float currentRatio = current / max;
        // Rage is the fraction of health lost. With health 100 and healthCurrent 25, currentRatio
        // is 0.25 and rage is 0.75. With DamageRageMaxMultiplier 2 the factor is then 1 + 0.75 × 1
        // = 1.75, and full health gives 1.
        float rage;
        switch (EnemySpeedUpConfig.DamageRageMode.Value)
        {
            case EnemySpeedUpDamageRageMode.CurrentHpRatio:
                rage = 1f - currentRatio;
                break;
            case EnemySpeedUpDamageRageMode.MissingHpRatio:
            default:
                rage = 1f - currentRatio;
                break;
        }

        float maxMultiplier = Mathf.Max(1f, EnemySpeedUpConfig.DamageRageMaxMultiplier.Value);
        return 1f + (rage * (maxMultiplier - 1f));
    }

    internal static void ApplyAnimatorSpeed(Animator animator, float multiplier)
    {
        if (animator == null)
        {
            return;
        }

        // Animators with speed 0 or less are left untouched.
        if (animator.speed <= 0f)
        {
            return;
        }

        float previousMultiplier = RuntimeCache.GetLastAnimatorMultiplier(animator);
        float baseSpeed = animator.speed;

        // Dividing out the last stored multiplier recovers the unscaled speed. A speed of 1.5 set
        // by multiplier 1.5 gives a base of 1, so a new multiplier of 2 sets 2 rather than 3. An
        // animator seen for the first time has a stored multiplier of 1, so its current speed
        // becomes the base.
        if (previousMultiplier > 0f)
        {
            baseSpeed = animator.speed / previousMultiplier;
        }

        float newSpeed = Mathf.Max(0.01f, baseSpeed * multiplier);
        animator.speed = newSpeed;
        RuntimeCache.SetLastAnimatorMultiplier(animator, multiplier);
    }

    internal static void ApplyVfx(GameObject root, float multiplier)
    {
        if (root == null)
        {
            return;
        }

        // Effects are clamped to 0..3, so a visual multiplier of 5 scales them by only 3.
        float safe = Mathf.Clamp(multiplier, 0f, 3f);
        RuntimeCache.VfxSnapshot snapshot = RuntimeCache.GetOrCreateVfxSnapshot(root);

        foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
        {
            try
            {
                // Components added under root after its snapshot was taken have no base value and
                // are skipped.
                if (!snapshot.ParticleSimulationSpeed.TryGetValue(ps.GetInstanceID(), out float baseSimulationSpeed))
                {
                    continue;
                }

                ParticleSystem.MainModule main = ps.main;
                main.simulationSpeed = baseSimulationSpeed * safe;
            }
            catch
            {
            }
        }

        foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
        {
            try
            {
                if (!snapshot.TrailTime.TryGetValue(trail.GetInstanceID(), out float baseTrailTime))
                {
                    continue;
                }

                // Trails get shorter as speed rises: a base time of 0.6 at multiplier 2 becomes
                // 0.3. The 0.001 floor prevents division by zero when the clamp yields 0.
                trail.time = baseTrailTime / Mathf.Max(0.001f, safe);
            }
            catch
            {
            }
        }

        foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
        {
            try
            {
                if (!snapshot.LineTextureScale.TryGetValue(line.GetInstanceID(), out Vector2 baseTextureScale))
                {
                    continue;
                }

                // Unlike the sharedMaterial read for the snapshot, material gives this renderer
                // its own material instance, so the scale change does not reach other renderers
                // sharing the asset.
                Material m = line.material;
                if (m == null || !m.HasProperty("_MainTex"))
                {
                    continue;
                }

                // Only the horizontal texture scale changes; y keeps its snapshot value.
                m.mainTextureScale = new Vector2(baseTextureScale.x * safe, baseTextureScale.y);
            }
            catch
            {
            }
        }
    }
}
