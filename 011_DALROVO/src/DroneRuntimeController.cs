/*
 * Keeps one owner's summoned player drones and talent abilities in step with the selected drone
 * build. RefreshNow compares the build's instance id and a talent signature string with the last
 * applied pair. A new instance clears and reinstalls everything, a changed signature reinstalls
 * only the abilities, and otherwise it only retries a failed spawn. Spawns run asynchronously:
 * each invalidation bumps refreshVersion so that in-flight spawn and replenish tasks see they are
 * stale, and pendingSpawnCount stops overlapping requests from overshooting the target count. A
 * drone's BeforeRemove hook schedules a delayed single replenish unless a clear or reinstall is in
 * progress.
 */
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Summon;
using DALROVO.Utilities;
using UnityEngine;
using IGameplayClock = DALROVO.CoreSystem.IGameplayClock;
using GameplayClock = DALROVO.CoreSystem.GameplayClock;
using EntityBase = DALROVO.FSMSystem.EntityBase;
using Movement = DALROVO.CoreSystem.Movement;

namespace DALROVO
{
    public sealed class DroneRuntimeController
    {
        /// <summary>
        /// All drones of this controller are counted, cleared and checked for spawn blocks under
        /// this summon group key.
        /// </summary>
        public const string PlayerDroneGroupKey = "player_drone";
        /// <summary>
        /// Spacing between drones spawned together, added on top of the drone's own spawn offset;
        /// see ResolveSpawnSlotOffset.
        /// </summary>
        private const float DroneSpawnSlotHorizontalSpacing = 0.45f;
        private const float DroneSpawnSlotVerticalSpacing = 0.25f;
        /// <summary>
        /// Stat names passed to SummonRuntime.GetModifiedSettingValue, so modifiers can change the
        /// drone's base target count and replenish delay.
        /// </summary>
        private const string DroneTargetCountStatTypeName = "DroneTargetCount";
        private const string DroneReplenishDelayStatTypeName = "DroneReplenishDelay";

        /// <summary>
        /// Handles this controller subscribed to, kept so their BeforeRemove subscription can be
        /// detached. Dead entries are pruned in RefreshNow and before a replenish.
        /// </summary>
        private readonly List<ISummonRuntimeHandle> activeDrones = new List<ISummonRuntimeHandle>();
        private readonly List<AbilityHandler> ownerAbilityHandlers = new List<AbilityHandler>();
        /// <summary>
        /// One snapshot is added for each handler in ownerAbilityHandlers, and both lists are
        /// cleared together.
        /// </summary>
        private readonly List<DroneRuntimeAbilitySnapshot> ownerAbilitySnapshots = new List<DroneRuntimeAbilitySnapshot>();
        private readonly Core ownerCore;

        /// <summary>
        /// An empty value means no build is applied, so the next valid build takes the full install
        /// path.
        /// </summary>
        private string activeInstanceId = "";
        private string activeModSignature = "";
        /// <summary>
        /// Generation counter bumped by InvalidatePendingSpawnRequests. Async tasks capture it, and
        /// any mismatch means the task has been cancelled.
        /// </summary>
        private int refreshVersion;
        /// <summary>
        /// Spawns requested for the current version but not yet finished. They are subtracted from
        /// the needed count so overlapping requests do not spawn twice.
        /// </summary>
        private int pendingSpawnCount;
        /// <summary>
        /// Set while a maintaining spawn runs, which is a full top-up or a retry. It blocks another
        /// maintaining spawn, but single replenish spawns may still start.
        /// </summary>
        private bool isMaintaining;
        /// <summary>
        /// Set during Clear and ReinstallAbilities, so drones removed as a side effect do not
        /// schedule a replenish.
        /// </summary>
        private bool suppressReplenishScheduling;
        /// <summary>
        /// Spawns a failed maintaining request left undone. The next RefreshNow consumes this count
        /// when the build is unchanged.
        /// </summary>
        private int spawnRetryMissingCount;

        public DroneRuntimeController(Core ownerCore)
        {
            this.ownerCore = ownerCore;
        }

