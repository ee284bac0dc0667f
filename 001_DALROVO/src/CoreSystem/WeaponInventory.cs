/*
 * Keeps one equipped weapon status per weapon type for a core and mirrors each one into abilities
 * and stat modifiers. Equip requests from the add-weapon event and the public restore and
 * temporary methods all go through SetWeaponInternal. When a status has no data asset, its type is
 * looked up in the catalog by ID, the asset is loaded asynchronously, and the result is committed
 * through the same SetResolvedWeaponInternal step. A per-type mutation counter and a lifecycle
 * counter let late async results see that the slot changed, or the component was removed, after
 * they started, and drop themselves. Statuses ejected because equipping was disabled are kept in a
 * side map so saving and the data-holder registry still see them.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.AbilitySystem;
using DALROVO.ItemData;
using DALROVO.ModifierSystem;
using DALROVO.Weapons;
using UnityEngine;
using Cysharp.Threading.Tasks;

namespace DALROVO.CoreSystem
{
    public class WeaponInventory : InventoryBase, IWeaponDataHolder
    {
        /// <summary>
        /// Copies of statuses ejected by TryEjectWeaponByActionDisable, keyed by slot type. They
        /// outlive the emptied slot so GetSavableStatuses and HoldsWeaponData still report them. An
        /// entry is dropped when that type is committed again or removed, and all entries go on
        /// ClearActionDisabledEjectedStatuses.
        /// </summary>
        private readonly Dictionary<WeaponType, WeaponStatus> actionDisabledEjectedStatus = new();
        /// <summary>
        /// One shared load per (type, ID) pair, so every caller waiting on the same weapon awaits a
        /// single WeaponDataRecovery.LoadAsync. Each entry is removed at the end of the frame in
        /// which its load completes.
        /// </summary>
        private readonly Dictionary<(WeaponType Type, string WeaponId), AsyncLazy<WeaponDataSO>>
            weaponDataRecoveryTasks = new();
        /// <summary>
        /// Per-type counter raised by every equip, removal, eject and weekly-tower purge. Async
        /// work captures the value first and gives up if it has changed by the time the load
        /// returns. A missing key reads as 0.
        /// </summary>
        private readonly Dictionary<WeaponType, int> mutationVersions = new();
        /// <summary>
        /// Raised on both init and removal, so a recovery started before the component was removed
        /// or re-initialised sees a mismatch and discards its result.
        /// </summary>
        private int recoveryLifecycleVersion;

        protected override void OnInit()
        {
            // Bumped before subscribing, so nothing captured under an earlier lifecycle can commit
            // into this one.
            recoveryLifecycleVersion++;
            WeaponDataHolderRegistry.Register(this);
            SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Register(core, SetWeapon);
            SubjectEvent<RemoveAllWeaponEvent, Core>.Register(core, UnEquipAllWeapons);
        }

        protected override void OnRemove()
        {
            // Clearing the task map does not stop loads already running. Their continuations still
            // finish, but they fail the lifecycle comparison and are discarded.
            recoveryLifecycleVersion++;
            weaponDataRecoveryTasks.Clear();
            WeaponDataHolderRegistry.Unregister(this);
            SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Unregister(core, SetWeapon);
            SubjectEvent<RemoveAllWeaponEvent, Core>.Unregister(core, UnEquipAllWeapons);
        }

        /// <summary>
        /// If the weapon data is unavailable, it is recovered asynchronously from the WeaponId instead of
        /// synchronously dropping the slot.
        /// </summary>
        public void RestoreWeapon(WeaponStatus equip)
        {
            // Installs abilities with the Restore reason and skips the save, timeline log and
            // achievement steps that only the runtime path performs.
            SetWeaponInternal(
                equip,
                AbilityInstallReason.Restore,
                false,
                WeaponMutationReason.Restore);
        }

        public void EquipTemporaryWeapon(WeaponStatus equip)
        {
            // Runtime install reason, but nothing is persisted, and the TemporaryEquip reason
            // exempts it from the equip-disabled check.
            SetWeaponInternal(
                equip,
                AbilityInstallReason.Runtime,
                false,
                WeaponMutationReason.TemporaryEquip);
        }

        public void RestoreTemporaryWeapon(WeaponStatus equip)
        {
            SetWeaponInternal(
                equip,
                AbilityInstallReason.Restore,
                false,
                WeaponMutationReason.TemporaryRestore);
        }

        public void RemoveAllTemporaryWeapons()
        {
            // UnEquipAllWeapons makes no distinction between temporary and other slots. It clears
            // every entry in CurrentStatus and bumps each slot's mutation version.
            UnEquipAllWeapons();
        }

        private void SetWeapon(WeaponStatus equip)
        {
            // Handler for AddWeaponEvent on this core. It is the only caller that passes
            // persistSideEffects true and the Runtime reason, so it is the only path subject to
            // IsRuntimeWeaponEquipBlocked.
            SetWeaponInternal(
                equip,
                AbilityInstallReason.Runtime,
                true,
                WeaponMutationReason.Runtime);
        }

        private void SetWeaponInternal(
            WeaponStatus equip,
            AbilityInstallReason installReason,
            bool persistSideEffects,
            WeaponMutationReason mutationReason)
        {
            // A null status, or a weekly-tower-only weapon while challenge weapons are
            // unavailable, is ignored without any diagnostic.
            if (equip == null
                || (equip.WeeklyTowerOnly && !WeeklyTowerChallengeRuntime.CanUseChallengeWeapons))
            {
                return;
            }

            if (!equip.WeaponData)
            {
                // Without a data asset the weapon type cannot be read from the status, so the
                // request moves to the async path, which resolves the type from the catalog by ID.
                QueueIncomingWeaponRecovery(
                    equip,
                    installReason,
                    persistSideEffects,
                    mutationReason);
                return;
            }

            WeaponType weaponType = equip.WeaponData.WeaponType;
            if (IsRuntimeWeaponEquipBlocked(weaponType, mutationReason))
            {
                return;
            }

            // The version is raised before committing, so any recovery already pending for this
            // type becomes stale. For example, a recovery that captured 3 sees 4 after this equip
            // and discards its result instead of overwriting the newer weapon.
            int mutationVersion = AdvanceMutationVersion(weaponType);
            SetResolvedWeaponInternal(
                equip,
                weaponType,
                installReason,
                persistSideEffects,
                mutationReason,
                mutationVersion);
        }

        private void SetResolvedWeaponInternal(
            WeaponStatus equip,
            WeaponType weaponType,
            AbilityInstallReason installReason,
            bool persistSideEffects,
            WeaponMutationReason mutationReason,
            int mutationVersion)
        {
            // For synchronous callers the version always matches. For the async caller, another
            // mutation during the load makes it differ. The weekly-tower check is repeated because
            // challenge availability may have changed while the load was in flight.
            if (mutationVersions.GetValueOrDefault(weaponType) != mutationVersion
                || (equip.WeeklyTowerOnly && !WeeklyTowerChallengeRuntime.CanUseChallengeWeapons))
            {
                return;
            }

            // Commit a slot-local clone. Runtime affix rolls may be shared for symmetry, but the active
            // mirror must never reference a mutable WeaponStatus object from a save payload.
            if (CurrentStatus.TryGetValue(weaponType, out WeaponStatus oldStatus))
            {
                // If the slot already holds the same data asset with the same weekly flag, the
                // existing object is updated in place by diffing its affixes, forges, extras and
                // enhance mods. This path returns before the add event, the registry notification
                // and every persistence step.
                if (ReferenceEquals(oldStatus.WeaponData, equip.WeaponData)
                    && oldStatus.WeeklyTowerOnly == equip.WeeklyTowerOnly)
                {
                    oldStatus.SetMutationReason(mutationReason);
                    UpdateAffixesAndEnhance(oldStatus, equip, installReason);
                    POBRunAnalyticsTracker.RecordWeaponStatusCommitted(core, weaponType, oldStatus);
                    return;
                }
                // A different weapon replaces the old one. Its abilities are torn down while its
                // data is still set, and listeners receive a clone rather than the object being
                // discarded.
                RemoveWeaponAbility(oldStatus);
                SubjectEvent<AfterRemoveWeaponEvent, (Core core, WeaponType type), WeaponStatus>.Trigger((core, weaponType), oldStatus.Clone());
            }

            WeaponStatus committedStatus = equip.Clone();
            committedStatus.SetMutationReason(mutationReason);
            CurrentStatus[weaponType] = committedStatus;
            // The slot is filled again, so any ejected copy for this type no longer represents it
            // and is dropped.
            actionDisabledEjectedStatus.Remove(weaponType);
            // Order matters here: listeners hear about the add before the abilities are installed,
            // and the registry is notified last, after the slot and abilities are in place.
            SubjectEvent<AfterAddWeaponEvent, (Core core, WeaponType type), WeaponStatus>.Trigger((core, weaponType), committedStatus);
            POBRunAnalyticsTracker.RecordWeaponStatusCommitted(core, weaponType, committedStatus);
            AddWeaponAbility(committedStatus, installReason);
            WeaponDataHolderRegistry.NotifyChanged();

            if (!persistSideEffects)
            {
                return;
            }

            // Only the runtime equip path reaches this point. It logs the timeline, saves the
            // collection and checks one specific weapon ID for an achievement unlock.
            POBAnalytics.LogTimeline("AddWeapon", committedStatus.WeaponData.ID);
            SaveUtilities.SaveWeaponCollection(committedStatus);
            if (committedStatus.WeaponData.ID == "Primary_FS_IV_A")
            {
                POBAchievements.Unlock(SpecialAchievementType.NirvanaFirst);
            }
        }

        private bool IsRuntimeWeaponEquipBlocked(
            WeaponType weaponType,
            WeaponMutationReason mutationReason)
        {
            // Only Runtime-reason mutations can be blocked. The core must be a player whose root
            // has a Player component that reports this type as disabled. Restore and temporary
            // reasons always pass.
            return mutationReason == WeaponMutationReason.Runtime
                   && core
                   && core.IsPlayer
                   && core.Root
                   && core.Root.TryGetComponent(out Player player)
                   && player.IsWeaponEquipDisabled(weaponType);
        }

        private void QueueIncomingWeaponRecovery(
            WeaponStatus equip,
            AbilityInstallReason installReason,
            bool persistSideEffects,
            WeaponMutationReason mutationReason)
        {
            string weaponId = equip.WeaponId;
            // A missing ID, or one not found in the catalog, is reported as a failure and the
            // equip is dropped, because no weapon type can be derived from it.
            if (string.IsNullOrWhiteSpace(weaponId)
                || !WeaponDataProvider.TryGetEntry(weaponId, out WeaponCatalogEntry entry)
                || entry == null)
            {
                WeaponDataRecoveryDiagnostics.ReportFailure(weaponId, $"{nameof(WeaponInventory)}.incoming");
                return;
            }

            WeaponType weaponType = entry.WeaponType;
            if (IsRuntimeWeaponEquipBlocked(weaponType, mutationReason))
            {
                return;
            }

            // The lifecycle value is captured and the type's version advanced now, so a later
            // synchronous equip of the same type supersedes this pending one.
            int lifecycleVersion = recoveryLifecycleVersion;
            int mutationVersion = AdvanceMutationVersion(weaponType);
            // The incoming status is cloned because SetData later writes into it, and the caller's
            // object must stay untouched.
            WeaponStatus pendingStatus = equip.Clone();
            RecoverIncomingWeaponAsync(
                    pendingStatus,
                    weaponType,
                    installReason,
                    persistSideEffects,
                    mutationReason,
                    lifecycleVersion,
                    mutationVersion)
                .Forget();
        }

        private async UniTask RecoverIncomingWeaponAsync(
            WeaponStatus pendingStatus,
            WeaponType weaponType,
            AbilityInstallReason installReason,
            bool persistSideEffects,
            WeaponMutationReason mutationReason,
            int lifecycleVersion,
            int mutationVersion)
        {
            string weaponId = pendingStatus.WeaponId;
            // This tag is used for diagnostics and is also passed to the loader. Because the load
            // is shared per (type, ID), the tag of whichever caller created the entry is the one
            // the loader receives.
            string holder = $"{nameof(WeaponInventory)}.incoming.{weaponType}";
            WeaponDataSO recoveredData = await GetOrCreateRecoveryAsync(weaponType, weaponId, holder);
            if (!recoveredData)
            {
                return;
            }

            // The checks after the await run in a fixed order: empty load, stale lifecycle or
            // version, newly blocked slot, then ID mismatch. Only a status that passes all four is
            // given its data.
            bool staleLifecycle = lifecycleVersion != recoveryLifecycleVersion;
            if (staleLifecycle || mutationVersions.GetValueOrDefault(weaponType) != mutationVersion)
            {
                WeaponDataRecoveryDiagnostics.LogDiscarded(weaponId, holder);
                return;
            }

            // The blocked check is repeated because the player's disabled types may have changed
            // during the load.
            if (IsRuntimeWeaponEquipBlocked(weaponType, mutationReason))
            {
                WeaponDataRecoveryDiagnostics.LogDiscarded(
                    weaponId,
                    $"{nameof(WeaponInventory)}.incoming.blocked.{weaponType}");
                return;
            }

            if (!string.Equals(recoveredData.ID, weaponId, System.StringComparison.Ordinal))
            {
                WeaponDataRecoveryDiagnostics.ReportFailure(
                    weaponId,
                    $"{nameof(WeaponInventory)}.incoming.id-mismatch");
                return;
            }

            pendingStatus.SetData(recoveredData);
            // The captured version is passed through, so SetResolvedWeaponInternal repeats the
            // staleness check at commit time.
            SetResolvedWeaponInternal(
                pendingStatus,
                weaponType,
                installReason,
                persistSideEffects,
                mutationReason,
                mutationVersion);
        }

        /// <summary>
        /// Recovers only the missing WeaponData identity on the already committed slot status.
        /// </summary>
        public void RequestWeaponDataRecovery(WeaponType weaponType)
        {
            // This acts only on a committed slot that has an ID but no data. Other slots, and
            // slots that already have data, are left unchanged.
            if (CurrentStatus.TryGetValue(weaponType, out WeaponStatus status)
                && status != null
                && !status.WeaponData
                && !string.IsNullOrWhiteSpace(status.WeaponId))
            {
                RecoverHeldWeaponAsync(weaponType, status).Forget();
            }
        }

        /// <summary>
        /// Fills in the data asset on an existing status object, either the slot's object or, when
        /// actionDisabledMirror is set, the ejected copy. Unlike the incoming path it does not
        /// advance the version. It captures the current value, so any later mutation aborts it. It
        /// returns true only when the status ends up with data.
        /// </summary>
        private async UniTask<bool> RecoverHeldWeaponAsync(
            WeaponType weaponType,
            WeaponStatus expectedStatus,
            bool actionDisabledMirror = false)
        {
            if (expectedStatus == null || expectedStatus.WeaponData)
            {
                // A null status gives false. A status that already has data gives true without
                // loading anything.
                return expectedStatus is { WeaponData: not null };
            }

            string weaponId = expectedStatus.WeaponId;
            if (string.IsNullOrWhiteSpace(weaponId))
            {
                return false;
            }

            int lifecycleVersion = recoveryLifecycleVersion;
            int mutationVersion = mutationVersions.GetValueOrDefault(weaponType);
            string holder = actionDisabledMirror
                ? $"{nameof(WeaponInventory)}.action-disabled.{weaponType}"
                : $"{nameof(WeaponInventory)}.equipped.{weaponType}";
            _ = expectedStatus.WeaponData;
            WeaponDataSO recoveredData = await GetOrCreateRecoveryAsync(weaponType, weaponId, holder);
            if (!recoveredData)
            {
                return false;
            }

            // Another recovery sharing the same load may have filled the data during the await.
            // That still counts as success if the ID has not changed.
            if (expectedStatus.WeaponData)
            {
                return string.Equals(expectedStatus.WeaponId, weaponId, System.StringComparison.Ordinal);
            }

            // The reference check confirms that this exact object is still the one held in the
            // chosen map. A replacement with an equal ID does not count.
            bool stillCurrent = actionDisabledMirror
                ? actionDisabledEjectedStatus.TryGetValue(weaponType, out WeaponStatus disabledStatus)
                  && ReferenceEquals(disabledStatus, expectedStatus)
                : CurrentStatus.TryGetValue(weaponType, out WeaponStatus currentStatus)
                  && ReferenceEquals(currentStatus, expectedStatus);
            if (lifecycleVersion != recoveryLifecycleVersion
                || mutationVersions.GetValueOrDefault(weaponType) != mutationVersion
                || !stillCurrent
                || !string.Equals(expectedStatus.WeaponId, weaponId, System.StringComparison.Ordinal))
            {
                WeaponDataRecoveryDiagnostics.LogDiscarded(weaponId, holder);
                return false;
            }

            if (!string.Equals(recoveredData.ID, weaponId, System.StringComparison.Ordinal))
            {
                WeaponDataRecoveryDiagnostics.ReportFailure(weaponId, holder + ".id-mismatch");
                return false;
            }

            // An ejected copy is not equipped, so it only receives its identity and a registry
            // notification. No abilities or add event are involved.
            if (!actionDisabledMirror)
            {
                // Refresh the ability mirrors around the identity assignment.
                RemoveWeaponAbility(expectedStatus);
            }
            expectedStatus.SetData(recoveredData);
            WeaponDataHolderRegistry.NotifyChanged();
            if (!actionDisabledMirror)
            {
                // After the identity is set, the add event is raised again and abilities are
                // installed with the Restore reason.
                SubjectEvent<AfterAddWeaponEvent, (Core core, WeaponType type), WeaponStatus>.Trigger(
                    (core, weaponType),
                    expectedStatus);
                AddWeaponAbility(expectedStatus, AbilityInstallReason.Restore);
            }
            return true;
        }

        private async UniTask<WeaponDataSO> GetOrCreateRecoveryAsync(
            WeaponType weaponType,
            string weaponId,
            string holder)
        {
            (WeaponType Type, string WeaponId) key = (weaponType, weaponId);
            // The first caller for a key creates the lazy load and schedules its cleanup. Later
            // callers await the same instance, and AsyncLazy runs the factory once and shares the
            // result with every await.
            if (!weaponDataRecoveryTasks.TryGetValue(key, out AsyncLazy<WeaponDataSO> recovery))
            {
                recovery = new AsyncLazy<WeaponDataSO>(() => WeaponDataRecovery.LoadAsync(weaponId, holder));
                weaponDataRecoveryTasks[key] = recovery;
                RemoveRecoveryTaskWhenCompleteAsync(key, recovery).Forget();
            }

            return await recovery;
        }

        private async UniTask RemoveRecoveryTaskWhenCompleteAsync(
            (WeaponType Type, string WeaponId) key,
            AsyncLazy<WeaponDataSO> recovery)
        {
            await recovery;
            // Waiting until the end of the frame keeps a completed entry available, so requests
            // made later in that frame reuse the loaded result instead of loading again.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate);
            // The reference comparison avoids deleting a newer entry stored under the same key
            // after OnRemove cleared the map.
            if (weaponDataRecoveryTasks.TryGetValue(key, out AsyncLazy<WeaponDataSO> current)
                && ReferenceEquals(current, recovery))
            {
                weaponDataRecoveryTasks.Remove(key);
            }
        }

        private int AdvanceMutationVersion(WeaponType weaponType)
        {
            // A type with no entry starts from 0, so its first mutation returns 1 and the next
            // returns 2.
            int nextVersion = mutationVersions.GetValueOrDefault(weaponType) + 1;
            mutationVersions[weaponType] = nextVersion;
            return nextVersion;
        }

        /// <summary>
        /// Diffs the existing slot status against an incoming status for the same weapon. Null
        /// lists count as empty, and null entries are skipped. For example, old affixes {A, B} and
        /// new {B, C} remove A, add C and leave B installed. Afterward the new lists are written
        /// onto the old object.
        /// </summary>
        private void UpdateAffixesAndEnhance(WeaponStatus oldStatus, WeaponStatus newStatus,
            AbilityInstallReason installReason)
        {
            List<AffixInstance> oldAffixes = oldStatus.RuntimeRandomAffixes ?? new List<AffixInstance>();
            List<AffixInstance> newAffixes = newStatus.RuntimeRandomAffixes ?? new List<AffixInstance>();

            foreach (AffixInstance affix in oldAffixes.Where(a => a && !newAffixes.Contains(a)))
            {
                RemoveAbility(affix.Data, affix);
            }

            foreach (AffixInstance affix in newAffixes.Where(a => a && !oldAffixes.Contains(a)))
            {
                AddAbility(affix.Data, affix, installReason);
            }

            // All old enhance modifiers are removed up front. They are rebuilt from the incoming
            // status further down rather than diffed.
            if (oldStatus.EnhanceMods != null && oldStatus.EnhanceMods.Count > 0)
            {
                stats.RemoveStatModifier(oldStatus.EnhanceMods,
                    oldStatus.WeaponData);
            }

            List<WeaponForgeDataSO> oldForges = oldStatus.AppliedForges ?? new List<WeaponForgeDataSO>();
            List<WeaponForgeDataSO> newForges = newStatus.AppliedForges ?? new List<WeaponForgeDataSO>();

            foreach (WeaponForgeDataSO forge in oldForges.Where(f => f && !newForges.Contains(f)))
            {
                RemoveAbility(forge, forge);
            }

            foreach (WeaponForgeDataSO forge in newForges.Where(f => f && !oldForges.Contains(f)))
            {
                AddAbility(forge, forge, installReason);
            }

            List<POBItemDataSO> oldExtras = oldStatus.ExtraAbilities ?? new List<POBItemDataSO>();
            List<POBItemDataSO> newExtras = newStatus.ExtraAbilities ?? new List<POBItemDataSO>();

            // Extra abilities use the slot status as their source, matching AddWeaponAbility and
            // RemoveWeaponAbility, so the source stays the same object for as long as it stays in
            // the slot.
            foreach (POBItemDataSO ability in oldExtras.Where(a => a && !newExtras.Contains(a)))
            {
                RemoveAbility(ability, oldStatus);
            }

            foreach (POBItemDataSO ability in newExtras.Where(a => a && !oldExtras.Contains(a)))
            {
                AddAbility(ability, oldStatus, installReason);
            }

            // The affix and forge lists are assigned from the incoming status, while the enhance
            // modifier lists below are copied per key into new lists.
            oldStatus.SetAffixes(newAffixes);
            oldStatus.SetEnhancementLevel(newStatus.EnhancementLevel);
            oldStatus.SetForges(newForges);
            oldStatus.SetExtraAbilities(newExtras);
            oldStatus.EnhanceMods.Clear();

            if (newStatus.EnhanceMods != null)
            {
                foreach (KeyValuePair<StatType, List<StatModifier>> kvp in newStatus.EnhanceMods)
                {
                    oldStatus.EnhanceMods[kvp.Key] = new List<StatModifier>(kvp.Value);
                }
            }

            if (oldStatus.EnhanceMods.Count > 0)
            {
                stats.AddStatModifier(oldStatus.EnhanceMods, oldStatus.WeaponData);
            }
        }

        private void AddWeaponAbility(WeaponStatus status, AbilityInstallReason installReason)
        {
            // The weapon's data asset serves as both the ability data and its source key.
            // RemoveWeaponAbility relies on that pairing to remove it.
            AddAbility(status.WeaponData, status.WeaponData, installReason);

            if (status.RuntimeRandomAffixes != null)
            {
                foreach (AffixInstance affix in status.RuntimeRandomAffixes)
                {
                    if (affix) AddAbility(affix.Data, affix, installReason);
                }
            }

            if (status.AppliedForges != null)
            {
                foreach (WeaponForgeDataSO forge in status.AppliedForges.Where(f => f))
                {
                    AddAbility(forge, forge, installReason);
                }
            }

            if (status.ExtraAbilities != null)
            {
                foreach (POBItemDataSO ability in status.ExtraAbilities)
                {
                    if (ability == null)
                    {
                        continue;
                    }

                    AddAbility(ability, status, installReason);
                }
            }

            if (status.EnhanceMods != null)
            {
                // Enhance modifiers are registered under the weapon's data asset, which is the
                // same key RemoveWeaponAbility and UpdateAffixesAndEnhance remove them by.
                stats.AddStatModifier(status.EnhanceMods, status.WeaponData);
            }
        }

        protected override void HandleReset()
        {
            // For a player core, each installed affix ID is logged to the timeline before the
            // slots are cleared.
            if (core.IsPlayer)
            {
                foreach (AffixInstance affixInstance in CurrentStatus.Values.Where(w => w.RuntimeRandomAffixes != null).SelectMany(w => w.RuntimeRandomAffixes).Where(a => a))
                {
                    POBAnalytics.LogTimeline("WeaponAffixes", affixInstance.Data.ID);
                }
            }

            UnEquipAllWeapons();
        }

        public bool TryEjectWeaponByActionDisable(WeaponType weaponType, Vector3 position)
        {
            // Returns false for an empty slot. Returns true when the weapon was ejected now or
            // when an async recovery followed by an ejection has been started.
            if (!CurrentStatus.TryGetValue(weaponType, out WeaponStatus status) || status == null)
            {
                return false;
            }

            if (!status.WeaponData)
            {
                // Without an ID the data cannot be recovered, so the failure is reported and the
                // weapon stays in place.
                if (string.IsNullOrWhiteSpace(status.WeaponId))
                {
                    WeaponDataRecoveryDiagnostics.ReportFailure(
                        status.WeaponId,
                        $"{nameof(WeaponInventory)}.eject.{weaponType}");
                    return false;
                }

                RecoverAndEjectWeaponAsync(weaponType, status, position).Forget();
                return true;
            }

            // Three separate objects are used: one for the pickup, one stored as the ejected copy
            // and one for listeners, so none of them share state with the others or with the slot.
            AdvanceMutationVersion(weaponType);
            WeaponStatus ejectedStatus = status.Clone();
            actionDisabledEjectedStatus[weaponType] = ejectedStatus.Clone();
            // Abilities are removed while the status is still in the slot, then listeners are
            // told, then the slot is emptied and the pickup is spawned.
            RemoveWeaponAbility(status);
            SubjectEvent<AfterRemoveWeaponEvent, (Core core, WeaponType type), WeaponStatus>.Trigger(
                (core, weaponType),
                ejectedStatus.Clone());
            CurrentStatus.Remove(weaponType);
            WeaponPickup.SpawnEjectedWeapon(ejectedStatus, position, true);
            WeaponDataHolderRegistry.NotifyChanged();
            return true;
        }

        private async UniTask RecoverAndEjectWeaponAsync(
            WeaponType weaponType,
            WeaponStatus expectedStatus,
            Vector3 position)
        {
            // If recovery fails or is discarded, nothing is ejected. If recovery succeeds but the
            // slot is no longer blocked, the weapon simply stays equipped with its data.
            if (!await RecoverHeldWeaponAsync(weaponType, expectedStatus))
            {
                return;
            }

            // Strategy changes can disable the slot while asynchronous recovery is in flight. Once the
            // committed status has data, reuse the ordinary slot-scoped ejection path instead of treating
            // the unrelated recovery as a failure.
            if (IsRuntimeWeaponEquipBlocked(weaponType, WeaponMutationReason.Runtime)
                && CurrentStatus.TryGetValue(weaponType, out WeaponStatus currentStatus)
                && ReferenceEquals(currentStatus, expectedStatus))
            {
                TryEjectWeaponByActionDisable(weaponType, position);
            }
        }

        public bool TryRemoveWeapon(WeaponType weaponType)
        {
            // Returns false for an empty slot. Otherwise it bumps the version, tears down
            // abilities, notifies listeners with a clone, and drops both the slot and any ejected
            // copy of that type.
            if (!CurrentStatus.TryGetValue(weaponType, out WeaponStatus status) || status == null)
            {
                return false;
            }

            AdvanceMutationVersion(weaponType);
            WeaponStatus removedStatus = status.Clone();
            RemoveWeaponAbility(status);
            SubjectEvent<AfterRemoveWeaponEvent, (Core core, WeaponType type), WeaponStatus>.Trigger((core, weaponType), removedStatus);
            CurrentStatus.Remove(weaponType);
            actionDisabledEjectedStatus.Remove(weaponType);
            WeaponDataHolderRegistry.NotifyChanged();
            return true;
        }

        private void UnEquipAllWeapons()
        {
            // Iterating over a ToList snapshot lets entries be removed from CurrentStatus inside
            // the loop. Ejected copies are left in place.
            foreach ((WeaponType weaponType, WeaponStatus status) in CurrentStatus.ToList().Where(weapon => weapon.Value != null))
            {
                AdvanceMutationVersion(weaponType);
                RemoveWeaponAbility(status);
                SubjectEvent<AfterRemoveWeaponEvent, (Core core, WeaponType type), WeaponStatus>.Trigger((core, weaponType), new WeaponStatus(status));
                CurrentStatus.Remove(weaponType);
            }
            WeaponDataHolderRegistry.NotifyChanged();
        }

        private void RemoveWeaponAbility(WeaponStatus status)
        {
            // Removes everything installed under the same source objects AddWeaponAbility used:
            // the data asset, each affix instance, each forge and the status itself for extras.
            WeaponDataSO weaponData = status.WeaponData;
            RemoveAllFromSource(weaponData, weaponData);

            if (status.RuntimeRandomAffixes != null)
            {
                foreach (AffixInstance affix in status.RuntimeRandomAffixes.Where(a => a))
                {
                    RemoveAllFromSource(affix.Data, affix);
                }
            }

            if (status.AppliedForges != null)
            {
                foreach (WeaponForgeDataSO forge in status.AppliedForges.Where(f => f))
                {
                    RemoveAllFromSource(forge, forge);
                }
            }

            if (status.ExtraAbilities != null)
            {
                foreach (POBItemDataSO ability in status.ExtraAbilities)
                {
                    if (ability == null)
                    {
                        continue;
                    }

                    RemoveAllFromSource(ability, status);
                }
            }

            if (status.EnhanceMods is { Count: > 0 })
            {
                stats.RemoveStatModifier(status.EnhanceMods, weaponData);
            }
        }

        public List<WeaponStatus> GetSavableStatuses()
        {
            var orderedStatuses = new Dictionary<WeaponType, WeaponStatus>();

            // Ejected copies go in first and slot entries afterward. When both exist for a type,
            // the slot entry overwrites the copy. Entries without an ID are skipped.
            foreach ((WeaponType weaponType, WeaponStatus status) in actionDisabledEjectedStatus)
            {
                if (status != null && !string.IsNullOrWhiteSpace(status.WeaponId))
                {
                    orderedStatuses[weaponType] = status;
                    // Recovery is started in the background, but the clones below are taken
                    // immediately, so a status still missing data is returned without it.
                    if (!status.WeaponData)
                    {
                        RecoverHeldWeaponAsync(weaponType, status, true).Forget();
                    }
                }
            }

            foreach ((WeaponType weaponType, WeaponStatus status) in CurrentStatus)
            {
                if (status != null && !string.IsNullOrWhiteSpace(status.WeaponId))
                {
                    orderedStatuses[weaponType] = status;
                    if (!status.WeaponData)
                    {
                        RecoverHeldWeaponAsync(weaponType, status).Forget();
                    }
                }
            }

            return orderedStatuses.Values
                .Select(status => status.Clone())
                .ToList();
        }

        public void ClearActionDisabledEjectedStatuses()
        {
            // Versions are not bumped here. A pending recovery of an ejected copy discards its
            // result anyway, because its object is no longer in the map.
            actionDisabledEjectedStatus.Clear();
            WeaponDataHolderRegistry.NotifyChanged();
        }

        internal void RemoveWeeklyTowerWeapons()
        {
            // TryRemoveWeapon edits CurrentStatus, so the matching pairs are copied to an array
            // first.
            foreach (KeyValuePair<WeaponType, WeaponStatus> pair in CurrentStatus
                         .Where(pair => pair.Value?.WeeklyTowerOnly == true)
                         .ToArray())
            {
                TryRemoveWeapon(pair.Key);
            }

            foreach (KeyValuePair<WeaponType, WeaponStatus> pair in actionDisabledEjectedStatus
                         .Where(pair => pair.Value?.WeeklyTowerOnly == true)
                         .ToArray())
            {
                // The bump makes any recovery still pending for this ejected copy discard its
                // result.
                AdvanceMutationVersion(pair.Key);
                actionDisabledEjectedStatus.Remove(pair.Key);
            }

            WeaponDataHolderRegistry.NotifyChanged();
        }

        bool IWeaponDataHolder.HoldsWeaponData(WeaponDataSO candidate)
        {
            // Answers the registry by reference equality over both the equipped slots and the
            // ejected copies.
            return HoldsWeaponData(CurrentStatus.Values, candidate)
                   || HoldsWeaponData(actionDisabledEjectedStatus.Values, candidate);
        }

        private static bool HoldsWeaponData(IEnumerable<WeaponStatus> statuses, WeaponDataSO candidate)
        {
            foreach (WeaponStatus status in statuses)
            {
                if (status != null && ReferenceEquals(status.WeaponData, candidate))
                {
                    return true;
                }
            }

            return false;
        }
        /// <summary>
        /// One status per weapon type. The getter returns the live dictionary that every method
        /// above reads and edits.
        /// </summary>
        public Dictionary<WeaponType, WeaponStatus> CurrentStatus { get; private set; } = new();
    }
}
