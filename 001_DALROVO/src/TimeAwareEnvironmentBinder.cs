/*
 * Walks every Animator, ParticleSystem and Spine component in the loaded scenes, inactive ones
 * included. Where none is already in effect, it adds a TimeAwareAnimator or TimeAwareParticle set
 * to the Environment domain. Animators are bound before Spine components, so a Spine component
 * under a freshly wrapped Animator is skipped rather than wrapped twice. Objects outside a valid
 * scene, or under a Canvas, Core, Projectile or TimeFieldZone, are left alone. Each pass skips
 * objects already under the wrapper type it would add, so calling this again does not stack
 * wrappers.
 */
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO
{
    public static class TimeAwareEnvironmentBinder
    {
        public static void EnsureSceneObjectsBound()
        {
            BindAnimators();
            BindParticles();
            BindSpineTimeScaleTargets();
        }

        private static void BindAnimators()
        {
            Animator[] animators = Object.FindObjectsOfType<Animator>(true);
            for (int i = 0; i < animators.Length; i++)
            {
                Animator animator = animators[i];
                if (!animator || ShouldSkip(animator.gameObject))
                {
                    continue;
                }

                // GetComponentInParent includes the object itself, so an Animator on or below a
                // wrapped object is skipped.
                if (animator.GetComponentInParent<TimeAwareAnimator>(true))
                {
                    continue;
                }

                if (animator.GetComponentInParent<TimeAwareParticle>(true))
                {
                    continue;
                }

                // On an active object, Unity runs OnEnable during AddComponent; Configure then
                // rebinds with a forced apply.
                TimeAwareAnimator wrapper = animator.gameObject.AddComponent<TimeAwareAnimator>();
                wrapper.Configure(TimeDomain.Environment);
            }
        }

        private static void BindParticles()
        {
            ParticleSystem[] particles = Object.FindObjectsOfType<ParticleSystem>(true);
            for (int i = 0; i < particles.Length; i++)
            {
                ParticleSystem particle = particles[i];
                if (!particle || ShouldSkip(particle.gameObject))
                {
                    continue;
                }

                if (particle.GetComponentInParent<TimeAwareParticle>(true))
                {
                    continue;
                }

                // Nested systems are left to the wrapper on their topmost particle system.
                Transform parent = particle.transform.parent;
                if (parent && parent.GetComponentInParent<ParticleSystem>(true))
                {
                    continue;
                }

                TimeAwareParticle wrapper = particle.gameObject.AddComponent<TimeAwareParticle>();
                wrapper.Configure(TimeDomain.Environment);
            }
        }

        private static void BindSpineTimeScaleTargets()
        {
            // Scans every component in the loaded scenes, inactive ones included, and keeps those
            // that TimeAwareAnimator's Spine test accepts.
            Component[] components = Object.FindObjectsOfType<Component>(true);
            for (int i = 0; i < components.Length; i++)
            {
                Component component = components[i];
                if (!component || !IsSpineTimeScaleTarget(component))
                {
                    continue;
                }

                if (ShouldSkip(component.gameObject))
                {
                    continue;
                }

                // Because BindAnimators ran first, a Spine component on or under an Animator
                // wrapped there is skipped here.
                if (component.GetComponentInParent<TimeAwareAnimator>(true))
                {
                    continue;
                }

                if (component.GetComponentInParent<TimeAwareParticle>(true))
                {
                    continue;
                }

                // Spine components also get a TimeAwareAnimator, which scales the timeScale
                // members it finds under this object.
                TimeAwareAnimator wrapper = component.gameObject.AddComponent<TimeAwareAnimator>();
                wrapper.Configure(TimeDomain.Environment);
            }
        }

        private static bool ShouldSkip(GameObject target)
        {
            // scene.IsValid() is false for objects that belong to no loaded scene, such as prefab
            // assets.
            if (!target || !target.scene.IsValid())
            {
                return true;
            }

            if (target.GetComponentInParent<Canvas>(true))
            {
                return true;
            }

            if (target.GetComponentInParent<Core>(true))
            {
                return true;
            }

            if (target.GetComponentInParent<Projectile>(true))
            {
                return true;
            }

            if (target.GetComponentInParent<TimeFieldZone>(true))
            {
                return true;
            }

            return false;
        }

        private static bool IsSpineTimeScaleTarget(Component component)
        {
            return TimeAwareAnimator.IsSpineTimeScaleTarget(component);
        }
    }
}