        public void RefreshNow()
        {
            if (!IsOwnerReady())
            {
                return;
            }

            // Detaches handles whose drones are gone before the build is compared.
            PruneInactiveDrones();
            DroneSelectedBuild build = DroneSelectionManager.ResolveSelectedBuild();
            if (!build.IsValid)
            {
                Clear();
                activeInstanceId = "";
                activeModSignature = "";
                return;
            }

            // A spawn block for this drone removes the current drones and abilities too, not just
            // new spawns.
            if (SummonSpawnBlockRegistry.IsBlocked(ownerCore, PlayerDroneGroupKey, build.Drone.EntityName))
            {
                Clear();
                activeInstanceId = "";
                activeModSignature = "";
                return;
            }

            string modSignature = BuildTalentSignature(build);
            bool needsMaintainSpawn = false;

            // Example: switching from instance A to B clears A's drones and abilities, installs
            // B's talents, then tops B up to its target count. Re-selecting the same instance with
            // the same talents reaches none of these branches and spawns nothing.
            if (activeInstanceId != build.InstanceId)
            {
                Clear();
                activeInstanceId = build.InstanceId;
                activeModSignature = modSignature;
                InstallAbilities(build);
                needsMaintainSpawn = true;
            }
            else if (activeModSignature != modSignature)
            {
                // Drones are kept. Bumping the version cancels in-flight spawns made under the old
                // signature, and the top-up that follows uses the target count as it stands after
                // the reinstall.
                InvalidatePendingSpawnRequests();
                ReinstallAbilities(build);
                activeModSignature = modSignature;
                needsMaintainSpawn = true;
            }
            else if (spawnRetryMissingCount > 0)
            {
                // The retry path returns early. It spawns at most the remembered count with
                // allowRetryOnFailure false, so a second failure is only logged and not queued
                // again.
                int retryMaxSpawnCount = spawnRetryMissingCount;
                spawnRetryMissingCount = 0;
                SpawnMissingOnce(build.Drone, retryMaxSpawnCount, false);
                return;
            }

            if (needsMaintainSpawn)
            {
                SpawnMissingOnce(build.Drone);
            }
        }

        private bool IsOwnerReady()
        {
            // The owner must be alive, active and in gameplay, and the summon runtime must be
            // ready.
            return ownerCore != null &&
                   ownerCore.Root != null &&
                   ownerCore.Root.activeInHierarchy &&
                   Player.IsGameplayRuntimeActiveFor(ownerCore) &&
                   SummonRuntime.IsReady;
        }

        public void Clear()
        {
            // Order matters here. Invalidating first makes in-flight spawns despawn their
            // entities, handles are unsubscribed before ClearSummons, and the suppress flag covers
            // any removal event that still fires. The finally block resets the flag even if
            // clearing throws.
            suppressReplenishScheduling = true;
            try
            {
                InvalidatePendingSpawnRequests();
                RemoveInstalledAbilities();
                foreach (ISummonRuntimeHandle drone in activeDrones)
                {
                    DetachSummon(drone);
                }

                activeDrones.Clear();
                SummonRuntime.ClearSummons(ownerCore, PlayerDroneGroupKey, null);
            }
            finally
            {
                suppressReplenishScheduling = false;
            }
        }

        public IReadOnlyList<DroneRuntimeAbilitySnapshot> GetActiveAbilities()
        {
            // Returns a copy, so callers cannot change the controller's list and a later reinstall
            // does not alter a list already handed out.
            return ownerAbilitySnapshots.Count == 0
                ? System.Array.Empty<DroneRuntimeAbilitySnapshot>()
                : new List<DroneRuntimeAbilitySnapshot>(ownerAbilitySnapshots);
        }

        private void InvalidatePendingSpawnRequests()
        {
            // Resets the pending count and maintain flag along with the version, because the stale
            // tasks' finally blocks skip their bookkeeping once the version differs.
            refreshVersion++;
            pendingSpawnCount = 0;
            isMaintaining = false;
            spawnRetryMissingCount = 0;
        }

