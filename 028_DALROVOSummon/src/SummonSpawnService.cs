/*
 * Spawns one summon through a fixed sequence. SpawnAsync validates the request, loads the prefab
 * by entity name asynchronously and reserves a capacity slot from SummonManager. It then takes an
 * entity from the pool and attaches and binds a handle. Next it runs the staged presentation
 * callbacks, activates and initializes the summon, and commits the reservation. Owner and
 * execution validity are checked again after the await and before each finalizing step. Any
 * failure after spawning returns the entity to the pool, and the finally block releases the
 * reservation and resets staged presentation that was never committed.
 */
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using System;
using UnityEngine;

namespace DALROVO.Summon
{
    public static class SummonSpawnService
    {
        public static async UniTask<SummonSpawnResult> SpawnAsync(SummonSpawnRequest request)
        {
            // These early rejections return directly rather than through Fail, so no failure
            // feedback plays; a MaxCount of zero or less counts as invalid.
            if (request == null || string.IsNullOrWhiteSpace(request.EntityName) || request.MaxCount <= 0)
                return SummonSpawnResult.Failure(SummonSpawnFailureReason.InvalidRequest);

            if (!IsOwnerValid(request.Owner))
                return SummonSpawnResult.Failure(SummonSpawnFailureReason.OwnerInvalid);

            if (!IsExecutionValid(request))
                return SummonSpawnResult.Failure(SummonSpawnFailureReason.ExecutionStale);

            if (SummonManager.Instance == null)
                return SummonSpawnResult.Failure(SummonSpawnFailureReason.InitializationFailed);

            // Control yields here, so the owner may be destroyed or the execution invalidated
            // before the load finishes; hence the recheck just below.
            EntityBase prefab = await EntityUtility.LoadPrefabFromEntityNameAsync(request.EntityName);
            if (prefab == null)
                return Fail(request, SummonSpawnFailureReason.AssetMissing, request.DesiredPosition);

            if (!IsOwnerValid(request.Owner) || !IsExecutionValid(request))
                return SummonSpawnResult.Failure(SummonSpawnFailureReason.ExecutionStale);

            // Settings are resolved before reserving because the reservation receives them.
            SummonSettings resolvedSettings = ResolveSettings(prefab, request.SettingsOverride);
            // From here on, the code spawns and fails at reservation.Position, not
            // DesiredPosition.
            if (!SummonManager.Instance.TryReserveSpawn(
                    request.Owner,
                    request.GroupKey,
                    request.EntityName,
                    request.MaxCount,
                    request.ReplaceOldestWhenFull,
                    request.CapacityScope,
                    request.DesiredPosition,
                    resolvedSettings,
                    out SummonSpawnReservation reservation,
                    out SummonSpawnFailureReason reservationFailure))
            {
                return Fail(request, reservationFailure, request.DesiredPosition);
            }

            // These locals live outside the try so the catch and finally blocks can see how far
            // the spawn got.
            EntityBase entity = null;
            ISummonRuntimeHandle handle = null;
            bool presentationApplied = false;
            bool committed = false;

            try
            {
                // The measurement factory is optional; a using block over a null resource simply
                // skips Dispose.
                using (request.BeginSpawnMeasurement?.Invoke())
                {
                    entity = AssetsManager.Spawn<EntityBase>(prefab, reservation.Position,
                        Quaternion.identity, PoolType.Entity);
                }
                if (entity == null)
                    return Fail(request, SummonSpawnFailureReason.SpawnFailed, reservation.Position);

                using IDisposable finalizeMeasurement = request.BeginFinalizeMeasurement?.Invoke();
                // CanFinalize also consults SummonSpawnBlockRegistry, so a block registered during
                // the await or spawn cancels the summon here.
                if (!CanFinalize(request))
                {
                    DespawnUncommittedEntity(entity);
                    return SummonSpawnResult.Failure(SummonSpawnFailureReason.ExecutionStale);
                }
                if (entity.Core == null || entity.Core.Root == null)
                {
                    DespawnUncommittedEntity(entity);
                    return Fail(request, SummonSpawnFailureReason.InitializationFailed,
                        reservation.Position);
                }

                // This must run before TryPrepareHandle, which rejects any core whose EntityType
                // is not Summon.
                entity.SetEntityType(EntityType.Summon, entity.Core.Root.transform);
                if (!TryPrepareHandle(entity.Core, out handle) || handle == null)
                {
                    DespawnUncommittedEntity(entity);
                    return Fail(request, SummonSpawnFailureReason.InitializationFailed,
                        reservation.Position);
                }

                if (!SummonManager.Instance.TryBindPreparedSummon(reservation, handle))
                {
                    DespawnUncommittedEntity(entity);
                    return Fail(request, SummonSpawnFailureReason.InitializationFailed,
                        reservation.Position);
                }

                // The flag is set before the callback runs, so the finally block resets
                // presentation whenever a before-commit callback existed, even if it threw.
                presentationApplied = request.ConfigurePresentationBeforeCommit != null;
                ApplyPresentation(request.ConfigurePresentationBeforeCommit, entity, handle);

                if (!CanFinalize(request))
                {
                    DespawnUncommittedEntity(entity);
                    return SummonSpawnResult.Failure(SummonSpawnFailureReason.ExecutionStale);
                }

                // Without a BattleManager, the summon is parented under the owner's root.
                Transform activeParent = BattleManager.Instance != null
                    ? BattleManager.Instance.transform
                    : request.Owner.Root.transform;
                entity.SetEntityType(EntityType.Summon, activeParent);
                entity.Core.Root.SetActive(true);
                handle.SetSummonGroupKey(request.GroupKey);
                handle.Initialize(request.Owner, resolvedSettings, request.EntityName);

                ApplyPresentation(request.ConfigurePresentationAfterActivation, entity, handle);

                // The lifetime override applies only when the handle is a SummonComponent. The
                // modified value is clamped at zero, so a modifier producing -2 yields a lifetime
                // of 0.
                if (resolvedSettings != null && resolvedSettings.EnableLifeTime &&
                    handle is SummonComponent component)
                {
                    float modifiedLifeTime = SummonSettingsModifierManager.GetModifiedValue(
                        request.EntityName, SummonSettingStatType.LifeTime, resolvedSettings.LifeTime);
                    component.OverrideLifeTime(Mathf.Max(0f, modifiedLifeTime));
                }

                // This is the last validity check before the slot becomes permanent; a failed
                // commit is also reported as ExecutionStale.
                if (!CanFinalize(request) ||
                    !SummonManager.Instance.TryCommitReservation(reservation))
                {
                    DespawnUncommittedEntity(entity);
                    return SummonSpawnResult.Failure(SummonSpawnFailureReason.ExecutionStale);
                }

                // The third SetEntityType call, with the extra true argument, happens only after a
                // successful commit.
                entity.SetEntityType(EntityType.Summon, activeParent, true);

                // Once committed, the catch block no longer despawns the entity and the finally
                // block skips the presentation reset.
                committed = true;

                PlaySpawnFeedback(request, reservation.Position);

                return SummonSpawnResult.Success(handle);
            }
            catch (Exception exception)
            {
                // The entity may still be null if the pool spawn itself threw;
                // DespawnUncommittedEntity tolerates that.
                Debug.LogException(exception);
                if (!committed)
                    DespawnUncommittedEntity(entity);
                return Fail(request, SummonSpawnFailureReason.InitializationFailed,
                    reservation.Position);
            }
            finally
            {
                // This undoes the before-commit presentation on every uncommitted exit, including
                // early returns inside the try.
                if (presentationApplied && !committed)
                {
                    ApplyPresentation(request.ResetStagedPresentation, entity, handle);
                }

                // This runs on success as well as failure once a reservation exists; the
                // null-conditional covers a manager that is gone by now.
                SummonManager.Instance?.ReleaseReservation(reservation);
            }
        }

