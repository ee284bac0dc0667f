/*
 * Supplies the private helpers the runtime service uses to copy raid inventories, commit item and
 * weapon-growth changes to the saved profile, and sort a raid's owned items at settlement. Changes
 * are made on a profile obtained from TryBeginProfileMutation, checked by
 * ExtractionItemLocationService, and only then passed to TryCommitProfile. Live state such as
 * CurrentInventory and the player projection is updated only after that commit succeeds.
 * Settlement helpers read profile.Ownership.Entries to pick items by container, and use
 * DropsOnDeath and the item policy to split them into kept, lost and destroyed items.
 * PendingLocalRaidTransition holds the pre-raid grids and equipment so that a room transition
 * which does not commit can be rolled back, once.
 */
using System.Collections.Generic;
using DALROVO;
using UnityEngine;

namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Builds a fresh equipment state with new slot objects for each slot that has a non-empty
        /// slot id and item id. Null or partial slots are dropped, and a null sequence yields an
        /// empty state. Example: slots (head, i1) and (hand, empty id) produce one slot, head/i1.
        /// </summary>
        private static ExtractionEquipmentState CloneEquipment(
            IEnumerable<ExtractionEquipmentSlotState> slots)
        {
            var clone = new ExtractionEquipmentState();
            if (slots == null)
            {
                return clone;
            }

            foreach (var slot in slots)
            {
                if (slot != null &&
                    !string.IsNullOrEmpty(slot.SlotId) &&
                    !string.IsNullOrEmpty(slot.ItemInstanceId))
                {
                    clone.Slots.Add(new ExtractionEquipmentSlotState(
                        slot.SlotId,
                        slot.ItemInstanceId,
                        slot.EffectReceiptId));
                }
            }

            return clone;
        }

        /// <summary>
        /// Copies the slots through the overload above, then appends the applied receipt ids; a
        /// null source yields an empty state rather than null.
        /// </summary>
        private static ExtractionEquipmentState CloneEquipment(ExtractionEquipmentState source)
        {
            var clone = CloneEquipment(source?.Slots);
            if (source?.AppliedReceiptIds != null)
            {
                clone.AppliedReceiptIds.AddRange(source.AppliedReceiptIds);
            }

            return clone;
        }

        /// <summary>
        /// Returns null unless both grids exist, so callers get either a full copy or nothing. The
        /// constructor takes the source sizes, and the initializer then replaces the grids and
        /// equipment with copies from CloneGrid and CloneEquipment.
        /// </summary>
        private static ExtractionRaidInventoryState CloneRaidInventory(
            ExtractionRaidInventoryState source)
        {
            if (source?.RaidBackpack == null || source.SecureContainer == null)
            {
                return null;
            }

            return new ExtractionRaidInventoryState(
                source.RaidBackpack.Width,
                source.RaidBackpack.Height,
                source.SecureContainer.Width,
                source.SecureContainer.Height)
            {
                RaidBackpack = CloneGrid(source.RaidBackpack),
                SecureContainer = CloneGrid(source.SecureContainer),
                Equipment = CloneEquipment(source.Equipment)
            };
        }

        /// <summary>
        /// Commits a staged change in a fixed order: place the staged raid inventory on the
        /// profile, validate item locations, save through TryCommitProfile, and only after a
        /// successful save expose the staged inventory as CurrentInventory and reapply the profile
        /// to the player. A false return at any step leaves CurrentInventory and the player
        /// untouched.
        /// </summary>
        private bool TryCommitItemActionMutation(
            ExtractionProfileMutation mutation,
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState stagedInventory,
            bool raidScope,
            bool refreshProjection)
        {
            if (profile == null)
            {
                return false;
            }

            // Raid-scope commits need both a staged inventory and an active raid; base-scope
            // callers pass null and never touch ActiveRaidInventory.
            if (raidScope)
            {
                if (stagedInventory == null || profile.ActiveRaid == null)
                {
                    return false;
                }

                // Assigned before validation so that TryValidate checks the staged grids rather
                // than the previous ones.
                profile.ActiveRaidInventory = stagedInventory;
            }

            string locationIssue;
            if (!ExtractionItemLocationService.TryValidate(profile, out locationIssue))
            {
                return false;
            }

            if (!TryCommitProfile(mutation))
            {
                return false;
            }

            if (raidScope)
            {
                CurrentInventory = stagedInventory;
            }

            // The projection is reapplied only while the extraction route is active.
            if (refreshProjection && ExtractionRouteRuntime.IsExtractionRoute)
            {
                ExtractionCharacterProjector.TryApplyCurrentProfileToPlayer();
            }

            return true;
        }

        private enum WeaponGrowthAction
        {
            Enhance,
            Forge,
            Affix
        }

        /// <summary>
        /// Runs one weapon-growth action on an item and saves the result. The request is rejected
        /// unless a mutation can begin, no raid is active, the route is at the extraction base,
        /// both ids are non-empty, the item exists and exactly one growth definition matches its
        /// definition id.
        /// </summary>
        private bool TryApplyWeaponGrowth(
            string itemInstanceId,
            string operationId,
            string affixId,
            int affixIndex,
            bool confirmed,
            WeaponGrowthAction action,
            out ExtractionWeaponGrowthResult result)
        {
            // This starting result is what callers see when a precondition fails. Any such
            // request, confirmed or not, reports an invalid request.
            result = ExtractionWeaponGrowthResult.InvalidRequest;
            if (!TryBeginProfileMutation(out var mutation, out var profile) ||
                profile.ActiveRaid != null ||
                ExtractionRouteRuntime.Current != ExtractionRouteState.ExtractionBase ||
                string.IsNullOrEmpty(itemInstanceId) ||
                string.IsNullOrEmpty(operationId) ||
                !profile.Items.TryGet(itemInstanceId, out var targetItem) ||
                !TryGetWeaponGrowthDefinition(targetItem.DefinitionId, out var growth))
            {
                return false;
            }

            // Container list handed to the growth service for this action.
            var containers = new List<ExtractionInventoryContainerType>
            {
                ExtractionInventoryContainerType.MainBackpack,
                ExtractionInventoryContainerType.DurableStorage
            };
            // The receipt id is derived from the caller's operation id with the weapon-growth tag.
            var receiptId = ExtractionReceiptId.Create(operationId, "weapon-growth");
            // Only the affix action takes the affix index, affix id and confirmation flag. The
            // fallback arm leaves result at InvalidRequest.
            bool applied = action switch
            {
                WeaponGrowthAction.Enhance => ExtractionWeaponGrowthService.TryEnhance(
                    profile,
                    itemCatalog,
                    growth,
                    itemInstanceId,
                    containers,
                    receiptId,
                    out result),
                WeaponGrowthAction.Forge => ExtractionWeaponGrowthService.TryForge(
                    profile,
                    itemCatalog,
                    growth,
                    itemInstanceId,
                    containers,
                    receiptId,
                    out result),
                WeaponGrowthAction.Affix => ExtractionWeaponGrowthService.TryReplaceAffix(
                    profile,
                    itemCatalog,
                    growth,
                    itemInstanceId,
                    affixIndex,
                    affixId,
                    confirmed,
                    containers,
                    receiptId,
                    out result),
                _ => false
            };
            if (!applied)
            {
                return false;
            }

            // A replace that still needs confirmation returns true with nothing saved and no event
            // raised, so the caller can ask and call again with confirmed set.
            if (result == ExtractionWeaponGrowthResult.AffixReplaceConfirmationRequired)
            {
                return true;
            }

            // Growth only runs at the base, so no staged inventory is passed, and the projection
            // is refreshed after saving.
            if (TryCommitItemActionMutation(mutation, profile, null, false, true))
            {
                // The event quantity is read from targetItem after the service ran: the
                // enhancement level, the forge tier, or the number of affixes (0 when the list is
                // null).
                var quantity = action switch
                {
                    WeaponGrowthAction.Enhance => targetItem.EnhancementLevel,
                    WeaponGrowthAction.Forge => targetItem.ForgeTier,
                    _ => targetItem.AffixIds?.Count ?? 0
                };
                ExtractionEvents.TriggerGameplayAction(
                    "weapon",
                    action.ToString(),
                    targetItem.DefinitionId,
                    quantity);
                return true;
            }

            // A failed save or location check after a successful growth is reported as
            // ProfileSaveFailed with false.
            result = ExtractionWeaponGrowthResult.ProfileSaveFailed;
            return false;
        }

        /// <summary>
        /// Finds the single growth definition whose item definition id matches. Two or more matches
        /// return false, so an ambiguous config blocks growth. In that case the out value still
        /// holds the first match, so only the return value can be relied on.
        /// </summary>
        private bool TryGetWeaponGrowthDefinition(
            string itemDefinitionId,
            out ExtractionWeaponGrowthDefinition growth)
        {
            growth = null;
            if (config?.WeaponGrowthDefinitions == null || string.IsNullOrEmpty(itemDefinitionId))
            {
                return false;
            }

            foreach (var definition in config.WeaponGrowthDefinitions)
            {
                if (definition?.ItemDefinitionId != itemDefinitionId)
                {
                    continue;
                }

                if (growth != null)
                {
                    return false;
                }

                growth = definition;
            }

            return growth != null;
        }

        /// <summary>
        /// Item actions are raid-scoped only when the profile has an active raid and the route is
        /// inside the raid.
        /// </summary>
        private static bool IsRaidItemActionScope(ExtractionProfileSaveData profile)
        {
            return profile?.ActiveRaid != null &&
                   ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid;
        }

        /// <summary>
        /// Same single-match rule as the growth lookup: a missing id, missing entries, no match or
        /// more than one match all return false.
        /// </summary>
        private static bool TryFindOwnershipEntry(
            ExtractionProfileSaveData profile,
            string itemInstanceId,
            out ExtractionOwnershipEntry entry)
        {
            entry = null;
            if (profile?.Ownership?.Entries == null || string.IsNullOrEmpty(itemInstanceId))
            {
                return false;
            }

            foreach (var candidate in profile.Ownership.Entries)
            {
                if (candidate?.ItemInstanceId != itemInstanceId)
                {
                    continue;
                }

                if (entry != null)
                {
                    return false;
                }

                entry = candidate;
            }

            return entry != null;
        }

        private static int CountGridItems(ExtractionItemGrid grid)
        {
            return grid?.Placements?.Count ?? 0;
        }

        /// <summary>
        /// Counts recovery entries in the Lost state whose item is currently owned by the
        /// black-market delivery container; entries with no ownership record are skipped.
        /// </summary>
        private static int CountRecoverableLostItems(ExtractionProfileSaveData profile)
        {
            if (profile?.Recovery?.Entries == null || profile.Ownership == null)
            {
                return 0;
            }

            var count = 0;
            foreach (var entry in profile.Recovery.Entries)
            {
                if (entry == null ||
                    entry.State != ExtractionRecoveryItemState.Lost ||
                    !profile.Ownership.TryGetContainer(entry.ItemInstanceId, out var container) ||
                    container != ExtractionInventoryContainerType.BlackMarketDelivery)
                {
                    continue;
                }

                count++;
            }

            return count;
        }

        /// <summary>
        /// Removes each listed id from the grid; ids not in the grid still go to TryRemove, and its
        /// result is ignored.
        /// </summary>
        private static void RemoveItemsFromGrid(ExtractionItemGrid grid, List<string> itemIds)
        {
            if (grid == null || itemIds == null)
            {
                return;
            }

            foreach (var itemId in itemIds)
            {
                grid.TryRemove(itemId);
            }
        }

        /// <summary>
        /// Items that come out of a successful raid: storage carry-over, raid backpack, secure
        /// container, and equipment whose location subtype is raid-equipment. Expects
        /// Ownership.Entries and every entry in it to be non-null.
        /// </summary>
        private static List<string> GetSuccessItemIds(ExtractionProfileSaveData profile)
        {
            var result = new List<string>();
            foreach (var entry in profile.Ownership.Entries)
            {
                var container = entry.Container;
                if (container == ExtractionInventoryContainerType.StorageCarryover ||
                    container == ExtractionInventoryContainerType.RaidBackpack ||
                    container == ExtractionInventoryContainerType.SecureContainer ||
                    (entry.Container == ExtractionInventoryContainerType.RaidEquipment &&
                     entry.LocationSubtype == "raid-equipment"))
                {
                    result.Add(entry.ItemInstanceId);
                }
            }

            return result;
        }

        /// <summary>
        /// On failure, the same containers minus the secure container are split by DropsOnDeath.
        /// This method takes the dropping items and GetFailureKeptItemIds takes the rest, so each
        /// such item lands in exactly one of the two lists.
        /// </summary>
        private List<string> GetFailureLostItemIds(ExtractionProfileSaveData profile)
        {
            var result = new List<string>();
            foreach (var entry in profile.Ownership.Entries)
            {
                var container = entry.Container;
                if ((container == ExtractionInventoryContainerType.StorageCarryover ||
                     container == ExtractionInventoryContainerType.RaidBackpack ||
                     (entry.Container == ExtractionInventoryContainerType.RaidEquipment &&
                      entry.LocationSubtype == "raid-equipment")) &&
                    DropsOnDeath(profile, entry.ItemInstanceId))
                {
                    result.Add(entry.ItemInstanceId);
                }
            }

            return result;
        }

        /// <summary>
        /// Complement of GetFailureLostItemIds over the same containers. An item whose instance or
        /// definition cannot be found counts as kept, because DropsOnDeath returns false for it.
        /// </summary>
        private List<string> GetFailureKeptItemIds(ExtractionProfileSaveData profile)
        {
            var result = new List<string>();
            foreach (var entry in profile.Ownership.Entries)
            {
                var container = entry.Container;
                if ((container == ExtractionInventoryContainerType.StorageCarryover ||
                     container == ExtractionInventoryContainerType.RaidBackpack ||
                     (entry.Container == ExtractionInventoryContainerType.RaidEquipment &&
                      entry.LocationSubtype == "raid-equipment")) &&
                    !DropsOnDeath(profile, entry.ItemInstanceId))
                {
                    result.Add(entry.ItemInstanceId);
                }
            }

            return result;
        }

        /// <summary>
        /// False when the instance or its catalog definition is missing; otherwise the policy
        /// service decides from the definition and the instance.
        /// </summary>
        private bool DropsOnDeath(ExtractionProfileSaveData profile, string itemInstanceId)
        {
            return profile.Items.TryGet(itemInstanceId, out var item) &&
                   itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition) &&
                   ExtractionItemActionPolicyService.DropsOnDeath(definition, item);
        }

        /// <summary>
        /// True when the raid shows any interaction: an applied receipt, an opened container or
        /// lock, a pulled lever, a world pickup or a looted source. A null raid or null content
        /// gives false.
        /// </summary>
        private static bool HasMerchantParticipationReceipt(ExtractionRaidSession raid)
        {
            var content = raid?.Content;
            if (content == null)
            {
                return false;
            }

            return (content.AppliedReceiptIds?.Count ?? 0) > 0 ||
                   (content.OpenedContainerIds?.Count ?? 0) > 0 ||
                   (content.OpenedLockIds?.Count ?? 0) > 0 ||
                   (content.ActivatedLeverIds?.Count ?? 0) > 0 ||
                   (content.WorldPickupItemInstanceIds?.Count ?? 0) > 0 ||
                   (raid.LootedSourceIds?.Count ?? 0) > 0;
        }

        /// <summary>
        /// Moves raid items to SettlementDestroyed when their policy is raid-bound or
        /// destroy-on-settlement, or when the instance is flagged Experimental or Corrupted. Items
        /// whose instance or definition is missing are left alone.
        /// </summary>
        private bool TryDestroySettlementItems(ExtractionProfileSaveData profile)
        {
            // Selection and removal are split into two passes, so no grid or ownership change
            // happens while Entries is being enumerated.
            var doomed = new List<string>();
            foreach (var entry in profile.Ownership.Entries)
            {
                if ((entry.Container != ExtractionInventoryContainerType.StorageCarryover &&
                     entry.Container != ExtractionInventoryContainerType.RaidBackpack &&
                     entry.Container != ExtractionInventoryContainerType.SecureContainer &&
                     (entry.Container != ExtractionInventoryContainerType.RaidEquipment ||
                      entry.LocationSubtype != "raid-equipment")) ||
                    !profile.Items.TryGet(entry.ItemInstanceId, out var item) ||
                    !itemCatalog.TryGetItemDefinition(item.DefinitionId, out var definition))
                {
                    continue;
                }

                var policy = ExtractionItemActionPolicyService.GetPolicy(definition);
                // Example: a raid backpack item with no policy and no flags is skipped, while the
                // same item flagged Corrupted is doomed.
                if ((policy == null || !policy.RaidBound) &&
                    ((policy == null || !policy.DestroyOnSettlement) &&
                     !item.HasFlag(ExtractionItemInstanceFlags.Experimental) &&
                     !item.HasFlag(ExtractionItemInstanceFlags.Corrupted)))
                {
                    continue;
                }

                doomed.Add(entry.ItemInstanceId);
            }

            // Returns false at the first id whose entry is gone or whose move fails; items handled
            // before it stay moved.
            foreach (var itemId in doomed)
            {
                ExtractionOwnershipEntry entry = null;
                foreach (var candidate in profile.Ownership.Entries)
                {
                    if (candidate?.ItemInstanceId == itemId)
                    {
                        entry = candidate;
                        break;
                    }
                }

                if (entry == null)
                {
                    return false;
                }

                // The item is taken out of its physical place first, meaning its grid or the
                // equipment slot named by LocationId, before ownership moves. Storage carry-over
                // items have no raid grid to clear.
                if (entry.Container == ExtractionInventoryContainerType.RaidBackpack)
                {
                    profile.ActiveRaidInventory?.RaidBackpack?.TryRemove(itemId);
                }
                else if (entry.Container == ExtractionInventoryContainerType.SecureContainer)
                {
                    profile.ActiveRaidInventory?.SecureContainer?.TryRemove(itemId);
                }
                else if (entry.Container == ExtractionInventoryContainerType.RaidEquipment)
                {
                    TryClearEquipmentSlot(
                        profile.ActiveRaidInventory?.Equipment,
                        entry.LocationId,
                        itemId);
                }

                if (!profile.Ownership.TryMove(
                    itemId,
                    entry.Container,
                    ExtractionInventoryContainerType.SettlementDestroyed,
                    "settlement"))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Removes only the first slot that matches both the slot id and the item id, and returns
        /// whether one was found.
        /// </summary>
        private static bool TryClearEquipmentSlot(
            ExtractionEquipmentState equipment,
            string slotId,
            string itemInstanceId)
        {
            if (equipment?.Slots == null || string.IsNullOrEmpty(slotId) ||
                string.IsNullOrEmpty(itemInstanceId))
            {
                return false;
            }

            for (var i = 0; i < equipment.Slots.Count; i++)
            {
                var slot = equipment.Slots[i];
                if (slot == null || slot.SlotId != slotId || slot.ItemInstanceId != itemInstanceId)
                {
                    continue;
                }

                equipment.Slots.RemoveAt(i);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Lists secure-container items, which the failure lost and kept lists leave out.
        /// </summary>
        private static List<string> GetFailureSecureItemIds(ExtractionProfileSaveData profile)
        {
            var result = new List<string>();
            foreach (var entry in profile.Ownership.Entries)
            {
                if (entry.Container == ExtractionInventoryContainerType.SecureContainer)
                {
                    result.Add(entry.ItemInstanceId);
                }
            }

            return result;
        }

        /// <summary>
        /// State captured before a local raid's room transition. Handle acts on the first outcome
        /// only. Committed announces the raid start. Any other outcome rolls the committed session
        /// back to the saved loadout, secure container and equipment, then clears local raid state,
        /// or logs an error if the rollback fails.
        /// </summary>
        private sealed class PendingLocalRaidTransition
        {
            public string mapId;
            public string raidId;
            public ExtractionRuntimeService Owner;
            public ExtractionItemGrid originalLoadout;
            public ExtractionItemGrid originalSecureContainer;
            public ExtractionEquipmentState originalEquipment;
            public bool outcomeHandled;
            public ExtractionRaidSession committedSession;

            internal void Handle(RoomTransitionOutcome outcome)
            {
                if (outcomeHandled)
                {
                    return;
                }

                // Set before acting, so a repeated outcome callback does nothing.
                outcomeHandled = true;
                if (outcome == RoomTransitionOutcome.Committed)
                {
                    ExtractionEvents.TriggerRaidStarted(mapId, raidId);
                    return;
                }

                if (Owner.TryRollbackCommittedRaid(
                        committedSession,
                        originalLoadout,
                        originalSecureContainer,
                        originalEquipment))
                {
                    Owner.ClearLocalActiveRaidRuntimeState();
                }
                else
                {
                    Debug.LogError(
                        $"[Extraction] Failed to roll back raid '{raidId}' after room transition outcome '{outcome}'.");
                }
            }
        }
    }
}
