/*
 * An asynchronous ability effect that turns a valid target into a mapped "bloodkin" summon owned
 * by the ability's owner. It looks up the target's EntityName in a catalog and spawns the mapped
 * entity near the target through SummonSpawnService, in a shared group. Appearance-profile
 * callbacks run at the request's presentation steps. When that spawn succeeds, it spawns each echo
 * the owner had registered at trigger time, one after another. A finally block can disable the
 * projectile that triggered the effect, but only if that projectile has not been reused in the
 * meantime.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO.Summon
{
    /// <summary>
    /// 按触发目标的 EntityName 查询血亲映射，生成对应召唤物，并追加已登记的回响。
    /// </summary>
    public sealed class SpawnBloodkinFromTargetEffect
        : EffectComponent<SpawnBloodkinFromTargetEffectData>, IQueuedAsyncDuplicateAbilityEffect
    {
        public bool AllowsQueuedAsyncDuplicateTrigger => true;

        public override async UniTask ExecuteEffectAsync(Core target)
        {
            // The token and context are read before any await, so checks made later refer to this
            // execution and not to whichever one is current by then.
            var executionToken = AbilityHandler.CurrentExecutionToken;
            Projectile sourceProjectile = data.DisableSourceProjectileAfterExecution
                ? AbilityHandler.CurrentContext.SourceProjectile
                : null;
            // Unity's implicit bool check treats a destroyed projectile as false. -1 marks that
            // there is no projectile to disable.
            int sourceProjectileGeneration = sourceProjectile ? sourceProjectile.SpawnGeneration : -1;
            // The try/finally means the source projectile is handled on every early return, on
            // failure and on an exception.
            try
            {

                if (!IsTargetValid(target) || data.Catalog == null)
                    return;

                // The lookup uses the entity's name from EntityData and never copies the target's
                // runtime stats or state.
                string entityName = target.EntityData?.EntityName;

                if (
                    !data.Catalog.TryGetEligibleEntry(
                        entityName,
                        out BloodkinVariantEntry entry
                    )
                )
                {
                    if (data.LogFailures)
                        BloodkinSpawnDiagnostics.LogMissingMapping(entityName);
                    return;
                }

                // The echo list is captured before the await. An echo registered at trigger time
                // still spawns even if its ability is removed during the bloodkin spawn.
                var echoConfigs = new List<BloodkinEchoSpawnConfig>();
                BloodkinEchoRegistry.Snapshot(core, echoConfigs);
                // Example: a DamagePosition of (2,0,5) and a SpawnOffset of (0,0,1) give (2,0,6).
                // Each echo later adds its own offset to this point.
                Vector3 bloodkinPosition = target.DamagePosition + data.SpawnOffset;

                var result = await SummonSpawnService.SpawnAsync(
                    new SummonSpawnRequest
                    {
                        Owner = core,
                        EntityName = entry.SummonEntityName,
                        DesiredPosition = bloodkinPosition,
                        GroupKey = data.SummonGroupKey,
                        CapacityScope = SummonCapacityScope.GroupTotal,
                        MaxCount = data.MaxSummonCount,
                        ReplaceOldestWhenFull = data.ReplaceOldestWhenFull,
                        SettingsOverride = data.SettingsOverride,
                        IsExecutionValid = () =>
                            executionToken == null || executionToken.IsCurrent,
                        ConfigurePresentationBeforeCommit = (entity, handle) =>
                        {
                            // Searching with includeInactive true finds the controller even while
                            // the entity or its child is inactive.
                            var appearance = entity.GetComponentInChildren<BloodkinAppearanceController>(
                                true
                            );
                            appearance?.Apply(entry.AppearanceProfile);
                        },
                        ConfigurePresentationAfterActivation = (entity, handle) =>
                        {
                            var appearance = entity.GetComponentInChildren<BloodkinAppearanceController>(
                                true
                            );
                            appearance?.Apply(entry.AppearanceProfile);
                        },
                        ResetStagedPresentation = (entity, handle) =>
                        {
                            var appearance = entity.GetComponentInChildren<BloodkinAppearanceController>(
                                true
                            );
                            appearance?.ResetAppearance();
                        },
                        SpawnEffect = data.SpawnEffect,
                        SpawnAudio = data.SpawnAudio,
                    }
                );

                // Failures are logged only when LogFailures is set; a failed spawn is otherwise
                // silent.
                if (!result.Succeeded && data.LogFailures)
                    Debug.LogWarning(
                        $"[SpawnBloodkinFromTargetEffect] {entityName} failed: {result.FailureReason}"
                    );

                // Echoes spawn only after the main bloodkin spawn succeeds; a failed bloodkin
                // produces no echoes.
                if (result.Succeeded)
                    await SpawnRegisteredEchoes(
                        core,
                        echoConfigs,
                        bloodkinPosition,
                        executionToken
                    );
            }
            finally
            {
                // Example: a generation of 3 is captured, and the pooled projectile is relaunched
                // as 4 during the await. The values no longer match, so the new launch is left
                // running.
                if (sourceProjectile && sourceProjectile.SpawnGeneration == sourceProjectileGeneration)
                    sourceProjectile.Disable();
            }
        }

        /// <summary>
        /// Each echo is awaited in list order, and each result is ignored. One echo failing does
        /// not stop the next, and each uses its own group key and capacity.
        /// </summary>
        private static async UniTask SpawnRegisteredEchoes(
            Core ownerCore,
            IReadOnlyList<BloodkinEchoSpawnConfig> echoConfigs,
            Vector3 bloodkinPosition,
            AbilityHandler.AbilityExecutionToken executionToken
        )
        {
            for (int i = 0; i < echoConfigs.Count; i++)
            {
                var echo = echoConfigs[i];
                await SummonSpawnService.SpawnAsync(
                    new SummonSpawnRequest
                    {
                        Owner = ownerCore,
                        EntityName = echo.EntityName,
                        DesiredPosition = bloodkinPosition + echo.SpawnOffset,
                        GroupKey = echo.GroupKey,
                        CapacityScope = SummonCapacityScope.GroupTotal,
                        MaxCount = echo.MaxCount,
                        ReplaceOldestWhenFull = echo.ReplaceOldestWhenFull,
                        SettingsOverride = echo.SettingsOverride,
                        IsExecutionValid = () =>
                            executionToken == null || executionToken.IsCurrent,
                        SpawnEffect = echo.SpawnEffect,
                        SpawnAudio = echo.SpawnAudio,
                    }
                );
            }
        }

        /// <summary>
        /// A target is valid when its root exists and is active, and it is not dying. A target
        /// without a Death component counts as not dying.
        /// </summary>
        private static bool IsTargetValid(Core target)
        {
            if (target == null || target.Root == null || !target.Root.activeInHierarchy)
                return false;

            return !target.TryGetCoreComponent(out Death death) || !death.IsDying;
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.SummonAndSubunit,
        "从目标生成血亲",
        "按触发目标 EntityName 查询 catalog，并通过统一生成服务生成红色召唤安全版本。",
        "使用 GroupTotal 共享组容量；目标、owner 或执行 generation 失效、缺映射、无落点及容量不足均安全失败，不复制目标当前属性或运行时状态。"
    )]
    public sealed class SpawnBloodkinFromTargetEffectData
        : EffectComponentData<SpawnBloodkinFromTargetEffect>
    {
        [field: SerializeField]
        public BloodkinVariantCatalogSO Catalog { get; private set; }

        [field: SerializeField]
        public Vector3 SpawnOffset { get; private set; }

        [field: SerializeField]
        public SummonSettings SettingsOverride { get; private set; }

        [field: SerializeField]
        public GameObject SpawnEffect { get; private set; }

        [field: SerializeField]
        public AudioInfo SpawnAudio { get; private set; }

        /// <summary>
        /// This is the default bloodkin group. It is kept separate from the echo default, so the
        /// two capacities do not compete.
        /// </summary>
        [field: SerializeField]
        public string SummonGroupKey { get; private set; } = "Class7.Bloodkin.Ult";

        [field: SerializeField, Min(1)]
        public int MaxSummonCount { get; private set; } = 1;

        [field: SerializeField]
        public bool ReplaceOldestWhenFull { get; private set; } = true;

        [field: SerializeField]
        public bool LogFailures { get; private set; }

        [field: SerializeField]
        [field: Tooltip("Effect 的异步生成与回响完成后再回收触发源 Projectile，避免提前卸载 Ability。")]
        public bool DisableSourceProjectileAfterExecution { get; private set; }
    }
}