        /// <summary>
        /// Runs an optional callback and logs any exception instead of rethrowing, so a faulty
        /// presentation hook cannot abort the spawn sequence.
        /// </summary>
        private static void ApplyPresentation(
            Action<EntityBase, ISummonRuntimeHandle> presentationAction,
            EntityBase entity,
            ISummonRuntimeHandle summon)
        {
            if (presentationAction == null)
                return;

            try
            {
                presentationAction(entity, summon);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Effect and audio errors are logged and swallowed, so a spawn that is already committed
        /// still returns Success.
        /// </summary>
        private static void PlaySpawnFeedback(SummonSpawnRequest request, Vector3 position)
        {
            try
            {
                if (request.SpawnEffect != null)
                {
                    AssetsManager.Spawn(request.SpawnEffect, position,
                        PoolType.EntityParticles);
                }

                if (request.SpawnAudio.AudioClip != null)
                {
                    SFXEvent.Trigger(request.SpawnAudio);
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Precedence: prefab data settings with EnableSummonBehavior set win; otherwise the
        /// request override; otherwise SummonConfig.Current.DefaultSettings. For example, if the
        /// prefab data has EnableSummonBehavior false and there is no override, the default
        /// settings are used.
        /// </summary>
        private static SummonSettings ResolveSettings(
            EntityBase entityPrefab,
            SummonSettings settingsOverride)
        {
            BaseEntityData data = entityPrefab.entityData;
            if (data != null && data.SummonSettings != null &&
                data.SummonSettings.EnableSummonBehavior)
            {
                return data.SummonSettings;
            }

            return settingsOverride ?? SummonConfig.Current.DefaultSettings;
        }

        /// <summary>
        /// Reuses the core's existing SummonComponent or adds one to the GameObject and registers
        /// it with the core.
        /// </summary>
        private static bool TryPrepareHandle(Core summonCore, out ISummonRuntimeHandle handle)
        {
            if (summonCore == null || summonCore.EntityType != EntityType.Summon)
            {
                handle = null;
                return false;
            }

            if (!summonCore.TryGetCoreComponent(out SummonComponent component))
            {
                component = summonCore.gameObject.AddComponent<SummonComponent>();
                summonCore.AddComponent(component);
            }

            handle = component;
            return true;
        }

        /// <summary>
        /// This combines the manager, owner, execution and block-registry checks that gate each
        /// finalizing step.
        /// </summary>
        private static bool CanFinalize(SummonSpawnRequest request)
        {
            return SummonManager.Instance != null &&
                   IsOwnerValid(request.Owner) &&
                   IsExecutionValid(request) &&
                   !SummonSpawnBlockRegistry.IsBlocked(
                       request.Owner,
                       request.GroupKey,
                       request.EntityName);
        }

        // Unity destroyed-object references compare equal to null but are not C# null.
        private static bool IsOwnerValid(Core owner)
        {
            // An owner whose root is inactive in the hierarchy is treated as invalid too, not only
            // a destroyed one.
            return owner != null && owner.Root != null && owner.Root.activeInHierarchy;
        }

        private static bool IsExecutionValid(SummonSpawnRequest request)
        {
            // A request without an execution predicate is always considered valid.
            return request.IsExecutionValid == null || request.IsExecutionValid();
        }

        private static void DespawnUncommittedEntity(EntityBase entity)
        {
            if (entity == null)
                return;

            Core core = entity.Core;
            // When the entity has no core, its own GameObject is returned to the pool instead.
            GameObject root = core != null ? core.Root : entity.gameObject;
            if (root != null)
            {
                AssetsManager.ReturnObjectToPool(root, false, true);
            }
        }

        private static SummonSpawnResult Fail(
            SummonSpawnRequest request,
            SummonSpawnFailureReason failureReason,
            Vector3 position)
        {
            try
            {
                // Feedback plays only when the request opts in; a feedback exception is logged and
                // the failure reason is still returned.
                if (request != null && request.PlayFailureFeedback)
                {
                    if (request.FailureEffect != null)
                    {
                        AssetsManager.Spawn(request.FailureEffect, position,
                            PoolType.EntityParticles);
                    }

                    if (request.FailureAudio.AudioClip != null)
                    {
                        SFXEvent.Trigger(request.FailureAudio);
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }

            return SummonSpawnResult.Failure(failureReason);
        }
    }
}