        private void SpawnMissingOnce(DroneDataSO drone, int maxSpawnCount = int.MaxValue, bool allowRetryOnFailure = true)
        {
            // A full top-up (maxSpawnCount left at int.MaxValue) and a retry (allowRetryOnFailure
            // false) are maintaining requests. A replenish with a cap of 1 and retry allowed is
            // not. Because && binds tighter than ||, only maintaining requests are turned away
            // while isMaintaining is set.
            bool controlsMaintaining = maxSpawnCount == int.MaxValue || !allowRetryOnFailure;
            if (controlsMaintaining && isMaintaining ||
                ownerCore == null ||
                drone == null ||
                string.IsNullOrWhiteSpace(drone.EntityName))
            {
                return;
            }

            if (!SummonRuntime.IsReady)
            {
                return;
            }

            int current = SummonRuntime.GetSummonCount(ownerCore, PlayerDroneGroupKey, drone.EntityName);
            // Example: a target of 3 with 1 live drone and 1 pending spawn gives needed 1. A
            // replenish cap of 1 keeps it at 1, and 3 live drones give 0, so nothing spawns.
            int needed = ResolveModifiedTargetCount(drone) - current - pendingSpawnCount;
            needed = Mathf.Min(needed, maxSpawnCount);
            if (needed <= 0)
            {
                return;
            }

            // Captured values let the async task detect that the version, instance or drone entity
            // changed while it was awaiting.
            int version = refreshVersion;
            string instanceId = activeInstanceId;
            string entityName = drone.EntityName;
            // Reserved before the task starts, so a call made before the first spawn finishes
            // already counts these drones.
            pendingSpawnCount += needed;
            if (controlsMaintaining)
            {
                isMaintaining = true;
            }

            SpawnMissingAsync(version, instanceId, entityName, needed, drone, controlsMaintaining, allowRetryOnFailure).Forget();
        }

        private async UniTaskVoid SpawnMissingAsync(
            int version,
            string instanceId,
            string entityName,
            int spawnCount,
            DroneDataSO drone,
            bool controlsMaintaining,
            bool allowRetryOnFailure)
        {
            // The part of this request that has not finished yet. The finally block releases
            // exactly this amount if an exception ends the loop early.
            int pendingForRequest = spawnCount;
            try
            {
                for (int spawnIndex = 0; spawnIndex < spawnCount; spawnIndex++)
                {
                    Vector3 spawnPosition = ResolveSpawnPosition(drone, spawnIndex, spawnCount);
                    EntityBase entity = await EntityUtility.SpawnFromEntityNameAsync(entityName, spawnPosition);
                    pendingForRequest = Mathf.Max(0, pendingForRequest - 1);
                    // Only the current version's pending count is decremented, because an
                    // invalidation has already reset it to zero.
                    if (version == refreshVersion)
                    {
                        pendingSpawnCount = Mathf.Max(0, pendingSpawnCount - 1);
                    }

                    // The request may have gone stale during the await, or the spawn may have
                    // failed. Any entity created anyway is returned instead of being attached.
                    if (!IsSpawnRequestCurrent(version, instanceId, entityName) ||
                        entity == null ||
                        entity.Core == null ||
                        entity.Core.Root == null)
                    {
                        DespawnStaleEntity(entity);
                        continue;
                    }

                    entity.SetEntityType(EntityType.Summon, ownerCore.transform, true);
                    // Waits a frame after the entity becomes a summon, then checks again that the
                    // request is still current and the entity is still active before attaching it.
                    await UniTask.Yield();
                    if (!IsSpawnRequestCurrent(version, instanceId, entityName) || entity.Core.Root == null || !entity.Core.Root.activeInHierarchy)
                    {
                        DespawnStaleEntity(entity);
                        continue;
                    }

                    AttachDrone(drone, entity);
                }
            }
            catch (System.Exception ex)
            {
                // Only a maintaining request that still matches the current build records its
                // unfinished spawns for RefreshNow to retry. The exception is logged rather than
                // rethrown.
                if (allowRetryOnFailure &&
                    controlsMaintaining &&
                    pendingForRequest > 0 &&
                    IsSpawnRequestCurrent(version, instanceId, entityName))
                {
                    spawnRetryMissingCount = pendingForRequest;
                }

                Debug.LogWarning($"[Drone] Spawn failed: {ex.Message}");
            }
            finally
            {
                if (version == refreshVersion)
                {
                    // Releases whatever this request still had reserved. On normal completion
                    // pendingForRequest is already 0, so nothing more is subtracted.
                    pendingSpawnCount = Mathf.Max(0, pendingSpawnCount - pendingForRequest);
                    if (controlsMaintaining)
                    {
                        isMaintaining = false;
                    }
                }
            }
        }

        private Vector3 ResolveSpawnPosition(DroneDataSO drone, int spawnIndex, int spawnCount)
        {
            return VectorUtilities.PosFromOffSet(
                       ownerCore.DamagePosition,
                       drone.SpawnOffset,
                       ResolveFacingDirection()) +
                   ResolveSpawnSlotOffset(spawnIndex, spawnCount);
        }

