/*
 * Keeps a Core's ability inventory in step with two outside sources: its class passive and the
 * drone runtime. Add, remove and class-init events raised on the core feed the inventory. Class
 * save data selects a passive by class and tier, and a change removes the old passive and installs
 * the new one inside one parameter-change batch. Drone refreshes are deferred. Each request bumps
 * a version counter, and an async loop yields frames until the core is active and both runtimes
 * report ready. It then mirrors the drone runtime's active abilities into abilityData and records
 * them so that exactly those entries can be taken out again.
 */
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using UnityEngine;
using DALROVO.Summon;

namespace DALROVO.CoreSystem
{
    public class AbilityInventory : InventoryBase
    {
        /// <summary>
        /// The installed class passive. It is added as both source and ability, so
        /// RemoveAllFromSource on it undoes the whole install.
        /// </summary>
        private POBItemDataSO classPassiveData;
        private ClassSaveData currentClassSaveData;
        /// <summary>
        /// Marks whether currentClassSaveData holds real data. The parameterless
        /// RefreshClassPassive does nothing until this is set.
        /// </summary>
        private bool hasClassSaveData;
        /// <summary>
        /// Only the entries this class itself inserted into abilityData from the drone runtime, so
        /// clearing never touches abilities registered by other means.
        /// </summary>
        private readonly List<DroneRuntimeAbilitySnapshot> mirroredDroneRuntimeAbilities = new List<DroneRuntimeAbilitySnapshot>();
        /// <summary>
        /// Generation counter for deferred drone refreshes. A waiting loop keeps going only while
        /// its captured version still equals this value.
        /// </summary>
        private int droneRefreshVersion;

        protected override void OnInit()
        {
            SubjectEvent<AddAbilityEvent, Core, POBItemDataSO>.Register(core, AddAbility);
            SubjectEvent<RemoveAbilityEvent, Core, POBItemDataSO>.Register(core, RemoveAbility);
            SubjectEvent<PlayerInitClassEvent, Core, ClassSaveData>.Register(core, InitClass);
            // Ready handlers are removed before being added, so a repeated init never subscribes
            // them twice.
            DroneRuntime.Ready -= HandleDroneRuntimeReady;
            DroneRuntime.Ready += HandleDroneRuntimeReady;
            DALROVO.Summon.SummonRuntime.Ready -= HandleDroneRuntimeReady;
            DALROVO.Summon.SummonRuntime.Ready += HandleDroneRuntimeReady;
        }
        protected override void OnRemove()
        {
            DroneRuntime.Ready -= HandleDroneRuntimeReady;
            DALROVO.Summon.SummonRuntime.Ready -= HandleDroneRuntimeReady;
            SubjectEvent<AddAbilityEvent, Core, POBItemDataSO>.Unregister(core, AddAbility);
            SubjectEvent<RemoveAbilityEvent, Core, POBItemDataSO>.Unregister(core, RemoveAbility);
            SubjectEvent<PlayerInitClassEvent, Core, ClassSaveData>.Unregister(core, InitClass);
            // Bumping the version first makes any refresh loop still waiting exit at its next
            // check instead of mirroring into an inventory being torn down.
            CancelPendingDroneRefresh();
            ClearDroneRuntimeAbilityData();
        }

        protected override void HandleInit()
        {
            // A forced rebuild reinstalls the passive with the Restore reason even when the class
            // and tier resolve to the same asset.
            RefreshClassPassive(installReason: AbilityInstallReason.Restore, forceRebuild: true);
            DroneRuntime.Ready -= HandleDroneRuntimeReady;
            DroneRuntime.Ready += HandleDroneRuntimeReady;
            DALROVO.Summon.SummonRuntime.Ready -= HandleDroneRuntimeReady;
            DALROVO.Summon.SummonRuntime.Ready += HandleDroneRuntimeReady;
            // Requests a refresh directly as well, so selection does not depend on a Ready event
            // arriving after this point.
            RefreshDroneSelection();
        }

        protected override void HandleReset()
        {
            ClearDroneRuntime();
        }

        private void InitClass(ClassSaveData saveData)
        {
            currentClassSaveData = saveData;
            hasClassSaveData = true;
            // Runtime install reason, not forced: re-sending the same class and tier leaves the
            // installed passive untouched.
            RefreshClassPassive(saveData);
        }

        public void PrepareClassPassiveForLoad(ClassSaveData saveData)
        {
            currentClassSaveData = saveData;
            hasClassSaveData = true;
            // Load path: same bookkeeping as InitClass, but forced and tagged Restore.
            RefreshClassPassive(saveData, AbilityInstallReason.Restore, true);
        }

        /// <summary>
        /// 撤离路径显式清理：移除职业被动、清空职业存档并清理无人机运行时。
        /// </summary>
        public void ClearForExtractionRoute()
        {
            // Removal and field resets happen in one batch. The drone runtime is cleared
            // afterwards, outside it.
            using (BeginPlayerParamChangeBatch())
            {
                if (classPassiveData)
                {
                    RemoveAllFromSource(classPassiveData);
                }

                classPassiveData = null;
                currentClassSaveData = default;
                hasClassSaveData = false;
            }

            ClearDroneRuntime();
        }

        private void RefreshClassPassive(
            AbilityInstallReason installReason = AbilityInstallReason.Runtime,
            bool forceRebuild = false)
        {
            // Without stored save data there is no class to resolve, so the current passive is
            // left as it is.
            if (!hasClassSaveData)
            {
                return;
            }

            RefreshClassPassive(currentClassSaveData, installReason, forceRebuild);
        }

