/*
 * Carries out the raid-side and base-side player actions of the extraction mode: unlocking locks
 * and key doors, pulling levers and gates, extracting or failing a raid, looting corpses and
 * hostile explorers, and the buyback, upgrade, merchant, sell and meta-exchange transactions. Each
 * mutating action checks ExtractionFeatureSwitch and the shared config, store and itemCatalog
 * fields, then calls TryBeginProfileMutation to get a working profile and hands it to a domain
 * service. Nothing is committed until TryCommitProfile succeeds. Only after that commit does the
 * code update CurrentInventory or lastSettlementReport, clear local raid state and raise
 * ExtractionEvents. Read-only queries call store.LoadProfile directly and never start a mutation.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Unlocks a lock with a caller-chosen key instance. ExtractionLockService.TryUnlock
        /// decides the outcome on the working profile and writes it into result by ref. The method
        /// returns true on success, including the LockedButVisible case.
        /// </summary>
        public bool TryUnlockRaidLock(string lockId, string keyItemInstanceId, out ExtractionUnlockResult result)
        {
            result = ExtractionUnlockResult.Failed;
            if (!ExtractionFeatureSwitch.Enabled || config == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            if (!ExtractionLockService.TryUnlock(profile, config, lockId, keyItemInstanceId, ref result))
            {
                return false;
            }

            // LockedButVisible counts as success but returns before the commit. Nothing is saved,
            // CurrentInventory stays as it was and no LockOpened event fires.
            if (result == ExtractionUnlockResult.LockedButVisible)
            {
                return true;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            // CurrentInventory is refreshed from the committed profile only after the commit
            // succeeds. If the commit fails, the in-memory inventory still matches the last saved
            // state.
            CurrentInventory = profile.ActiveRaidInventory;
            ExtractionEvents.TriggerLockOpened(lockId);
            return true;
        }

        /// <summary>
        /// Key-less overload: tries every owned item held in the raid bag or backpack as the key,
        /// in ownership-list order. The first instance that ExtractionLockService accepts is used.
        /// Items in other containers are never tried, so an equipped key does not count here.
        /// </summary>
        public bool TryUnlockRaidLock(string lockId, out ExtractionUnlockResult result)
        {
            result = ExtractionUnlockResult.Failed;
            if (!ExtractionFeatureSwitch.Enabled || config == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            string keyItemInstanceId = null;
            foreach (ExtractionOwnershipEntry entry in profile.Ownership.Entries)
            {
                if (entry == null)
                {
                    continue;
                }

                if (entry.Container == ExtractionInventoryContainerType.RaidBag ||
                    entry.Container == ExtractionInventoryContainerType.Backpack)
                {
                    // The same result variable is passed by ref to every attempt. If no candidate
                    // succeeds, result holds whatever the last attempt left in it, and the method
                    // returns false at the empty-key check.
                    if (ExtractionLockService.TryUnlock(profile, config, lockId, entry.ItemInstanceId, ref result))
                    {
                        keyItemInstanceId = entry.ItemInstanceId;
                        break;
                    }
                }
            }

            // keyItemInstanceId is set only when an unlock attempt succeeds. A null or empty value
            // therefore means no candidate worked, or the raid bag and backpack held no entries.
            if (string.IsNullOrEmpty(keyItemInstanceId))
            {
                return false;
            }

            if (result == ExtractionUnlockResult.LockedButVisible)
            {
                return true;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            CurrentInventory = profile.ActiveRaidInventory;
            ExtractionEvents.TriggerLockOpened(lockId);
            return true;
        }

        /// <summary>
        /// Builds a read-only view of a lever for the active raid's map, loading the profile
        /// without starting a mutation. The first definition matching both leverId and the raid's
        /// MapId wins. A lever defined only for another map yields false.
        /// </summary>
        public bool TryGetActiveRaidLeverView(string leverId, out ExtractionLeverView view)
        {
            view = null;
            if (!ExtractionFeatureSwitch.Enabled || store == null || config == null || string.IsNullOrEmpty(leverId))
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid == null)
            {
                return false;
            }

            foreach (ExtractionLeverDefinition definition in config.LeverDefinitions)
            {
                if (definition == null || definition.LeverId != leverId || definition.MapId != raid.MapId)
                {
                    continue;
                }

                // The activated flag compares against true, so a missing Content or a missing
                // ActivatedLeverIds list reads as not activated rather than throwing.
                view = new ExtractionLeverView(
                    definition.LeverId,
                    definition.DisplayName,
                    definition.Description,
                    definition.SingleUse,
                    raid.Content?.ActivatedLeverIds?.Contains(leverId) == true);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only when there is an active raid and config has a gate with this id for
        /// that raid's map. definition stays null on every false path.
        /// </summary>
        public bool TryGetActiveRaidGateDefinition(
            string gateId,
            out ExtractionLeverDefinition definition)
        {
            definition = null;
            if (string.IsNullOrEmpty(gateId) ||
                !TryGetActiveRaid(out ExtractionRaidSession raid) ||
                !config.TryGetGateDefinition(gateId, raid.MapId, out definition))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Activates a gate once per raid, paying its item cost, applying its persistent effects
        /// and recording any reward container. All changes are staged on the working profile and
        /// committed together. Runtime effects and the event run only after the commit succeeds.
        /// </summary>
        public bool TryActivateRaidGate(string gateId, out string rewardContainerSpawnId)
        {
            rewardContainerSpawnId = null;
            if (!ExtractionFeatureSwitch.Enabled ||
                config == null ||
                string.IsNullOrEmpty(gateId) ||
                !TryBeginProfileMutation(out ExtractionProfileMutation mutation, out ExtractionProfileSaveData profile))
            {
                return false;
            }

            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid == null ||
                !config.TryGetGateDefinition(gateId, raid.MapId, out ExtractionLeverDefinition definition) ||
                definition == null ||
                !definition.IsGateConfigurationValid)
            {
                return false;
            }

            // A repeat activation succeeds without paying again or re-applying effects. It only
            // reports the stored reward container id, and nothing is committed.
            if (raid.HasActivatedGate(gateId))
            {
                if (raid.TryGetGateRewardState(gateId, out ExtractionGateRewardState rewardState))
                {
                    rewardContainerSpawnId = rewardState.ContainerSpawnId;
                }

                return true;
            }

            // In ItemConsumption mode the items are removed from the working profile before any
            // effect runs. If a later step fails, the method returns before TryCommitProfile, so
            // the removal is never committed here.
            if (definition.Mode == ExtractionGateMode.ItemConsumption &&
                !TryConsumeRaidItemsByRarity(profile, definition.RequiredItemQuantity, definition.RequiredItemRarity))
            {
                return false;
            }

            List<ExtractionRaidEffectDefinition> activatedEffects = new List<ExtractionRaidEffectDefinition>();
            ExtractionRaidEffectDefinition effect = default;
            // Every listed effect must resolve in config and apply to the raid session at
            // CurrentRaidUnixSeconds. A single unknown or rejected effect aborts the whole
            // activation before the gate is marked.
            foreach (string effectId in definition.EffectIds)
            {
                if (!config.TryGetRaidEffect(effectId, out effect) ||
                    !TryApplyPersistentRaidEffect(raid, effect, CurrentRaidUnixSeconds))
                {
                    return false;
                }

                // A SpawnClueReward effect names the container to activate through TargetId. With
                // several such effects, the last one processed becomes rewardContainerSpawnId. The
                // out value is set before activation is tried, so it can be non-null even when the
                // method returns false.
                if (effect.EffectType == ExtractionRaidEffectType.SpawnClueReward)
                {
                    rewardContainerSpawnId = effect.TargetId;
                    if (!TryActivateRaidContainerInSession(raid, effect.TargetId))
                    {
                        return false;
                    }
                }

                activatedEffects.Add(effect);
            }

            // The gate is marked activated only after every effect succeeds. A reward is recorded
            // only when some effect produced a container id, so gates without a clue reward store
            // no reward state.
            if (!raid.MarkGateActivated(gateId) ||
                (!string.IsNullOrEmpty(rewardContainerSpawnId) && !raid.TryMarkGateRewarded(gateId, rewardContainerSpawnId)))
            {
                return false;
            }

            // Raid runtime state is written into the working profile before the commit, so the
            // saved raid includes the newly applied effects and container activations.
            SaveActiveRaidRuntimeState(profile, profile.ActiveRaidInventory);
            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            CurrentInventory = profile.ActiveRaidInventory;
            // The runtime bridge applies the effects to live gameplay only after they are
            // persisted. Its return values are ignored, so a bridge failure does not undo the
            // committed activation.
            foreach (ExtractionRaidEffectDefinition activatedEffect in activatedEffects)
            {
                ExtractionRaidRuleEffectRuntimeBridge.TryApply(this, activatedEffect);
            }

            ExtractionEvents.TriggerLeverActivated(gateId);
            return true;
        }

        /// <summary>
        /// The out id is filled whenever a reward state exists, but the method returns true only if
        /// the gate is also marked activated. For example, reward state "chest-1" with an
        /// unactivated gate gives rewardContainerSpawnId "chest-1" and false.
        /// </summary>
        public bool TryGetActiveRaidGateReward(string gateId, out string rewardContainerSpawnId)
        {
            rewardContainerSpawnId = null;
            if (!TryGetActiveRaid(out ExtractionRaidSession raid) ||
                !raid.TryGetGateRewardState(gateId, out ExtractionGateRewardState rewardState))
            {
                return false;
            }

            rewardContainerSpawnId = rewardState.ContainerSpawnId;
            return raid.HasActivatedGate(gateId);
        }

        /// <summary>
        /// Key doors share the OpenedLockIds set with raid locks. A door counts as opened exactly
        /// when its id was recorded by a successful lock unlock.
        /// </summary>
        public bool IsActiveRaidKeyDoorOpened(string doorId)
        {
            return !string.IsNullOrEmpty(doorId) &&
                   TryGetActiveRaid(out ExtractionRaidSession raid) &&
                   raid.Content?.OpenedLockIds?.Contains(doorId) == true;
        }

        /// <summary>
        /// Collects every owned item instance in an active-raid container from a read-only load,
        /// then tries each one as a key through the explicit-key overload. Each attempt begins and
        /// commits its own mutation. The first success returns true, and result then reflects the
        /// last attempt made.
        /// </summary>
        public bool TryOpenRaidKeyDoor(string doorId, out ExtractionUnlockResult result)
        {
            result = ExtractionUnlockResult.Failed;
            if (string.IsNullOrEmpty(doorId) || store == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            List<ExtractionOwnershipEntry> ownershipEntries = profile?.Ownership?.Entries;
            if (ownershipEntries == null)
            {
                return false;
            }

            // The ids are copied into their own list first, so the loop does not walk the
            // ownership list that each unlock attempt reloads and may change.
            List<string> raidInstanceIds = new List<string>();
            foreach (ExtractionOwnershipEntry entry in ownershipEntries)
            {
                if (entry != null && IsActiveRaidItemContainer(entry.Container))
                {
                    raidInstanceIds.Add(entry.ItemInstanceId);
                }
            }

            foreach (string instanceId in raidInstanceIds)
            {
                if (TryUnlockRaidLock(doorId, instanceId, out result))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Activates a lever through ExtractionLeverService on the working profile.
        /// AlreadyActivated returns true without a commit or an event, which makes a repeated pull
        /// harmless. Unlike the unlock paths, CurrentInventory is not refreshed here.
        /// </summary>
        public bool TryActivateRaidLever(string leverId, out ExtractionLeverActivationResult result)
        {
            result = ExtractionLeverActivationResult.Failed;
            if (!ExtractionFeatureSwitch.Enabled || config == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            if (!ExtractionLeverService.TryActivate(profile, config, leverId, ref result))
            {
                return false;
            }

            if (result == ExtractionLeverActivationResult.AlreadyActivated)
            {
                return true;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            ExtractionEvents.TriggerLeverActivated(leverId);
            return true;
        }

        /// <summary>
        /// Instant extraction: no channel start time and no emergency item. Availability is
        /// therefore checked with the start-of-extraction rules at currentUnixSeconds.
        /// </summary>
        public bool TryExtract(
            string pointId,
            long currentUnixSeconds,
            bool hasEmergencyOverride)
        {
            return TryCompleteExtract(
                pointId,
                currentUnixSeconds,
                hasEmergencyOverride,
                emergencyItemInstanceId: null,
                channelStartedAtUnixSeconds: null);
        }

        /// <summary>
        /// 完成一段由 scene gameplay 已开始的带读条撤离。
        /// </summary>
        public bool TryCompleteExtractionChannel(
            string pointId,
            long channelStartedAtUnixSeconds,
            long currentUnixSeconds,
            bool hasEmergencyOverride)
        {
            return TryCompleteExtract(
                pointId,
                currentUnixSeconds,
                hasEmergencyOverride,
                emergencyItemInstanceId: null,
                channelStartedAtUnixSeconds);
        }

        /// <summary>
        /// Emergency extraction always passes the override flag. The named item must sit in an
        /// emergency-item container. It is taken out of the success list and consumed, so it never
        /// reaches the stash.
        /// </summary>
        public bool TryEmergencyExtract(
            string pointId,
            string emergencyItemInstanceId,
            long currentUnixSeconds)
        {
            return TryCompleteExtract(
                pointId,
                currentUnixSeconds,
                hasEmergencyOverride: true,
                emergencyItemInstanceId: emergencyItemInstanceId,
                channelStartedAtUnixSeconds: null);
        }

        /// <summary>
        /// Shared extraction path. The order is: validate the raid, point, flags and required
        /// items; destroy settlement items; build the success list; check timing and pressure;
        /// stage the stash and equipment moves; settle; rotate merchants; and commit. Every failure
        /// before TryCommitProfile returns false without committing the staged changes.
        /// </summary>
        private bool TryCompleteExtract(
            string pointId,
            long currentUnixSeconds,
            bool hasEmergencyOverride,
            string emergencyItemInstanceId,
            long? channelStartedAtUnixSeconds)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            ExtractionRaidSession raid = profile.ActiveRaid;
            if (raid == null)
            {
                return false;
            }

            // Raid id, seed, elapsed time and merchant receipt are read before settlement runs.
            // The merchant outcome is then built from these captured values instead of reading the
            // profile after CompleteSuccess has changed it.
            string raidId = raid.RaidId;
            int raidSeed = raid.Seed;
            int raidElapsedSeconds = (int)profile.ActiveRaidElapsedSeconds;
            bool hasMerchantParticipationReceipt = HasMerchantParticipationReceipt(raid);

            if (!config.TryGetExtractionPoint(pointId, raid.MapId, out ExtractionPointDefinition point))
            {
                return false;
            }

            bool useEmergencyItem = !string.IsNullOrEmpty(emergencyItemInstanceId);
            if (useEmergencyItem &&
                !TryGetEmergencyItemContainer(profile, emergencyItemInstanceId, out _))
            {
                return false;
            }

            // The override applies only if the caller asks for it, the raid allows emergency
            // extraction and the point allows the override. For example, a caller flag of true at
            // a point that disallows it still has to meet the raid-flag and required-item checks.
            bool emergencyOverrideEnabled =
                hasEmergencyOverride &&
                raid.AllowEmergencyExtraction &&
                point.AllowEmergencyExtractionOverride;

            if (!emergencyOverrideEnabled && !HasRequiredRaidFlag(raid, point))
            {
                return false;
            }

            // With the override enabled, the required-item lookup is skipped.
            // requiredItemInstanceId then stays null, so consumesRequiredExtractionItem is false
            // even if the point would consume its item.
            string requiredItemInstanceId = null;
            if (!emergencyOverrideEnabled &&
                !TryGetRequiredExtractionItem(profile, point, out requiredItemInstanceId))
            {
                return false;
            }

            bool consumesRequiredExtractionItem = point.ConsumeRequiredItemOnExtraction &&
                                                  !string.IsNullOrEmpty(requiredItemInstanceId);
            // Settlement items are destroyed on the working profile before GetSuccessItemIds reads
            // it. The success list is therefore built after that removal.
            if (!TryDestroySettlementItems(profile))
            {
                return false;
            }

            List<string> successItemIds = GetSuccessItemIds(profile);
            // Remove returning false means the item is not among the items leaving the raid.
            // Extraction aborts rather than consume an item that would not have been carried out.
            if (useEmergencyItem && !successItemIds.Remove(emergencyItemInstanceId))
            {
                return false;
            }

            if (consumesRequiredExtractionItem && !successItemIds.Remove(requiredItemInstanceId))
            {
                return false;
            }

            // With a channel start time, Normal, Delay and DependencyResponse points are judged by
            // the cutoff rule between start and now, and other modes by mode availability at now.
            // Both branches also need the pressure service's completion check. Without a channel,
            // mode availability and the pressure service's start check are used. The raw
            // hasEmergencyOverride is passed, not emergencyOverrideEnabled.
            bool canCompleteExtraction = channelStartedAtUnixSeconds.HasValue
                ? point.Mode switch
                {
                    ExtractionPointMode.Normal or ExtractionPointMode.Delay or ExtractionPointMode.DependencyResponse =>
                        ExtractionRaidMechanicsService.CanCompleteExtractionAtCutoff(
                            raid,
                            point,
                            channelStartedAtUnixSeconds.Value,
                            currentUnixSeconds),
                    _ => IsExtractionPointModeAvailable(
                        raid,
                        point,
                        currentUnixSeconds,
                        hasEmergencyOverride),
                } && ExtractionRaidPressureService.CanCompleteExtraction(
                    raid,
                    point,
                    startedAtUnixSeconds: channelStartedAtUnixSeconds.Value,
                    currentUnixSeconds: currentUnixSeconds,
                    hasEmergencyOverride: hasEmergencyOverride)
                : IsExtractionPointModeAvailable(raid, point, currentUnixSeconds, hasEmergencyOverride) &&
                  ExtractionRaidPressureService.CanStartExtraction(
                      raid,
                      point,
                      currentUnixSeconds: currentUnixSeconds,
                      hasEmergencyOverride: hasEmergencyOverride);
            if (!canCompleteExtraction)
            {
                return false;
            }

            // CanStartExtraction/CanComplete must all be true before consuming a SingleUse point.
            if (point.SingleUse && !raid.Content.UsedExtractionPointIds.Contains(point.PointId))
            {
                raid.Content.UsedExtractionPointIds.Add(point.PointId);
            }

            // Success items that sit in an equipment slot return to base equipment in the same
            // slot, and the rest go to the stash. For example, with success items {A,B,C} and A
            // equipped, B and C are placed in the stash and A returns to its slot.
            ExtractionEquipmentState equippedItems = CloneEquipment(profile.ActiveRaidInventory?.Equipment);
            HashSet<string> equippedIds = new HashSet<string>();
            foreach (ExtractionEquipmentSlotState slot in equippedItems.Slots)
            {
                if (slot != null && successItemIds.Contains(slot.ItemInstanceId))
                {
                    equippedIds.Add(slot.ItemInstanceId);
                }
            }

            List<string> raidItemIds = new List<string>();
            foreach (string itemInstanceId in successItemIds)
            {
                if (!equippedIds.Contains(itemInstanceId))
                {
                    raidItemIds.Add(itemInstanceId);
                }
            }

            // Stash placement is tried on a clone first. If the items do not fit, extraction
            // aborts before CompleteSuccess, and the profile's stash is replaced only once every
            // later step has passed.
            ExtractionItemGrid nextStashGrid = CloneGrid(profile.Stash);
            if (!TryPlaceItemsInGrid(profile, raidItemIds, nextStashGrid))
            {
                return false;
            }

            // Settlement receives the full success list, equipped items included. The emergency
            // item and any consumed required item were removed earlier and are consumed
            // afterwards.
            if (!ExtractionSettlementService.CompleteSuccess(profile, successItemIds))
            {
                return false;
            }

            if (useEmergencyItem)
            {
                ConsumeEmergencyItem(profile, emergencyItemInstanceId);
            }

            if (consumesRequiredExtractionItem)
            {
                ConsumeRequiredExtractionItem(profile, requiredItemInstanceId);
            }

            // Base equipment is rebuilt from scratch, so only equipped success items end up in it.
            // Each one is first moved in ownership from raid equipment to the base-equipment
            // container under its original slot id, and its effect receipt is kept. A failed move
            // aborts before the commit.
            profile.Equipment = new ExtractionEquipmentState();
            foreach (ExtractionEquipmentSlotState equippedSlot in equippedItems.Slots)
            {
                if (equippedSlot != null && equippedIds.Contains(equippedSlot.ItemInstanceId))
                {
                    if (!profile.Ownership.TryMove(
                            equippedSlot.ItemInstanceId,
                            ExtractionInventoryContainerType.ActiveRaidEquipment,
                            ExtractionInventoryContainerType.BaseEquipment,
                            "base-equipment",
                            equippedSlot.SlotId))
                    {
                        return false;
                    }

                    profile.Equipment.Slots.Add(new ExtractionEquipmentSlotState(
                        equippedSlot.SlotId,
                        equippedSlot.ItemInstanceId,
                        equippedSlot.EffectReceiptId));
                }
            }

            profile.Stash = nextStashGrid;
            // Merchant stock rotates only when config defines merchant slots. The raid is reported
            // as a settled success, and a failed rotation aborts the whole extraction.
            if ((config.MerchantSlots?.Count ?? 0) > 0)
            {
                ExtractionMerchantRaidOutcome outcome = new ExtractionMerchantRaidOutcome(
                    raidId,
                    ExtractionMerchantRaidOutcomeType.SettledSuccess,
                    raidElapsedSeconds,
                    hasMerchantParticipationReceipt);
                if (!ExtractionMerchantRotationService.TryRotateAfterSettledRaid(
                        profile,
                        config,
                        outcome,
                        raidSeed))
                {
                    return false;
                }
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            // Local raid state is cleared only after the commit succeeds. The report is kept as
            // lastSettlementReport and then broadcast. The gameplay action name follows the
            // caller's override flag, not whether the override was actually enabled.
            ClearLocalActiveRaidRuntimeState();
            ExtractionRaidSettlementReport report = new ExtractionRaidSettlementReport(
                true,
                "Extract",
                successItemIds);
            lastSettlementReport = report;
            ExtractionEvents.TriggerGameplayAction(
                "extraction-point",
                hasEmergencyOverride ? "emergency-used" : "used",
                pointId,
                successItemIds.Count);
            ExtractionEvents.TriggerRaidEnded(report);
            return true;
        }

        /// <summary>
        /// Failure without a corpse id or failure context. All TryFailRaid overloads pass null for
        /// what they omit and funnel into the four-argument version.
        /// </summary>
        public bool TryFailRaid(
            string snapshotId,
            out ExtractionLostRunSnapshot snapshot)
        {
            return TryFailRaid(snapshotId, null, null, out snapshot);
        }

        public bool TryFailRaid(
            string snapshotId,
            ExtractionFailureContext failureContext,
            out ExtractionLostRunSnapshot snapshot)
        {
            return TryFailRaid(snapshotId, null, failureContext, out snapshot);
        }

        public bool TryFailRaid(
            string snapshotId,
            string corpseId,
            out ExtractionLostRunSnapshot snapshot)
        {
            return TryFailRaid(snapshotId, corpseId, null, out snapshot);
        }

        /// <summary>
        /// Settles a failed raid. It sorts the raid items into lost, secure and kept according to
        /// the difficulty's corpse-loss tier, restores secure items, stages kept items in the stash
        /// and records the loss through ExtractionSettlementService. Every change waits for a
        /// single commit.
        /// </summary>
        public bool TryFailRaid(
            string snapshotId,
            string corpseId,
            ExtractionFailureContext failureContext,
            out ExtractionLostRunSnapshot snapshot)
        {
            snapshot = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            // A caller-supplied corpse id must be new. Reusing an id already in the corpse loot
            // aborts before anything is staged.
            bool useExplicitCorpseId = !string.IsNullOrEmpty(corpseId);
            if (useExplicitCorpseId && profile.CorpseLoot.ContainsCorpse(corpseId))
            {
                return false;
            }

            // The active raid may be null here. Map and raid id then become null and the seed 0,
            // and these captured values later feed the settlement and the merchant outcome.
            ExtractionRaidSession activeRaid = profile.ActiveRaid;
            string settlementMapId = activeRaid?.MapId;
            string raidId = activeRaid?.RaidId;
            int raidSeed = activeRaid?.Seed ?? 0;
            int raidElapsedSeconds = (int)profile.ActiveRaidElapsedSeconds;
            bool hasMerchantParticipationReceipt = HasMerchantParticipationReceipt(activeRaid);
            ExtractionCorpseLossTier corpseLossTier = profile.DifficultySettings.CorpseLossTier;

            if (!TryDestroySettlementItems(profile))
            {
                return false;
            }

            List<string> lostItemIds = GetFailureLostItemIds(profile);
            List<string> secureItemIds = GetFailureSecureItemIds(profile);
            List<string> keptItemIds = GetFailureKeptItemIds(profile);

            // Lenient tier: each lost item is paired with its definition's Value, using 0 when the
            // item or definition can't be found. The split service, given the configured fraction,
            // fills corpseLoss, which becomes the new lost list, and receives keptItemIds as its
            // second output list. The tier is skipped when config is null.
            if (corpseLossTier == ExtractionCorpseLossTier.Lenient && config != null)
            {
                List<ValueTuple<string, int>> candidates = new List<ValueTuple<string, int>>();
                foreach (string itemId in lostItemIds)
                {
                    int itemValue = TryGetItemAndDefinition(profile, itemId, out _, out ExtractionItemDefinition itemDef) && itemDef != null ? itemDef.Value : 0;
                    candidates.Add(new ValueTuple<string, int>(itemId, itemValue));
                }

                List<string> corpseLoss = new List<string>();
                ExtractionCorpseLossService.SplitLenientTierItems(candidates, config.DifficultyCorpseLossLenientFraction, corpseLoss, keptItemIds);
                lostItemIds = corpseLoss;
            }

            // Hardcore tier: secure-container items are lost too. The secure list is emptied, so
            // the restore step that follows puts nothing back.
            if (corpseLossTier == ExtractionCorpseLossTier.Hardcore)
            {
                lostItemIds.AddRange(secureItemIds);
                secureItemIds = new List<string>();
            }

            // Secure items are placed into a cloned secure grid. The clone is assigned to the
            // profile only after settlement succeeds.
            ExtractionItemGrid nextSecureGrid = CloneGrid(profile.SecureContainer);
            if (!TryRestoreSecureItemsToProfile(profile, secureItemIds, nextSecureGrid))
            {
                return false;
            }

            // Staging produces the final kept list and a stash grid containing those items. The
            // local kept list is swapped for the staged one so settlement records what was
            // actually placed.
            StageFailureKeptItems(profile, keptItemIds, lostItemIds, out List<string> nextKeptItemIds, out ExtractionItemGrid nextStashGrid);
            keptItemIds = nextKeptItemIds;

            // Settlement writes the snapshot through ref and records corpse loot. An explicit
            // corpse id is passed only when the caller supplied one.
            if (!ExtractionSettlementService.TryCompleteFailure(
                    profile,
                    snapshotId,
                    settlementMapId,
                    lostItemIds,
                    secureItemIds,
                    keptItemIds,
                    failureContext,
                    explicitCorpseId: useExplicitCorpseId ? corpseId : null,
                    corpseLoot: profile.CorpseLoot,
                    ref snapshot))
            {
                return false;
            }

            profile.SecureContainer = nextSecureGrid;
            profile.Stash = nextStashGrid;
            if ((config?.MerchantSlots?.Count ?? 0) > 0)
            {
                ExtractionMerchantRaidOutcome outcome = new ExtractionMerchantRaidOutcome(
                    raidId,
                    ExtractionMerchantRaidOutcomeType.ExplicitFailure,
                    raidElapsedSeconds,
                    hasMerchantParticipationReceipt);
                if (!ExtractionMerchantRotationService.TryRotateAfterSettledRaid(
                        profile,
                        config,
                        outcome,
                        raidSeed))
                {
                    // After settlement has filled the snapshot, a rotation or commit failure
                    // clears it. The caller then never holds a snapshot for a failure that was not
                    // committed.
                    snapshot = null;
                    return false;
                }
            }

            if (!TryCommitProfile(mutation))
            {
                snapshot = null;
                return false;
            }

            ClearLocalActiveRaidRuntimeState();
            // The report reason is the death reason from the failure context when present,
            // otherwise the snapshot id. Its item list comes from the committed snapshot, not from
            // the local lost list.
            string reason = !string.IsNullOrEmpty(failureContext?.DeathReason)
                ? failureContext.DeathReason
                : snapshotId;
            ExtractionRaidSettlementReport report = new ExtractionRaidSettlementReport(
                false,
                reason,
                snapshot.LostItemInstanceIds);
            lastSettlementReport = report;
            ExtractionEvents.TriggerRaidEnded(report);
            return true;
        }

        /// <summary>
        /// Corpse recovery and buyback recovery share TryRecoverItem and differ only in the boolean
        /// flag passed to it.
        /// </summary>
        public bool TryRecoverCorpseItem(string itemInstanceId)
        {
            return TryRecoverItem(itemInstanceId, true);
        }

        /// <summary>
        /// Moves one item from a corpse into recovery holding. Placement is tried on a cloned grid
        /// before the corpse loot service runs, so an item that does not fit is never removed from
        /// the corpse. The grid is assigned only after both steps succeed.
        /// </summary>
        public bool TryLootCorpseItem(
            string corpseId,
            string itemInstanceId)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            ExtractionItemGrid nextRecoveryGrid = CloneGrid(profile.RecoveryHolding);
            if (!TryPlaceItemInGrid(profile, itemInstanceId, nextRecoveryGrid))
            {
                return false;
            }

            if (!ExtractionCorpseLootService.TryLootCorpseItem(
                    profile,
                    profile.CorpseLoot,
                    corpseId,
                    itemInstanceId))
            {
                return false;
            }

            profile.RecoveryHolding = nextRecoveryGrid;

            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// The results list is cleared as soon as it is known to be non-null, so callers get an
        /// empty list on every later false return. Records are kept only if
        /// IsRecoverableCorpseRecord accepts them for the active raid's map and the given death
        /// region. The method returns true only when at least one matches.
        /// </summary>
        public bool TryGetActiveRaidRecoverableCorpseRecords(
            string deathRegion,
            List<ExtractionCorpseLootRecord> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            ExtractionRaidSession activeRaid = profile?.ActiveRaid;
            List<ExtractionCorpseLootRecord> records = profile?.CorpseLoot?.Records;
            if (activeRaid == null || records == null)
            {
                return false;
            }

            for (int i = 0; i < records.Count; i++)
            {
                ExtractionCorpseLootRecord candidate = records[i];
                if (!IsRecoverableCorpseRecord(profile, activeRaid.MapId, deathRegion, candidate))
                {
                    continue;
                }

                results.Add(candidate);
            }

            return results.Count > 0;
        }

        /// <summary>
        /// Read-only lookup of the items still available on a corpse. The results list is cleared
        /// before any other check, as in the corpse record query.
        /// </summary>
        public bool TryGetCorpseAvailableItemIds(
            string corpseId,
            List<string> results)
        {
            if (results == null)
            {
                return false;
            }

            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null)
            {
                return false;
            }

            ExtractionProfileSaveData profile = store.LoadProfile();
            return profile?.CorpseLoot != null && profile.CorpseLoot.TryGetAvailableItemIds(corpseId, results);
        }

        /// <summary>
        /// Previews a hostile explorer encounter and its loot without touching the profile. The
        /// same seed drives both the encounter selection and the loot roll.
        /// </summary>
        public bool TryRollHostileExplorerLoot(
            string mapId,
            int threatLevel,
            int seed,
            string itemInstanceId,
            out ExtractionHostileExplorerDefinition encounter,
            out ExtractionLootPickup pickup)
        {
            encounter = null;
            pickup = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (config == null || itemCatalog == null)
            {
                return false;
            }

            if (!config.TrySelectHostileExplorerEncounter(mapId, threatLevel, seed, ref encounter))
            {
                return false;
            }

            return ExtractionHostileExplorerLootService.TryRollExplorerLoot(
                encounter,
                config,
                itemCatalog,
                itemInstanceId,
                seed,
                out pickup);
        }

        /// <summary>
        /// Grants hostile explorer loot into the active raid inventory. The encounter is reselected
        /// from the active raid's own map and threat level with encounterSeed, and the loot is
        /// rolled with rollValue. A preview for that map and threat with seed 42 matches the
        /// arguments here when encounterSeed and rollValue are both 42.
        /// </summary>
        public bool TryLootHostileExplorer(
            int encounterSeed,
            string itemInstanceId,
            int rollValue,
            ExtractionPickupTarget target,
            int x,
            int y,
            bool rotated,
            out ExtractionHostileExplorerDefinition encounter)
        {
            encounter = null;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null || CurrentInventory == null)
            {
                return false;
            }

            if (itemCatalog == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData mutationProfile;
            if (!TryBeginProfileMutation(out mutation, out mutationProfile))
            {
                return false;
            }

            ExtractionRaidSession activeRaid = mutationProfile.ActiveRaid;
            if (activeRaid == null)
            {
                return false;
            }

            if (!config.TrySelectHostileExplorerEncounter(
                    activeRaid.MapId,
                    activeRaid.ThreatLevel,
                    encounterSeed,
                    ref encounter))
            {
                return false;
            }

            if (!ExtractionHostileExplorerLootService.TryRollExplorerLoot(
                    encounter,
                    config,
                    itemCatalog,
                    itemInstanceId,
                    rollValue,
                    out ExtractionLootPickup pickup))
            {
                return false;
            }

            // The pickup is applied to a clone of the saved raid inventory, which falls back to
            // CurrentInventory when the profile holds none. CurrentInventory is replaced only
            // after the commit succeeds.
            ExtractionRaidInventoryState nextInventory = CloneRaidInventory(mutationProfile.ActiveRaidInventory ?? CurrentInventory);
            if (nextInventory == null)
            {
                return false;
            }

            if (!ExtractionLootPickupService.TryPickup(
                    mutationProfile,
                    nextInventory,
                    pickup,
                    target,
                    x,
                    y,
                    rotated))
            {
                return false;
            }

            SaveActiveRaidRuntimeState(mutationProfile, nextInventory);
            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            CurrentInventory = nextInventory;
            ExtractionEvents.TriggerItemPickedUp(pickup.Item.InstanceId, pickup.Item.DefinitionId);
            return true;
        }

        public bool TryRecoverBuybackItem(string itemInstanceId)
        {
            return TryRecoverItem(itemInstanceId, false);
        }

        /// <summary>
        /// Buys back a lost item into recovery holding. Placement is tried on a cloned grid first,
        /// then the transaction service prices the item from config's buyback quotes and takes the
        /// cost from the given containers. The grid is assigned only if the purchase succeeds.
        /// </summary>
        public bool TryCompleteBuyback(
            string itemInstanceId,
            List<ExtractionInventoryContainerType> costSourceContainers)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            ExtractionItemGrid nextRecoveryGrid = CloneGrid(profile.RecoveryHolding);
            if (!TryPlaceItemInGrid(profile, itemInstanceId, nextRecoveryGrid))
            {
                return false;
            }

            if (!ExtractionBuybackTransactionService.TryCompleteBuyback(
                    profile,
                    config.BuybackQuoteDefinitions,
                    itemInstanceId,
                    itemCatalog,
                    costSourceContainers))
            {
                return false;
            }

            profile.RecoveryHolding = nextRecoveryGrid;

            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// Upgrades a facility to its next level. Config builds the plan from the profile, the
        /// facility type and the meta-progress provider. The transaction service pays it from the
        /// source containers, and the upgrade event fires only after the commit.
        /// </summary>
        public bool TryCompleteFacilityUpgrade(
            ExtractionFacilityType facilityType,
            IExtractionMetaProgressProvider metaProgress,
            List<ExtractionInventoryContainerType> sourceContainers)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            if (!config.TryGetNextFacilityUpgradePlan(
                    profile,
                    facilityType,
                    metaProgress,
                    out ExtractionFacilityUpgradePlan plan))
            {
                return false;
            }

            if (!ExtractionFacilityUpgradeTransactionService.TryCompleteUpgrade(
                    profile,
                    plan,
                    sourceContainers,
                    itemCatalog))
            {
                return false;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            ExtractionEvents.TriggerFacilityUpgraded();
            return true;
        }

        /// <summary>
        /// The offer is resolved before any mutation starts, so an unknown offer id fails without
        /// touching the profile. The purchase service then takes the price and places the new item
        /// at the given grid position and rotation.
        /// </summary>
        public bool TryPurchaseMerchantOffer(
            string offerId,
            List<ExtractionInventoryContainerType> priceSourceContainers,
            ExtractionInventoryContainerType targetContainer,
            string purchasedItemInstanceId,
            int x,
            int y,
            bool rotated)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            if (!TryGetMerchantOffer(offerId, out ExtractionMerchantOfferDefinition offer))
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            if (!ExtractionMerchantPurchaseTransactionService.TryPurchaseOffer(
                    profile,
                    offer,
                    itemCatalog,
                    priceSourceContainers,
                    targetContainer,
                    purchasedItemInstanceId,
                    x,
                    y,
                    rotated))
            {
                return false;
            }

            return TryCommitProfile(mutation);
        }

        /// <summary>
        /// Sells one item and grants the proceeds into the target container. The sell service
        /// reports the item's base value, which is sent in the sold event after the commit, with
        /// null as the second argument.
        /// </summary>
        public bool TrySellItem(
            string itemInstanceId,
            List<ExtractionInventoryContainerType> sourceContainers,
            string proceedsItemDefinitionId,
            ExtractionInventoryContainerType proceedsTargetContainer,
            string grantedProceedsInstanceId,
            int x,
            int y,
            bool rotated)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            if (!ExtractionSellTransactionService.TrySellItem(
                    profile,
                    itemInstanceId,
                    sourceContainers,
                    itemCatalog,
                    proceedsItemDefinitionId,
                    grantedProceedsInstanceId,
                    proceedsTargetContainer,
                    x,
                    y,
                    rotated,
                    out int baseValue))
            {
                return false;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            // baseValue is read only after both the sale and the commit succeed, so the event
            // never reports a sale that was rolled back.
            ExtractionEvents.TriggerItemSold(baseValue, null);
            return true;
        }

        /// <summary>
        /// Trades extraction-mode items for a mainline resource. The report starts as an empty
        /// report with count 0, so it is never null on the early false returns. The item cost is
        /// committed before the reward is applied through rewardApplier, because the reward is
        /// stored outside this profile.
        /// </summary>
        public bool TryExchangeMetaReward(
            string exchangeId,
            int exchangeCount,
            List<ExtractionInventoryContainerType> costSourceContainers,
            out ExtractionRewardApplyReport report)
        {
            report = new ExtractionRewardApplyReport(0);
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            if (store == null || config == null)
            {
                return false;
            }

            if (exchangeCount <= 0)
            {
                return false;
            }

            if (!TryGetMetaExchangeDefinition(exchangeId, out ExtractionMetaExchangeDefinition exchange))
            {
                return false;
            }

            // Totals are multiplied in long to catch overflow. For example, ExtractionQuantity
            // 50,000,000 times a count of 50 gives 2,500,000,000, which is above int.MaxValue
            // (2,147,483,647), so the exchange is refused before any mutation starts.
            long extractionQuantityTotal = (long)exchange.ExtractionQuantity * exchangeCount;
            long mainlineQuantityTotal = (long)exchange.MainlineQuantity * exchangeCount;
            if (extractionQuantityTotal > int.MaxValue || mainlineQuantityTotal > int.MaxValue)
            {
                return false;
            }

            ExtractionProfileMutation mutation;
            ExtractionProfileSaveData profile;
            if (!TryBeginProfileMutation(out mutation, out profile))
            {
                return false;
            }

            List<ExtractionItemCost> itemCosts = new List<ExtractionItemCost>
            {
                new ExtractionItemCost(exchange.ExtractionItemDefinitionId, (int)extractionQuantityTotal)
            };

            // Availability is checked across all listed containers before consumption. The consume
            // step returns a receipt that records what was taken, which the refund path relies on.
            if (!ExtractionItemCostService.HasEnoughItems(profile, itemCosts, costSourceContainers))
            {
                return false;
            }

            if (!ExtractionItemCostService.TryConsumeCosts(
                    profile,
                    itemCosts,
                    costSourceContainers,
                    out ExtractionCostConsumptionReceipt costReceipt))
            {
                return false;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            List<ExtractionRewardGrant> rewardGrants = new List<ExtractionRewardGrant>
            {
                new ExtractionRewardGrant(exchange.MainlineResourceName, (int)mainlineQuantityTotal)
            };

            // If the reward cannot be applied after the cost was committed, a fresh mutation
            // restores the items from the receipt. The refund commit's result is not checked, and
            // the method returns false whether or not the refund was saved.
            if (!rewardApplier.TryApplyRewards(rewardGrants, out report))
            {
                if (TryBeginProfileMutation(out ExtractionProfileMutation refundMutation, out ExtractionProfileSaveData refundProfile))
                {
                    ExtractionItemCostService.RestoreCosts(refundProfile, costReceipt, itemCatalog);
                    TryCommitProfile(refundMutation);
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns the first valid definition whose id matches. Null and invalid entries are
        /// skipped, so a valid definition later in the list wins over an invalid one with the same
        /// id. It reads config without a null check and relies on its caller having checked config.
        /// </summary>
        private bool TryGetMetaExchangeDefinition(
            string exchangeId,
            out ExtractionMetaExchangeDefinition exchange)
        {
            exchange = null;
            if (string.IsNullOrEmpty(exchangeId) || config.MetaExchangeDefinitions == null)
            {
                return false;
            }

            foreach (ExtractionMetaExchangeDefinition candidate in config.MetaExchangeDefinitions)
            {
                if (candidate == null || !candidate.IsValid || candidate.ExchangeId != exchangeId)
                {
                    continue;
                }

                exchange = candidate;
                return true;
            }

            return false;
        }
    }
}
