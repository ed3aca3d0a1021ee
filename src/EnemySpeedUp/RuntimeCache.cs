/*
 * Holds lookup state shared by the apply code: the parsed exclusion set, a reflective getter per
 * type for an enemy's Animator, the last multiplier written to each Animator, and a one-time
 * snapshot of each enemy root's particle, trail and line-renderer values. Everything is keyed by
 * Type or Unity instance ID. Nothing is ever removed except the exclusion set, which Rebuild
 * clears and refills from config. The snapshots and stored multipliers let later calls recompute
 * from base values instead of compounding on values that are already scaled.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace EnemySpeedUp;

internal static class RuntimeCache
{
    /// <summary>
    /// The ordinal comparer makes exclusion matching case-sensitive.
    /// </summary>
    internal static HashSet<string> ExcludedNames = new HashSet<string>(StringComparer.Ordinal);

    internal static void Rebuild()
    {
        // Cleared first so that names removed from the setting stop being excluded after a reload.
        // For example, " A, ,B " yields {A, B}.
        ExcludedNames.Clear();
        if (!string.IsNullOrWhiteSpace(EnemySpeedUpConfig.ExcludedEnemies.Value))
        {
            string[] parts = EnemySpeedUpConfig.ExcludedEnemies.Value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string part in parts)
            {
                string name = part.Trim();
                if (name.Length > 0)
                {
                    ExcludedNames.Add(name);
                }
            }
        }
    }

    internal static bool IsExcluded(Component component)
    {
        if (component == null)
        {
            return false;
        }

        // GetType returns the runtime type, so a subclass is matched by its own name, not by its
        // base class's name.
        string typeName = component.GetType().Name;
        if (ExcludedNames.Contains(typeName))
        {
            return true;
        }

        if (component.gameObject != null && ExcludedNames.Contains(component.gameObject.name))
        {
            return true;
        }

        return false;
    }

    private static readonly Dictionary<Type, Func<object, Animator>> AnimatorGetterCache = new Dictionary<Type, Func<object, Animator>>();
    private static readonly Dictionary<int, float> LastAppliedAnimatorMultiplier = new Dictionary<int, float>();
    /// <summary>
    /// Keyed by the enemy root's instance ID. A snapshot is taken once and never refreshed.
    /// </summary>
    private static readonly Dictionary<int, VfxSnapshot> VfxSnapshots = new Dictionary<int, VfxSnapshot>();

    internal struct VfxSnapshot
    {
        internal Dictionary<int, float> ParticleSimulationSpeed;
        internal Dictionary<int, float> TrailTime;
        internal Dictionary<int, Vector2> LineTextureScale;

        /// <summary>
        /// Records base values for every particle system, trail and line renderer under root,
        /// inactive ones included. Each is read in its own try so one failing component does not
        /// drop the rest. Line renderers count only when their shared material has a _MainTex
        /// property, and sharedMaterial is read so that no material instance is created.
        /// </summary>
        internal static VfxSnapshot Capture(GameObject root)
        {
            VfxSnapshot snapshot = new VfxSnapshot
            {
                ParticleSimulationSpeed = new Dictionary<int, float>(),
                TrailTime = new Dictionary<int, float>(),
                LineTextureScale = new Dictionary<int, Vector2>()
            };

            foreach (ParticleSystem ps in root.GetComponentsInChildren<ParticleSystem>(true))
            {
                try
                {
                    ParticleSystem.MainModule main = ps.main;
                    snapshot.ParticleSimulationSpeed[ps.GetInstanceID()] = main.simulationSpeed;
                }
                catch
                {
                }
            }

            foreach (TrailRenderer trail in root.GetComponentsInChildren<TrailRenderer>(true))
            {
                try
                {
                    snapshot.TrailTime[trail.GetInstanceID()] = trail.time;
                }
                catch
                {
                }
            }

            foreach (LineRenderer line in root.GetComponentsInChildren<LineRenderer>(true))
            {
                try
                {
                    Material m = line.sharedMaterial;
                    if (m != null && m.HasProperty("_MainTex"))
                    {
                        snapshot.LineTextureScale[line.GetInstanceID()] = m.mainTextureScale;
                    }
                }
                catch
                {
                }
            }

            return snapshot;
        }
    }

    internal static bool TryGetAnimator(object instance, out Animator animator)
    {
        animator = null;
        if (instance == null)
        {
            return false;
        }

        Type type = instance.GetType();
        if (!AnimatorGetterCache.TryGetValue(type, out Func<object, Animator> getter))
        {
            getter = BuildAnimatorGetter(type);
            // A null getter is cached too, so a type without a matching member is reflected only
            // once.
            AnimatorGetterCache[type] = getter;
        }

        if (getter == null)
        {
            return false;
        }

        try
        {
            animator = getter(instance);
            return animator != null;
        }
        catch
        {
            animator = null;
            return false;
        }
    }

    private static Func<object, Animator> BuildAnimatorGetter(Type type)
    {
        // Fields are tried before properties, each in this name order. The first member whose type
        // is Animator or derived from it wins, and indexers are rejected.
        string[] names = new[] { "animator", "Animator", "anim", "_animator" };

        foreach (string name in names)
        {
            FieldInfo field = AccessTools.Field(type, name);
            if (field != null && typeof(Animator).IsAssignableFrom(field.FieldType))
            {
                return obj => field.GetValue(obj) as Animator;
            }
        }

        foreach (string name in names)
        {
            PropertyInfo property = AccessTools.Property(type, name);
            if (property != null && typeof(Animator).IsAssignableFrom(property.PropertyType) && property.GetIndexParameters().Length == 0)
            {
                return obj => property.GetValue(obj, null) as Animator;
            }
        }

        return null;
    }

    internal static float GetLastAnimatorMultiplier(Animator animator)
    {
        if (animator == null)
        {
            return 1f;
        }

        if (LastAppliedAnimatorMultiplier.TryGetValue(animator.GetInstanceID(), out float value))
        {
            return value;
        }

        return 1f;
    }

    internal static void SetLastAnimatorMultiplier(Animator animator, float multiplier)
    {
        if (animator == null)
        {
            return;
        }

        // Stored per Animator instance ID so ApplyUtil.ApplyAnimatorSpeed can divide the previous
        // multiplier back out.
        LastAppliedAnimatorMultiplier[animator.GetInstanceID()] = multiplier;
    }

    internal static VfxSnapshot GetOrCreateVfxSnapshot(GameObject root)
    {
        if (root == null)
        {
            // A default snapshot has null dictionaries; ApplyVfx returns on a null root before it
            // would use them.
            return default;
        }

        int key = root.GetInstanceID();
        if (VfxSnapshots.TryGetValue(key, out VfxSnapshot snapshot))
        {
            return snapshot;
        }

        snapshot = VfxSnapshot.Capture(root);
        VfxSnapshots[key] = snapshot;
        return snapshot;
    }
}