        /// <summary>
        /// Spreads a group evenly around the spawn point and alternates drones down and up. Example
        /// for 3 drones: index 0 gets (-0.45, -0.25), index 1 gets (0, 0.25) and index 2 gets
        /// (0.45, -0.25). A single drone gets no offset.
        /// </summary>
        private static Vector3 ResolveSpawnSlotOffset(int spawnIndex, int spawnCount)
        {
            if (spawnCount <= 1)
            {
                return Vector3.zero;
            }

            float horizontalOffset = (spawnIndex - (spawnCount - 1) * 0.5f) * DroneSpawnSlotHorizontalSpacing;
            float verticalOffset = (spawnIndex % 2 == 0 ? -1f : 1f) * DroneSpawnSlotVerticalSpacing;
            return new Vector3(horizontalOffset, verticalOffset, 0f);
        }

        private bool IsSpawnRequestCurrent(int version, string instanceId, string entityName)
        {
            // The cheap version and instance checks run before the selected build is resolved
            // again.
            if (version != refreshVersion || activeInstanceId != instanceId)
            {
                return false;
            }

            DroneSelectedBuild build = DroneSelectionManager.ResolveSelectedBuild();
            return build.IsValid &&
                   build.InstanceId == instanceId &&
                   build.Drone.EntityName == entityName &&
                   !SummonSpawnBlockRegistry.IsBlocked(ownerCore, PlayerDroneGroupKey, entityName);
        }

        private int ResolveFacingDirection()
        {
            Movement movement = ownerCore.GetCoreComponent<Movement>();
            // Defaults to facing 1 when the owner has no Movement component.
            return movement != null ? movement.FacingDirection : 1;
        }

        private void AttachDrone(DroneDataSO drone, EntityBase entity)
        {
            // An entity with no usable summon handle is returned to the pool instead of being
            // tracked.
            if (!SummonRuntime.TryEnsureHandle(entity.Core, out ISummonRuntimeHandle handle) || IsDestroyedSummonHandle(handle))
            {
                DespawnStaleEntity(entity);
                return;
            }

            // Summon settings are passed on only when the entity data enables summon behavior;
            // otherwise null is passed.
            SummonSettings settings = entity.entityData != null && entity.entityData.SummonSettings != null &&
                                      entity.entityData.SummonSettings.EnableSummonBehavior
                ? entity.entityData.SummonSettings
                : null;

            handle.Initialize(ownerCore, settings, drone.EntityName);
            handle.SetSummonGroupKey(PlayerDroneGroupKey);
            // Removing before adding leaves exactly one subscription if the same handle is
            // attached twice.
            handle.BeforeRemove -= HandleDroneBeforeRemove;
            handle.BeforeRemove += HandleDroneBeforeRemove;
            activeDrones.Add(handle);
        }

        private void PruneInactiveDrones()
        {
            // Iterates backwards so RemoveAt does not shift entries that have not been visited
            // yet.
            for (int index = activeDrones.Count - 1; index >= 0; index--)
            {
                ISummonRuntimeHandle drone = activeDrones[index];
                if (!IsActiveSummonHandle(drone))
                {
                    DetachSummon(drone);
                    activeDrones.RemoveAt(index);
                }
            }
        }

        private void ReinstallAbilities(DroneSelectedBuild build)
        {
            suppressReplenishScheduling = true;
            try
            {
                RemoveInstalledAbilities();
                InstallAbilities(build);
            }
            finally
            {
                suppressReplenishScheduling = false;
            }
        }

        private void ScheduleDelayedReplenish()
        {
            // Skipped during Clear and reinstall, and when the owner is not ready.
            if (suppressReplenishScheduling || !IsOwnerReady())
            {
                return;
            }

            DroneSelectedBuild build = DroneSelectionManager.ResolveSelectedBuild();
            // A replenish is scheduled only for the build that is still applied and not blocked.
            if (!build.IsValid ||
                activeInstanceId != build.InstanceId ||
                build.Drone == null ||
                string.IsNullOrWhiteSpace(build.Drone.EntityName) ||
                SummonSpawnBlockRegistry.IsBlocked(ownerCore, PlayerDroneGroupKey, build.Drone.EntityName))
            {
                return;
            }

            float delay = ResolveModifiedReplenishDelay(build.Drone);
            // Captures the current version, so any refresh or clear during the delay cancels this
            // replenish.
            ReplenishAfterDelayAsync(refreshVersion, build.InstanceId, build.Drone.EntityName, delay).Forget();
        }

