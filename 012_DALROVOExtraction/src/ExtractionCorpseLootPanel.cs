/*
 * Shows the items a corpse still holds and loots one per click. Refresh asks the runtime service
 * for the corpse's item instance ids, resolves names for them, and binds them to pooled rows.
 * Refresh uses the corpse id and actor set by Configure. After each loot request it reads from the
 * service again. When the service gives no list, it tells the source actor, which deactivates
 * itself, and closes the panel.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Runtime loot panel for a corpse. Lists currently available items and delegates
    /// single-item loot requests to the extraction runtime service.
    /// </summary>
    public sealed class ExtractionCorpseLootPanel : BasePanel
    {
        public const POBPanelKey RegisteredPanelKey = POBPanelKey.ExtractionCorpseLootPanel;

        [SerializeField] private Transform rowContainer;
        [SerializeField] private ExtractionCorpseLootRowInfo rowPrefab;

        private readonly List<ExtractionCorpseLootRowInfo> rowPool = new List<ExtractionCorpseLootRowInfo>();
        /// <summary>
        /// Reused buffer of instance ids, refilled by the service on each Refresh.
        /// </summary>
        private readonly List<string> availableItemIds = new List<string>();

        private string corpseId;
        private ExtractionCorpsePickupActor sourceActor;

        public override bool CanRegisterPanel => ExtractionFeatureSwitch.Enabled;

        public void Configure(string corpseId, ExtractionCorpsePickupActor sourceActor)
        {
            this.corpseId = corpseId;
            this.sourceActor = sourceActor;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Refresh();
        }

        private void Refresh()
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service)
                || !service.TryGetCorpseAvailableItemIds(corpseId, availableItemIds))
            {
                HandleEmptied();
                return;
            }

            var displayNames = new List<string>();
            // Resolved definition ids become display names; if fewer come back than items, the
            // remaining rows show the raw instance id.
            service.TryResolveItemDefinitionIds(availableItemIds, displayNames);
            EnsureRowCapacity(availableItemIds.Count);
            // Rows beyond the current item count are hidden rather than destroyed, so they can be
            // reused.
            for (int i = 0; i < rowPool.Count; i++)
            {
                bool active = i < availableItemIds.Count;
                rowPool[i].gameObject.SetActive(active);
                if (active)
                {
                    var display = i < displayNames.Count
                        ? ExtractionItemNameResolver.Resolve(service, displayNames[i])
                        : availableItemIds[i];
                    rowPool[i].Bind(availableItemIds[i], display, HandleRowClicked);
                }
            }
        }

        private void HandleRowClicked(string itemInstanceId)
        {
            if (ExtractionRuntimeContext.TryGetService(out var service))
            {
                service.TryLootCorpseItem(corpseId, itemInstanceId);
            }

            // The loot call's result is ignored; reading again from the service updates the rows
            // or closes the panel.
            Refresh();
        }

        private void HandleEmptied()
        {
            sourceActor?.NotifyEmptied();
            // Cleared so that a later HandleEmptied cannot notify the same actor a second time.
            sourceActor = null;
            CloseCurrentPanel();
        }

        private void EnsureRowCapacity(int count)
        {
            // Without a prefab or container, no rows are created.
            if (!rowPrefab || !rowContainer)
            {
                return;
            }

            while (rowPool.Count < count)
            {
                rowPool.Add(Object.Instantiate(rowPrefab, rowContainer));
            }
        }
    }
}
