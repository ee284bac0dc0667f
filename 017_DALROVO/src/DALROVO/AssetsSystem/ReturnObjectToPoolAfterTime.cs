/*
 * Returns a pooled object to the asset pool a set amount of game time after it is enabled, and can
 * leave an Addressables particle where it ends. OnEnable resolves the particle prefab and starts a
 * timer on the clock of the chosen time domain. When the timer fires, ReturnToPool spawns the
 * particle and then hands the object back. OnDisable stops the timer, so an object switched off
 * from outside goes back without the particle.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using UnityEngine.AddressableAssets;
using DALROVO.Runtime;

namespace DALROVO.AssetsSystem
{
    public sealed class ReturnObjectToPoolAfterTime : MonoBehaviour
    {
        [SerializeField] [Min(0f)] [Tooltip("对象启用后，经过指定的游戏时间后回收到对象池。")]
        private float returnToPoolDuration = 1f;
        [SerializeField] [Tooltip("回收倒计时所使用的游戏时间域。")]
        private TimeDomain timeDomain = TimeDomain.Environment;
        [SerializeField]
        [Tooltip("可选。计时结束并回收当前对象时，在当前世界位置生成该 Addressables 粒子；未配置时行为与之前一致。外部禁用或销毁当前对象时不会生成。")]
        private AssetReferenceGameObject endingParticle;
        [SerializeField] [Tooltip("结束粒子生成后归属的对象池。")]
        private PoolType endingParticlePoolType = PoolType.Generic;

        private readonly TimerNotifier returnTimer = new TimerNotifier();
        private GameObject endingParticlePrefab;

        private void Awake()
        {
            // Subscribed once per instance rather than on every enable, so reuse from the pool
            // does not stack handlers; OnDestroy removes it.
            returnTimer.OnNotify += ReturnToPool;
        }

        private void OnEnable()
        {
            // Resolved again on every enable and null when no valid reference is set, in which
            // case no particle is spawned.
            endingParticlePrefab = LoadEndingParticle();

            // A zero duration returns the object inside this same OnEnable call, without starting
            // the timer.
            if (returnToPoolDuration <= 0f)
            {
                ReturnToPool();
                return;
            }

            returnTimer.Start(returnToPoolDuration, GameplayClock.For(timeDomain));
        }

        private void OnDisable()
        {
            returnTimer.Stop();
        }

        private void OnDestroy()
        {
            returnTimer.Stop();
            returnTimer.OnNotify -= ReturnToPool;
        }

        private void ReturnToPool()
        {
            // Skips both the particle and the return when the object is already inactive.
            if (!gameObject.activeSelf)
                return;

            SpawnEndingParticle();
            AssetsManager.ReturnObjectToPool(gameObject);
        }

        private GameObject LoadEndingParticle()
        {
            if (endingParticle == null || !endingParticle.RuntimeKeyIsValid())
                return null;

            return ConfigPrefabAddressableCache.Load(endingParticle.RuntimeKey, nameof(ReturnObjectToPoolAfterTime));
        }

        private void SpawnEndingParticle()
        {
            // A second attempt covers a prefab that could not be resolved at enable time.
            if (!endingParticlePrefab)
                endingParticlePrefab = LoadEndingParticle();
            if (!endingParticlePrefab)
                return;

            AssetsManager.Spawn<GameObject>(endingParticlePrefab, transform.position, transform.rotation,
                endingParticlePoolType);
        }
    }
}