        private static int ResolveModifiedTargetCount(DroneDataSO drone)
        {
            if (drone == null)
            {
                return 1;
            }

            // The base count is clamped to at least 1 before modifiers apply. The float result is
            // truncated and clamped, so 2.7 gives 2, values above int.MaxValue give int.MaxValue,
            // and anything below 1 gives 1.
            float modifiedTargetCount = SummonRuntime.GetModifiedSettingValue(
                drone.EntityName,
                DroneTargetCountStatTypeName,
                Mathf.Max(1, drone.TargetCount));
            return Mathf.Max(1, modifiedTargetCount > int.MaxValue ? int.MaxValue : (int)modifiedTargetCount);
        }

        private static float ResolveModifiedReplenishDelay(DroneDataSO drone)
        {
            if (drone == null)
            {
                return 0f;
            }

            // Negative base or modified delays are both clamped to 0.
            return Mathf.Max(
                0f,
                SummonRuntime.GetModifiedSettingValue(
                    drone.EntityName,
                    DroneReplenishDelayStatTypeName,
                    Mathf.Max(0f, drone.ReplenishDelay)));
        }

        private async UniTaskVoid ReplenishAfterDelayAsync(int version, string instanceId, string entityName, float delay)
        {
            try
            {
                // Yields once first, so the rest runs after the removal event that triggered it
                // has returned.
                await UniTask.Yield();
                if (version != refreshVersion || ownerCore == null || ownerCore.Root == null)
                {
                    return;
                }

                IGameplayClock ownerClock = GameplayClock.For(ownerCore);
                // The delay is measured on the owner's gameplay clock, not on real time.
                float targetTime = ownerClock.Now + delay;
                // Polls every frame, and stops early if the version changes or the owner is lost.
                while (version == refreshVersion &&
                       ownerCore != null &&
                       ownerCore.Root != null &&
                       ownerClock.Now < targetTime)
                {
                    await UniTask.Yield();
                }

                // Re-checks everything after the wait, because the selection, a spawn block or the
                // owner state may have changed meanwhile.
                if (version != refreshVersion || !IsSpawnRequestCurrent(version, instanceId, entityName) || !IsOwnerReady())
                {
                    return;
                }

                PruneInactiveDrones();
                DroneSelectedBuild build = DroneSelectionManager.ResolveSelectedBuild();
                if (!build.IsValid || build.InstanceId != instanceId || build.Drone.EntityName != entityName)
                {
                    return;
                }

                // A capped single spawn that does not maintain, so it can overlap a running
                // top-up. pendingSpawnCount still keeps the total at or below the target.
                SpawnMissingOnce(build.Drone, 1);
            }
            catch (System.Exception ex)
            {
                Debug.LogWarning($"[Drone] Replenish failed: {ex.Message}");
            }
        }

        private void InstallAbilities(DroneSelectedBuild build)
        {
            DroneDataSO drone = build.Drone;
            if (drone == null || drone.TalentTiers == null || drone.TalentTiers.Count == 0)
            {
                return;
            }

            DroneConfig config = POBAssets.DroneConfig;
            if (config == null)
            {
                return;
            }

            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            foreach (DroneTalentTierData tier in drone.TalentTiers)
            {
                // Installs, for each tier, the selected talent only if it is currently unlocked. A
                // locked selection adds no abilities, but BuildTalentSignature still records its
                // lock state.
                if (tier != null &&
                    DroneSelectionManager.TryGetSelectedTalent(profile, config, drone.Id, tier, out DroneTalentDataSO talent) &&
                    talent != null &&
                    DroneSelectionManager.IsTalentUnlockedForSelection(config, talent))
                {
                    InstallTalentAbilities(talent);
                }
            }
        }

        private void InstallTalentAbilities(DroneTalentDataSO talent)
        {
            if (ownerCore == null || talent?.Abilities == null || talent.Abilities.Count == 0)
            {
                return;
            }

            foreach (AbilityDataSO abilityData in talent.Abilities)
            {
                if (abilityData == null)
                {
                    continue;
                }

                // Handlers come from a shared pool. RemoveInstalledAbilities calls OnRemove on
                // each one before the list is cleared.
                AbilityHandler handler = AbilityHandler.Pool.Get();
                handler.OnAdd(talent, ownerCore, abilityData);
                ownerAbilityHandlers.Add(handler);
                ownerAbilitySnapshots.Add(new DroneRuntimeAbilitySnapshot(talent, abilityData, handler));
            }
        }

