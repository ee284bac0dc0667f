/*
 * Tracks the relics a core owns, keeping a list of relic assets in step with a parallel list of
 * entries that each carry their own ability source object. Additions and removals arrive as direct
 * calls or through add and remove subject events registered on the core, and each successful
 * change installs or removes the relic's abilities under that entry's source. Replace and upgrade
 * are each a removal followed by an addition, and a refused upgrade puts the old relic back. For
 * player cores, changes also raise player relic events, and changes that are not restores save
 * collection progress and log analytics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public class RelicInventory : InventoryBase
    {
        /// <summary>
        /// Kept in step with relicEntries: both lists gain and lose the same relic together, so
        /// index lookups on one match membership in the other.
        /// </summary>
        private readonly List<RelicDataSO> relics = new();
        /// <summary>
        /// An entry is needed at removal time to get back the exact Source object that was passed
        /// to AddAbility for that relic.
        /// </summary>
        private readonly List<RelicInventoryEntry> relicEntries = new();

        public IReadOnlyList<RelicDataSO> Relics => relics;

        public int MaxRelicCount => GetMaxRelicCount();
        /// <summary>
        /// MaxRelicCount is recomputed on every read, so a change to the player's slot count takes
        /// effect on the next check.
        /// </summary>
        public bool IsFull => relics.Count >= MaxRelicCount;

        protected override void OnInit()
        {
            SubjectEvent<AddRelicEvent, Core, RelicMutationContext>.Register(core, AddRelic);
            SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>.Register(core, RemoveRelic);
        }

        protected override void OnRemove()
        {
            SubjectEvent<AddRelicEvent, Core, RelicMutationContext>.Unregister(core, AddRelic);
            SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>.Unregister(core, RemoveRelic);
        }

        /// <summary>
        /// Event handler for AddRelicEvent; the success result is dropped because subject events
        /// carry no return value here.
        /// </summary>
        private void AddRelic(RelicMutationContext context)
        {
            TryAddRelic(context);
        }

        public bool TryAddRelic(RelicDataSO relic)
        {
            return TryAddRelic(new RelicMutationContext(relic, RelicMutationReason.Runtime));
        }

        public bool TryAddRelic(RelicMutationContext context)
        {
            var relic = context.RelicData;
            // Rejects a null relic, a relic already owned, a chain variant of an owned relic, or a
            // full inventory unless the context ignores the limit.
            if (!CanAddRelic(relic, context.IgnoresLimit))
            {
                return false;
            }

            var entry = new RelicInventoryEntry(relic);
            relics.Add(relic);
            relicEntries.Add(entry);
            // A restore installs abilities with the Restore reason; every other mutation reason
            // installs them as Runtime.
            AddAbility(relic, entry.Source, context.IsRestore
                ? AbilitySystem.AbilityInstallReason.Restore
                : AbilitySystem.AbilityInstallReason.Runtime);

            // Non-player cores stop here, so they raise no player event, save nothing and log
            // nothing.
            if (!core.IsPlayer)
            {
                return true;
            }

            BaseEvent<AddPlayerRelicEvent, RelicDataSO>.Trigger(relic);
            // Restored relics still raise the player event, so listeners stay in sync, but skip
            // collection saving and timeline logging.
            if (!context.IsRestore)
            {
                SaveUtilities.SaveRelicCollection(relic);
                POBAnalytics.LogTimeline("AddRelic", relic.ID);
            }
            return true;
        }

        private void RemoveRelic(RelicMutationContext context)
        {
            var relic = context.RelicData;
            if (!relic)
            {
                return;
            }

            // Both lists are only changed when the entry exists and the relic is also in relics;
            // otherwise the method returns with neither list touched.
            var entryIndex = relicEntries.FindIndex(entry => entry.RelicData == relic);
            if (entryIndex < 0 || !relics.Remove(relic))
            {
                return;
            }

            var entry = relicEntries[entryIndex];
            relicEntries.RemoveAt(entryIndex);
            // Passing the Source created at add time removes only the abilities installed for this
            // entry.
            RemoveAbility(relic, entry.Source);

            if (!core.IsPlayer)
            {
                return;
            }

            BaseEvent<RemovePlayerRelicEvent, RelicDataSO>.Trigger(relic);
            if (!context.IsRestore)
            {
                POBAnalytics.LogTimeline("RemoveRelic", relic.ID);
            }
        }

        public bool CanAddRelic(RelicDataSO relic)
        {
            return CanAddRelic(relic, false);
        }

        public bool CanAddRelicIgnoringLimit(RelicDataSO relic)
        {
            return CanAddRelic(relic, true);
        }

        /// <summary>
        /// Ignoring the slot limit lets a full inventory swap one relic for another; the duplicate
        /// and chain checks still run against the inventory while it holds oldRelic.
        /// </summary>
        public bool CanReplaceRelic(RelicDataSO oldRelic, RelicDataSO newRelic)
        {
            return oldRelic
                   && newRelic
                   && GetRelicCount(oldRelic) > 0
                   && CanAddRelicIgnoringLimit(newRelic);
        }

        public bool TryReplaceRelic(RelicDataSO oldRelic, RelicDataSO newRelic)
        {
            if (!CanReplaceRelic(oldRelic, newRelic))
            {
                return false;
            }

            RemoveRelic(new RelicMutationContext(oldRelic, RelicMutationReason.Replacement));
            return TryAddRelic(new RelicMutationContext(newRelic, RelicMutationReason.Replacement));
        }

        /// <summary>
        /// An upgrade needs its UpgradeFrom relic to be owned, the upgrade itself not owned, and no
        /// chain variant present for the pair.
        /// </summary>
        public bool CanUpgradeRelic(RelicDataSO upgradeRelic)
        {
            if (!upgradeRelic || !upgradeRelic.UpgradeFrom)
            {
                return false;
            }

            var sourceRelic = upgradeRelic.UpgradeFrom;
            return GetRelicCount(sourceRelic) > 0
                   && GetRelicCount(upgradeRelic) == 0
                   && !RelicUpgradeUtility.HasChainVariant(relics, upgradeRelic, sourceRelic);
        }

        public bool TryUpgradeRelic(RelicDataSO upgradeRelic)
        {
            if (!CanUpgradeRelic(upgradeRelic))
            {
                return false;
            }

            var sourceRelic = upgradeRelic.UpgradeFrom;
            // The source is removed first so the add check no longer sees it and its slot is free.
            RemoveRelic(new RelicMutationContext(sourceRelic, RelicMutationReason.Upgrade));
            if (TryAddRelic(new RelicMutationContext(upgradeRelic, RelicMutationReason.Upgrade)))
            {
                if (core.IsPlayer)
                {
                    POBAnalytics.LogTimeline("UpgradeRelic",
                        sourceRelic.ID + "->" + upgradeRelic.ID);
                }
                return true;
            }

            // On a failed add the source comes back with the Restore reason, which reinstalls its
            // abilities without saving or logging; the upgrade still reports false.
            TryAddRelic(new RelicMutationContext(sourceRelic, RelicMutationReason.Restore));
            return false;
        }

        /// <summary>
        /// Success is measured by the list shrinking, since RemoveRelic reports nothing; a relic
        /// not held leaves the count unchanged and returns false.
        /// </summary>
        public bool TryRemoveRelic(RelicDataSO relic, RelicMutationReason reason = RelicMutationReason.Runtime)
        {
            if (!relic)
            {
                return false;
            }

            var previousCount = relics.Count;
            RemoveRelic(new RelicMutationContext(relic, reason));
            return relics.Count < previousCount;
        }

        private bool CanAddRelic(RelicDataSO relic, bool allowOverLimit)
        {
            return relic
                   && (allowOverLimit || !IsFull)
                   && GetRelicCount(relic) == 0
                   && !RelicUpgradeUtility.HasChainVariant(relics, relic, null);
        }

        /// <summary>
        /// Counts matching references in relics; because additions require a count of 0, the result
        /// is 0 or 1 for relics added through this class.
        /// </summary>
        public int GetRelicCount(RelicDataSO relic)
        {
            if (!relic)
            {
                return 0;
            }

            var count = 0;
            foreach (var ownedRelic in relics)
            {
                if (ownedRelic == relic)
                {
                    count++;
                }
            }

            return count;
        }

        private int GetMaxRelicCount()
        {
            // Uses the configured asset's limit, or the default constant when no config asset is
            // loaded.
            var configuredLimit = POBAssets.RelicConfig ? POBAssets.RelicConfig.MaxRelicCount : RelicConfig.DefaultMaxRelicCount;
            if (core != null && core.TryGetCoreComponent(out PlayerInventory playerInventory)
                             && playerInventory?.PlayerParams != null)
            {
                // When the core has a PlayerInventory with params, the RelicSlotCount parameter
                // decides the limit, with the configured limit passed into GetInt.
                return playerInventory.PlayerParams.GetInt(PlayerParamType.RelicSlotCount, configuredLimit, 0);
            }

            return configuredLimit;
        }

        protected override void HandleReset()
        {
            // Iterates over a copy because the triggered RemoveRelic handler on this core removes
            // from relics during the loop.
            foreach (var relic in relics.ToList())
            {
                SubjectEvent<RemoveRelicEvent, Core, RelicMutationContext>.Trigger(core,
                    new RelicMutationContext(relic, RelicMutationReason.Restore));
            }
            // Clearing afterwards empties both lists even for relics the event did not remove.
            relics.Clear();
            relicEntries.Clear();
        }

        /// <summary>
        /// Created fresh for each addition, so each ability install gets a distinct source object
        /// even when the same relic asset is added again later.
        /// </summary>
        private sealed class RelicInventoryEntry
        {
            public RelicDataSO RelicData { get; }
            public object Source { get; }

            public RelicInventoryEntry(RelicDataSO relicData)
            {
                RelicData = relicData;
                Source = new RelicSource(relicData);
            }
        }

        private sealed class RelicSource
        {
            private readonly RelicDataSO relicData;

            public RelicSource(RelicDataSO relicData)
            {
                this.relicData = relicData;
            }

            public override string ToString()
            {
                // Yields "Relic:" followed by the ID, or just "Relic" when the asset reference is
                // missing or destroyed.
                return relicData ? "Relic:" + relicData.ID : "Relic";
            }
        }
    }
}
