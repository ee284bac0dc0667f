/*
 * Scales the playback speed of every ParticleSystem, Animator and timeScale-bearing component
 * under a given root by one multiplier. Speed is always set relative to a base captured per
 * target, so repeated calls set the speed rather than compound it. Apply rescans the hierarchy on
 * each call; when a target list differs from the cached one, the base arrays are rebuilt. Bases of
 * targets already seen carry over, and current values are read only for new ones. Components of
 * types in the Spine.Unity namespace are driven through reflection on a public float member named
 * timeScale.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// An empty AddComponentMenu path keeps this out of the Add Component menu, and
    /// DisallowMultipleComponent keeps one cache of bases per GameObject.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("")]
    public sealed class SpawnPlaybackSpeedState : MonoBehaviour
    {
        /// <summary>
        /// Each base array runs parallel to its target array: entry i holds the speed target i had
        /// before any multiplier was applied.
        /// </summary>
        private ParticleSystem[] particleSystems;
        private float[] particleBaseSpeeds;
        private Animator[] animators;
        private float[] animatorBaseSpeeds;
        private Component[] spineTimeScaleTargets;
        private float[] spineBaseTimeScales;

        /// <summary>
        /// Sets each target to base times speed: with a base simulation speed of 1.5 and speed 2,
        /// the particle system runs at 3, and a later call with speed 1 brings it back to 1.5. A
        /// null or destroyed root returns without touching anything.
        /// </summary>
        public void Apply(GameObject root, float speed)
        {
            if (!root)
            {
                return;
            }

            // Refreshing first lets newly spawned children have their bases captured from
            // untouched values before this call overwrites them.
            RefreshTargetsIfNeeded(root);
            ApplyParticleSpeeds(speed);
            ApplyAnimatorSpeeds(speed);
            ApplySpineSpeeds(speed);
        }

        private void RefreshTargetsIfNeeded(GameObject root)
        {
            // Inactive children are included so their bases are captured too, and they play at the
            // right speed once enabled.
            ParticleSystem[] nextParticleSystems = root.GetComponentsInChildren<ParticleSystem>(true);
            if (TargetsChanged(particleSystems, nextParticleSystems))
            {
                // The old arrays are kept just long enough for PreviousBase to look up bases of
                // targets that remain in the new list.
                ParticleSystem[] previousParticleSystems = particleSystems;
                float[] previousParticleBaseSpeeds = particleBaseSpeeds;
                particleSystems = nextParticleSystems;
                particleBaseSpeeds = new float[particleSystems.Length];
                for (int i = 0; i < particleSystems.Length; i++)
                {
                    // A destroyed entry gets a neutral base of 1.
                    particleBaseSpeeds[i] = particleSystems[i] ? PreviousBase(previousParticleSystems, previousParticleBaseSpeeds, particleSystems[i], particleSystems[i].main.simulationSpeed) : 1f;
                }
            }

            Animator[] nextAnimators = root.GetComponentsInChildren<Animator>(true);
            if (TargetsChanged(animators, nextAnimators))
            {
                Animator[] previousAnimators = animators;
                float[] previousAnimatorBaseSpeeds = animatorBaseSpeeds;
                animators = nextAnimators;
                animatorBaseSpeeds = new float[animators.Length];
                for (int i = 0; i < animators.Length; i++)
                {
                    animatorBaseSpeeds[i] = animators[i] ? PreviousBase(previousAnimators, previousAnimatorBaseSpeeds, animators[i], animators[i].speed) : 1f;
                }
            }

            Component[] nextSpineTargets = FindSpineTimeScaleTargets(root);
            if (TargetsChanged(spineTimeScaleTargets, nextSpineTargets))
            {
                Component[] previousSpineTargets = spineTimeScaleTargets;
                float[] previousSpineBaseTimeScales = spineBaseTimeScales;
                spineTimeScaleTargets = nextSpineTargets;
                spineBaseTimeScales = new float[spineTimeScaleTargets.Length];
                for (int i = 0; i < spineTimeScaleTargets.Length; i++)
                {
                    // If the timeScale cannot be read, the base falls back to 1.
                    spineBaseTimeScales[i] = PreviousBase(previousSpineTargets, previousSpineBaseTimeScales, spineTimeScaleTargets[i], TryGetTimeScale(spineTimeScaleTargets[i], out float value) ? value : 1f);
                }
            }
        }

        /// <summary>
        /// Finds target by reference in the old array and returns its stored base, or returns the
        /// fallback (its current value) when the target is new. Reusing stored bases matters: after
        /// Apply with speed 2, a base-1 animator reads 2, and recapturing that would make the next
        /// speed-2 call run it at 4.
        /// </summary>
        private static float PreviousBase<T>(T[] cached, float[] bases, T target, float fallback) where T : UnityEngine.Component
        {
            if (cached != null && bases != null)
            {
                int index = Array.IndexOf(cached, target);
                if (index >= 0 && index < bases.Length)
                {
                    return bases[index];
                }
            }

            return fallback;
        }

        private void ApplyParticleSpeeds(float speed)
        {
            if (particleSystems == null || particleBaseSpeeds == null)
            {
                return;
            }

            for (int i = 0; i < particleSystems.Length && i < particleBaseSpeeds.Length; i++)
            {
                ParticleSystem particleSystem = particleSystems[i];
                if (!particleSystem)
                {
                    continue;
                }

                // MainModule is a view onto the system, so setting simulationSpeed through this
                // local copy changes the live particle system.
                ParticleSystem.MainModule main = particleSystem.main;
                main.simulationSpeed = particleBaseSpeeds[i] * speed;
            }
        }

        private void ApplyAnimatorSpeeds(float speed)
        {
            if (animators == null || animatorBaseSpeeds == null)
            {
                return;
            }

            for (int i = 0; i < animators.Length && i < animatorBaseSpeeds.Length; i++)
            {
                if (animators[i])
                {
                    animators[i].speed = animatorBaseSpeeds[i] * speed;
                }
            }
        }

        private void ApplySpineSpeeds(float speed)
        {
            if (spineTimeScaleTargets == null || spineBaseTimeScales == null)
            {
                return;
            }

            for (int i = 0; i < spineTimeScaleTargets.Length && i < spineBaseTimeScales.Length; i++)
            {
                // Write failures are ignored, so a target whose member throws or cannot be set
                // simply keeps its speed.
                TrySetTimeScale(spineTimeScaleTargets[i], spineBaseTimeScales[i] * speed);
            }
        }

        /// <summary>
        /// Order counts: the same components in a different order count as a change; components
        /// seen before keep their captured bases, and only new ones are captured from current values.
        /// </summary>
        private static bool TargetsChanged<T>(T[] cached, T[] current) where T : UnityEngine.Component
        {
            // A null cached array on the first call counts as a change, so the first Apply always
            // captures bases.
            if (cached == null || current == null || cached.Length != current.Length)
            {
                return true;
            }

            for (int i = 0; i < cached.Length; i++)
            {
                if (cached[i] != current[i])
                {
                    return true;
                }
            }

            return false;
        }

        private static Component[] FindSpineTimeScaleTargets(GameObject root)
        {
            // Every component in the hierarchy is checked by type name on each Apply, so the cost
            // grows with the size of the hierarchy.
            Component[] components = root.GetComponentsInChildren<Component>(true);
            List<Component> targets = new List<Component>();
            foreach (Component component in components)
            {
                if (IsSpineTimeScaleTarget(component))
                {
                    targets.Add(component);
                }
            }

            return targets.ToArray();
        }

        private static bool IsSpineTimeScaleTarget(Component component)
        {
            if (!component)
            {
                return false;
            }

            string fullName = component.GetType().FullName;
            // This is an ordinal match on the full type name. Names that start with Spine.Unity,
            // or contain it as an inner namespace segment, qualify.
            if (fullName == null || (!fullName.StartsWith("Spine.Unity", StringComparison.Ordinal) && !fullName.Contains(".Spine.Unity.", StringComparison.Ordinal)))
            {
                return false;
            }

            return HasTimeScaleMember(component);
        }

        private static bool HasTimeScaleMember(Component component)
        {
            // Only public instance members typed exactly as float count. A field is tried before a
            // property, in the same order TryGetTimeScale and TrySetTimeScale use, so discovery,
            // reads and writes all resolve to the same member.
            Type type = component.GetType();
            FieldInfo field = type.GetField("timeScale", BindingFlags.Instance | BindingFlags.Public);
            if (field != null && field.FieldType == typeof(float))
            {
                return true;
            }

            PropertyInfo property = type.GetProperty("timeScale", BindingFlags.Instance | BindingFlags.Public);
            return property != null && property.PropertyType == typeof(float);
        }

        private static bool TryGetTimeScale(Component component, out float value)
        {
            // The value is preset to 1 so every failure path leaves a neutral value.
            value = 1f;
            Type type = component.GetType();
            FieldInfo field = type.GetField("timeScale", BindingFlags.Instance | BindingFlags.Public);
            if (field != null && field.FieldType == typeof(float))
            {
                try
                {
                    value = (float)field.GetValue(component);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            PropertyInfo property = type.GetProperty("timeScale", BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.PropertyType == typeof(float))
            {
                try
                {
                    value = (float)property.GetValue(component);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Writes through the same field-then-property lookup. A property without a public setter
        /// makes SetValue throw, which is caught and reported as false.
        /// </summary>
        private static bool TrySetTimeScale(Component component, float value)
        {
            Type type = component.GetType();
            FieldInfo field = type.GetField("timeScale", BindingFlags.Instance | BindingFlags.Public);
            if (field != null && field.FieldType == typeof(float))
            {
                try
                {
                    field.SetValue(component, value);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            PropertyInfo property = type.GetProperty("timeScale", BindingFlags.Instance | BindingFlags.Public);
            if (property != null && property.PropertyType == typeof(float))
            {
                try
                {
                    property.SetValue(component, value);
                    return true;
                }
                catch (Exception)
                {
                    return false;
                }
            }

            return false;
        }
    }
}