        private void RemoveInstalledAbilities()
        {
            foreach (AbilityHandler handler in ownerAbilityHandlers)
            {
                handler?.OnRemove();
            }

            ownerAbilityHandlers.Clear();
            ownerAbilitySnapshots.Clear();
        }

        private void DetachSummon(ISummonRuntimeHandle summon)
        {
            // Destroyed handles are skipped, since unsubscribing would touch a dead object.
            if (IsDestroyedSummonHandle(summon))
            {
                return;
            }

            summon.BeforeRemove -= HandleDroneBeforeRemove;
        }

        private void HandleDroneBeforeRemove(ISummonRuntimeHandle summon)
        {
            // Unsubscribes first, so this drone's removal triggers at most one replenish.
            DetachSummon(summon);
            ScheduleDelayedReplenish();
        }

        private static bool IsActiveSummonHandle(ISummonRuntimeHandle summon)
        {
            return TryGetLiveSummonCore(summon, out Core summonCore) &&
                   summonCore.Root != null &&
                   summonCore.Root.activeInHierarchy;
        }

        private static bool TryGetLiveSummonCore(ISummonRuntimeHandle summon, out Core summonCore)
        {
            summonCore = null;
            if (IsDestroyedSummonHandle(summon))
            {
                return false;
            }

            try
            {
                // Reading Core from a handle whose Unity object was destroyed can throw
                // MissingReferenceException, which is treated as not alive.
                summonCore = summon.Core;
            }
            catch (UnityEngine.MissingReferenceException)
            {
                return false;
            }

            return summonCore != null;
        }

        private static bool IsDestroyedSummonHandle(ISummonRuntimeHandle summon)
        {
            // Unity overloads == for destroyed objects, so a handle that is a destroyed
            // UnityEngine.Object counts as null here even though the C# reference is not null.
            return summon == null || (summon is UnityEngine.Object unityObject && unityObject == null);
        }

        private string BuildTalentSignature(DroneSelectedBuild build)
        {
            DroneDataSO drone = build.Drone;
            // Example signature: "inst42|tierA=talentX:unlocked|tierB=". A change to the instance,
            // a tier's selected talent or its lock state changes the string, and RefreshNow
            // compares only this string.
            StringBuilder signature = new StringBuilder(build.InstanceId);
            if (drone == null || drone.TalentTiers == null || drone.TalentTiers.Count == 0)
            {
                return signature.ToString();
            }

            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            DroneConfig config = POBAssets.DroneConfig;
            foreach (DroneTalentTierData tier in drone.TalentTiers)
            {
                if (tier == null)
                {
                    continue;
                }

                bool hasEquippedTalent = DroneSelectionManager.TryGetSelectedTalent(
                    profile,
                    config,
                    drone.Id,
                    tier,
                    out DroneTalentDataSO talent);
                signature.Append('|')
                    .Append(tier.TierId)
                    .Append('=')
                    .Append(hasEquippedTalent ? talent.Id : "");

                if (hasEquippedTalent && talent != null)
                {
                    signature.Append(':')
                        .Append(DroneSelectionManager.IsTalentUnlockedForSelection(config, talent) ? "unlocked" : "locked");
                }
            }

            return signature.ToString();
        }

        /// <summary>
        /// A summoned entity is removed through its handle with SystemClear; otherwise its root is
        /// returned to the object pool.
        /// </summary>
        private static void DespawnStaleEntity(EntityBase entity)
        {
            if (entity == null)
            {
                return;
            }

            Core entityCore = entity.Core;
            if (entityCore != null && SummonRuntime.TryGetHandle(entityCore, out ISummonRuntimeHandle handle) && !IsDestroyedSummonHandle(handle))
            {
                handle.Remove(SummonRemovalReason.SystemClear);
                return;
            }

            // Falls back to the entity's own GameObject when it has no Core.
            GameObject entityRoot = entityCore != null ? entityCore.Root : entity.gameObject;
            if (entityRoot != null)
            {
                AssetsManager.ReturnObjectToPool(entityRoot);
            }
        }
    }
}
