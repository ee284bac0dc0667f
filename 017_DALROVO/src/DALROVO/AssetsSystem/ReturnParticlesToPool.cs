/*
 * Returns a particle effect to the pool when its child particle systems have all finished, when
 * the scene manager raises OnExitRoom, or when it is disabled. LateUpdate first waits until at
 * least one system has live particles and only then watches for all of them to die. Both checks
 * pause while a TimeAwareParticle on this object or a parent reports an effective time scale of
 * zero or less, so a paused effect is not recycled. ReturnToPool skips objects that are already
 * inactive.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AssetsSystem
{
    public class ReturnParticlesToPool : MonoBehaviour
    {
        private ParticleSystem[] particles;
        private TimeAwareParticle timeAwareParticle;
        private bool observedAlive;
        private System.Action _cachedReturnToPool;

        private void Awake()
        {
            // Stored once so OnEnable and OnDisable add and remove the same delegate instance
            // without building a new one each time.
            _cachedReturnToPool = ReturnToPool;
            RefreshTargets();
        }

        private void OnEnable()
        {
            // Searches include inactive children.
            RefreshTargets();
            // Reset per use, so an effect that has just been enabled and has not emitted yet is
            // not mistaken for finished and returned at once.
            observedAlive = false;
            POBSceneManager.OnExitRoom += _cachedReturnToPool;
        }

        private void OnDisable()
        {
            // 确保回收
            ReturnToPool();
            POBSceneManager.OnExitRoom -= _cachedReturnToPool;
        }

        private void OnParticleSystemStopped()
        {
            // Unity only sends this when a ParticleSystem on this object has its stop action set
            // to Callback.
            ReturnToPool();
        }

        private void LateUpdate()
        {
            if (IsFrozenByTimeDomain())
                return;

            if (!observedAlive)
            {
                observedAlive = HasAnyAliveParticle();
                return;
            }

            if (AllParticlesCompleted())
            {
                ReturnToPool();
            }
        }

        private void RefreshTargets()
        {
            particles = GetComponentsInChildren<ParticleSystem>(true);
            RefreshTimeAwareParticle();
        }

        private void RefreshTimeAwareParticle()
        {
            timeAwareParticle = GetComponent<TimeAwareParticle>();
            if (!timeAwareParticle)
                timeAwareParticle = GetComponentInParent<TimeAwareParticle>();
        }

        private bool IsFrozenByTimeDomain()
        {
            if (!timeAwareParticle)
                RefreshTimeAwareParticle();

            // With no TimeAwareParticle found, the effect never counts as frozen.
            return timeAwareParticle && timeAwareParticle.EffectiveTimeScale <= 0f;
        }

        private bool HasAnyAliveParticle()
        {
            if (particles == null || particles.Length == 0)
                return false;

            foreach (var particle in particles)
            {
                if (particle && particle.IsAlive(true))
                    return true;
            }

            return false;
        }

        private bool AllParticlesCompleted()
        {
            // An empty list reports not completed, so an object without particle systems is never
            // returned from LateUpdate and relies on the other triggers.
            if (particles == null || particles.Length == 0)
                return false;

            foreach (var particle in particles)
            {
                if (particle && particle.IsAlive(true))
                    return false;
            }

            return true;
        }

        private void ReturnToPool()
        {
            if (gameObject.activeSelf)
                AssetsManager.ReturnObjectToPool(gameObject);
        }
    }
}
