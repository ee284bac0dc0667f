/*
 * A projectile component that spawns a summon where the projectile stops, but only when it is
 * disabled for one of the listed settlement reasons. Enabling arms the component with the
 * projectile's current spawn generation. Disabling checks both that generation and the disable
 * reason, then disarms before starting an unawaited spawn request. Comparing generations keeps a
 * recycled projectile from deploying on behalf of an earlier launch.
 */
using Cysharp.Threading.Tasks;
using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO.Summon
{
    /// <summary>
    /// 仅在 Projectile 以指定收束原因失活时部署召唤，每个 generation 最多一次。
    /// </summary>
    public sealed class DeploySummonOnSettlement : ProjectileComponent<DeploySummonOnSettlementData>
    {
        /// <summary>
        /// A value of -1 means disarmed; HandleEnable sets it to the live generation.
        /// </summary>
        private int armedGeneration = -1;

        protected override void HandleEnable()
        {
            // The generation is recorded at enable, so a later disable can tell whether it belongs
            // to the same launch.
            armedGeneration = projectile.SpawnGeneration;
        }

        protected override void HandleDisable()
        {
            // Example: enabled at generation 5 and disabled with HitSettlement while still at 5,
            // so it deploys. A second disable call in generation 5 then sees -1 and returns.
            if (
                armedGeneration != projectile.SpawnGeneration
                || !IsDeploymentSettlement(projectile.LastDisableReason)
            )
                return;

            // 同一 Projectile generation 仅消费一次，避免仍在 Disable 链中时重入。
            armedGeneration = -1;

            // The task is not awaited. Placement, capacity and failure feedback are left to the
            // service, and this method returns at once.
            SummonSpawnService
                .SpawnAsync(
                    new SummonSpawnRequest
                    {
                        Owner = core,
                        EntityName = data.EntityName,
                        DesiredPosition = transform.position,
                        GroupKey = data.SummonGroupKey,
                        CapacityScope = data.CapacityScope,
                        MaxCount = data.MaxSummonCount,
                        ReplaceOldestWhenFull = data.ReplaceOldestWhenFull,
                        SettingsOverride = data.SettingsOverride,
                        SpawnEffect = data.SpawnEffect,
                        SpawnAudio = data.SpawnAudio,
                        PlayFailureFeedback = data.PlayFailureFeedback,
                        FailureEffect = data.FailureEffect,
                        FailureAudio = data.FailureAudio,
                    }
                )
                .Forget();
        }

        /// <summary>
        /// Only these four reasons deploy a summon. Every other disable reason falls to the default
        /// and returns false.
        /// </summary>
        private static bool IsDeploymentSettlement(ProjectileDisableReason reason)
        {
            switch (reason)
            {
                case ProjectileDisableReason.HitSettlement:
                case ProjectileDisableReason.ImpactLimit:
                case ProjectileDisableReason.PierceLimit:
                case ProjectileDisableReason.EnvironmentContact:
                    return true;

                default:
                    return false;
            }
        }
    }

    [System.Serializable]
    public sealed class DeploySummonOnSettlementData
        : ProjectileComponentData<DeploySummonOnSettlement>
    {
        [field: SerializeField]
        public string EntityName { get; private set; }

        [field: SerializeField]
        public string SummonGroupKey { get; private set; }

        /// <summary>
        /// GroupTotal is the default, so the limit counts all summons in the group.
        /// </summary>
        [field: SerializeField]
        public SummonCapacityScope CapacityScope { get; private set; } =
            SummonCapacityScope.GroupTotal;

        /// <summary>
        /// Inspector input is limited to at least 1; the default of 1 replaces the old summon on
        /// each deploy when ReplaceOldestWhenFull is set.
        /// </summary>
        [field: SerializeField, Min(1)]
        public int MaxSummonCount { get; private set; } = 1;

        [field: SerializeField]
        public bool ReplaceOldestWhenFull { get; private set; } = true;

        [field: SerializeField]
        public SummonSettings SettingsOverride { get; private set; }

        [field: SerializeField]
        public GameObject SpawnEffect { get; private set; }

        [field: SerializeField]
        public AudioInfo SpawnAudio { get; private set; }

        /// <summary>
        /// This is passed through, together with FailureEffect and FailureAudio, for the service to
        /// use when a spawn fails.
        /// </summary>
        [field: SerializeField]
        public bool PlayFailureFeedback { get; private set; }

        [field: SerializeField]
        public GameObject FailureEffect { get; private set; }

        [field: SerializeField]
        public AudioInfo FailureAudio { get; private set; }
    }
}