        private void RefreshClassPassive(
            ClassSaveData saveData,
            AbilityInstallReason installReason = AbilityInstallReason.Runtime,
            bool forceRebuild = false)
        {
            var gameAssetsInstance = ConfigInitSingleton<POBAssetsData>.Current;
            if (gameAssetsInstance == null)
            {
                // With no asset config loaded, nothing changes and any previously installed
                // passive stays.
                return;
            }

            var classData = gameAssetsInstance.GetClassData(saveData.Class);
            // Resolves to null when the class is unknown, the tier is missing, or the tier has no
            // passive. The old passive is then removed and nothing is added.
            var passiveData = classData != null && classData.TryGetTierData(saveData.Tier, out var tierData)
                ? tierData?.PassiveData
                : null;
            // Compares assets by reference. The same passive and no force means no remove/add
            // churn and no install events.
            if (classPassiveData == passiveData && !forceRebuild)
            {
                return;
            }

            using (BeginPlayerParamChangeBatch())
            {
                if (classPassiveData)
                {
                    RemoveAllFromSource(classPassiveData);
                }

                classPassiveData = passiveData;

                if (classPassiveData)
                {
                    AddAbility(classPassiveData, classPassiveData, installReason);
                }
            }
        }

        public void RefreshDroneSelection()
        {
            // Two calls in a row produce versions 1 and 2. The first loop sees 1 != 2 and returns,
            // so only the latest request is applied.
            var version = ++droneRefreshVersion;
            RefreshDroneSelectionWhenReadyAsync(version).Forget();
        }

        public void ClearDroneRuntime()
        {
            CancelPendingDroneRefresh();
            ClearDroneRuntimeAbilityData();
            DroneRuntime.Clear(core);
        }

        private async UniTaskVoid RefreshDroneSelectionWhenReadyAsync(int version)
        {
            try
            {
                // Always yields at least one frame, so the refresh never runs inside the caller's
                // frame.
                await UniTask.Yield();
                while (version == droneRefreshVersion && !IsDroneRefreshAborted() && !IsDroneRefreshReady())
                {
                    await UniTask.Yield();
                }

                // The loop can also end because the request was superseded or aborted, so all
                // conditions are checked again before acting.
                if (version != droneRefreshVersion || IsDroneRefreshAborted() || !IsDroneRefreshReady())
                {
                    return;
                }

                // Old mirrored entries are withdrawn before the runtime re-selects, so abilities
                // that are no longer active do not linger in abilityData.
                ClearDroneRuntimeAbilityData();
                DroneRuntime.RefreshSelection(core);
                SyncDroneRuntimeAbilityData();
            }
            catch (System.Exception exception)
            {
                // Blank exception messages are logged as "<empty>". Failures are only logged,
                // never rethrown from this fire-and-forget task.
                var message = string.IsNullOrWhiteSpace(exception.Message) ? "<empty>" : exception.Message;
                Debug.LogWarning($"[Drone] Deferred refresh failed: {exception.GetType().Name}: {message}");
            }
        }

        private bool IsDroneRefreshReady()
        {
            // Readiness requires a live, active root, active gameplay for this core, and both
            // runtimes reporting ready.
            return core != null
                && core.Root != null
                && core.Root.activeInHierarchy
                && Player.IsGameplayRuntimeActiveFor(core)
                && DALROVO.Summon.SummonRuntime.IsReady
                && DroneRuntime.IsReady;
        }

        private bool IsDroneRefreshAborted()
        {
            // Only a missing core or root aborts. An inactive root keeps the loop waiting instead.
            return core == null || core.Root == null;
        }

        private void CancelPendingDroneRefresh()
        {
            droneRefreshVersion++;
        }

        private void HandleDroneRuntimeReady()
        {
            // Ready signals are ignored while this core is inactive or out of gameplay. HandleInit
            // requests a refresh itself later.
            if (core == null || core.Root == null || !core.Root.activeInHierarchy || !Player.IsGameplayRuntimeActiveFor(core))
            {
                return;
            }

            RefreshDroneSelection();
        }

        /// <summary>
        /// 将 <c>DroneRuntime</c> 当前激活的能力镜像到 <c>abilityData</c> 索引，
        /// 并记录镜像项，以便之后按记录撤销。
        /// </summary>
        private void SyncDroneRuntimeAbilityData()
        {
            // Invalid snapshots are skipped. An ability already present under the same source is
            // kept and not recorded, so clearing later leaves it in place.
            foreach (var snapshot in DroneRuntime.GetActiveAbilities(core))
            {
                if (snapshot.Source == null || !snapshot.Ability || snapshot.Handler == null) continue;
                if (!abilityData.TryGetValue(snapshot.Source, out var handlerDictionary))
                {
                    handlerDictionary = new Dictionary<DALROVO.AbilitySystem.AbilityDataSO, DALROVO.AbilitySystem.AbilityHandler>();
                    abilityData[snapshot.Source] = handlerDictionary;
                }

                // 同一 Source 下已登记的能力不覆盖；去重。
                if (handlerDictionary.ContainsKey(snapshot.Ability)) continue;

                handlerDictionary[snapshot.Ability] = snapshot.Handler;
                mirroredDroneRuntimeAbilities.Add(snapshot);
            }
        }

        private void ClearDroneRuntimeAbilityData()
        {
            // Removes each recorded ability key and drops a source's dictionary once it becomes
            // empty. The record list is then emptied for the next sync.
            foreach (var snapshot in mirroredDroneRuntimeAbilities)
            {
                if (snapshot.Source != null && snapshot.Ability
                    && abilityData.TryGetValue(snapshot.Source, out var handlerDictionary))
                {
                    handlerDictionary.Remove(snapshot.Ability);
                    if (handlerDictionary.Count == 0)
                    {
                        abilityData.Remove(snapshot.Source);
                    }
                }
            }

            mirroredDroneRuntimeAbilities.Clear();
        }
    }
}
