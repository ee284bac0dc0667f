/*
 * Shows the player's equipment slots, their backpack grid and a context pane, and turns clicks on
 * them into inventory actions on the runtime service. During a raid the context pane lists the
 * contents of the container set by ConfigureContainer. Outside a raid it shows the base stash grid
 * instead. Refresh rebuilds every cell from fresh service queries. Clicks change
 * selectedItemInstanceId, which drives cell highlighting, the action and drop buttons, and
 * stash/backpack moves; each action then calls Refresh. Search progress from the container actor
 * repaints only the context pane, and exit or disable cancels the actor's search and unsubscribes
 * from it.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>Extraction-owned equipment, backpack, and contextual loot panel.</summary>
    public sealed class ExtractionRaidInventoryPanel : BasePanel
    {
        public const POBPanelKey RegisteredPanelKey = POBPanelKey.ExtractionRaidInventoryPanel;
        [SerializeField]
        private Transform equipmentContainer;
        [SerializeField]
        private Transform backpackContainer;
        [SerializeField]
        private GameObject lootPane;
        [SerializeField]
        private Transform lootContainer;
        [SerializeField]
        private ExtractionStashGridCellInfo cellPrefab;
        [SerializeField]
        private TMP_Text equipmentLabel;
        [SerializeField]
        private TMP_Text backpackLabel;
        [SerializeField]
        private TMP_Text lootLabel;
        [SerializeField]
        private TMP_Text statusText;
        [SerializeField]
        private Button actionButton;
        [SerializeField]
        private Button dropButton;

        /// <summary>
        /// Cell pools for the three areas. They only grow; cells beyond the current count are
        /// hidden by SetActiveCount rather than destroyed.
        /// </summary>
        private readonly List<ExtractionStashGridCellInfo> equipmentCells = new List<ExtractionStashGridCellInfo>();
        private readonly List<ExtractionStashGridCellInfo> backpackCells = new List<ExtractionStashGridCellInfo>();
        private readonly List<ExtractionStashGridCellInfo> lootCells = new List<ExtractionStashGridCellInfo>();
        /// <summary>
        /// Kept between binds because click handlers index into it by cell x, and
        /// TryFindCompatibleSlot scans it.
        /// </summary>
        private readonly List<ExtractionEquipmentSlotView> equipmentViews = new List<ExtractionEquipmentSlotView>();
        /// <summary>
        /// The loot entries from the last context bind; HandleLootCellClicked resolves clicked
        /// indices against this list.
        /// </summary>
        private readonly List<ExtractionContainerSearchEntryView> lootViews = new List<ExtractionContainerSearchEntryView>();
        /// <summary>
        /// Null or empty means nothing is selected. Clicks set it, successful actions clear it, and
        /// OnEnter, OnExit and ConfigureContainer reset it.
        /// </summary>
        private string selectedItemInstanceId;
        private string containerId;
        private ExtractionContainerActor containerActor;
        /// <summary>
        /// Read from the route on every access, so the backpack container type and the context pane
        /// follow the current route at each refresh.
        /// </summary>
        private bool IsRaidScope => ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid;
        private ExtractionInventoryContainerType BackpackContainer => IsRaidScope
            ? ExtractionInventoryContainerType.RaidBackpack
            : ExtractionInventoryContainerType.PersonalBackpack;
        public override bool CanRegisterPanel => true;

        /// <summary>
        /// Detaches from the previous actor first, so the handler is never attached twice. That
        /// actor's search is cancelled only when the actor or the container id actually changes;
        /// reconfiguring the same pair keeps its search running. When the panel is inactive, the
        /// subscription is left to OnEnable.
        /// </summary>
        public void ConfigureContainer(string configuredContainerId, ExtractionContainerActor owner)
        {
            if (containerActor) containerActor.SearchProgressChanged -= RefreshSearchContext;
            if (containerActor && (containerActor != owner || containerId != configuredContainerId))
                containerActor.CancelSearch();
            containerId = configuredContainerId;
            containerActor = owner;
            selectedItemInstanceId = null;
            if (statusText) statusText.text = string.Empty;
            if (isActiveAndEnabled)
            {
                if (containerActor) containerActor.SearchProgressChanged += RefreshSearchContext;
                Refresh();
            }
        }

        /// <summary>
        /// A fresh open always starts with no selection and an empty status.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            selectedItemInstanceId = null;
            if (statusText) statusText.text = string.Empty;
            Refresh();
        }

        /// <summary>
        /// Drops the container context completely. A later open shows no raid loot until
        /// ConfigureContainer runs again.
        /// </summary>
        public override void OnExit()
        {
            if (containerActor) containerActor.SearchProgressChanged -= RefreshSearchContext;
            containerActor?.CancelSearch();
            containerActor = null;
            containerId = null;
            selectedItemInstanceId = null;
            base.OnExit();
        }

        /// <summary>
        /// Paired with OnDisable. It reattaches to a container actor that survived a disable,
        /// because OnDisable keeps the actor reference.
        /// </summary>
        private void OnEnable()
        {
            if (actionButton) actionButton.onClick.AddListener(HandleActionClicked);
            if (dropButton) dropButton.onClick.AddListener(HandleDropClicked);
            ExtractionEvents.OnProfileChanged += Refresh;
            if (containerActor) containerActor.SearchProgressChanged += RefreshSearchContext;
        }

        /// <summary>
        /// Cancels the running search but keeps containerActor and containerId, so re-enabling
        /// resumes listening to the same container.
        /// </summary>
        private void OnDisable()
        {
            if (actionButton) actionButton.onClick.RemoveListener(HandleActionClicked);
            if (dropButton) dropButton.onClick.RemoveListener(HandleDropClicked);
            ExtractionEvents.OnProfileChanged -= Refresh;
            if (containerActor) containerActor.SearchProgressChanged -= RefreshSearchContext;
            containerActor?.CancelSearch();
        }

        /// <summary>
        /// Progress ticks rebind only the context pane, leaving equipment, backpack and buttons
        /// untouched.
        /// </summary>
        private void RefreshSearchContext()
        {
            if (isActiveAndEnabled && ExtractionRuntimeContext.TryGetService(out var service)) BindContext(service);
        }

        /// <summary>
        /// Nothing is drawn unless the cell prefab, both container transforms and the service are
        /// available. The button states are computed last, from the current selection.
        /// </summary>
        private void Refresh()
        {
            if (!cellPrefab || !equipmentContainer || !backpackContainer) return;
            if (!ExtractionRuntimeContext.TryGetService(out var service)) return;
            if (equipmentLabel) equipmentLabel.text = T("Extraction_Equipment");
            if (backpackLabel) backpackLabel.text = T(IsRaidScope
                ? "Extraction_RaidBackpack"
                : "Extraction_CarryGrid");
            BindEquipment(service);
            BindBackpack(service);
            BindContext(service);
            RefreshActionButton(service);
            RefreshDropButton(service);
        }

        /// <summary>
        /// The query clears the list, so a failed query leaves it empty and every equipment cell is
        /// hidden. Each cell gets x = slot index and y = 0, which the click handler uses as the
        /// index. The label is the slot id, plus a newline and the item name when the slot is
        /// occupied.
        /// </summary>
        private void BindEquipment(ExtractionRuntimeService service)
        {
            equipmentViews.Clear();
            ExtractionRaidInventoryViewQueries.TryGetCurrentEquipmentSlotViews(service, equipmentViews);
            EnsureCellCapacity(equipmentCells, equipmentContainer, equipmentViews.Count);
            SetActiveCount(equipmentCells, equipmentViews.Count);
            for (var index = 0; index < equipmentViews.Count; index++)
            {
                var slot = equipmentViews[index];
                var occupied = !string.IsNullOrEmpty(slot.ItemInstanceId);
                var name = occupied
                    ? ExtractionItemNameResolver.Resolve(service, slot.DefinitionId)
                    : string.Empty;
                Sprite icon = null;
                if (occupied) ExtractionItemIconResolver.TryResolve(service, slot.DefinitionId, out icon);
                equipmentCells[index].Bind(index, 0, occupied ? slot.SlotId + "\n" + name : slot.SlotId,
                    occupied, occupied && slot.ItemInstanceId == selectedItemInstanceId,
                    HandleEquipmentCellClicked, null, null, null, icon);
            }
        }

        /// <summary>
        /// No grid view hides every backpack cell. The layout column count equals the grid width
        /// (at least 1), and cells are stored row-major. For example, at width 4 the cell (x=1,
        /// y=2) is pool entry 2*4+1 = 9.
        /// </summary>
        private void BindBackpack(ExtractionRuntimeService service)
        {
            if (!service.TryGetItemGridView(BackpackContainer, out var grid))
            {
                SetActiveCount(backpackCells, 0); return;
            }
            var layout = backpackContainer.GetComponent<GridLayoutGroup>();
            if (layout) layout.constraintCount = Math.Max(1, grid.Width);
            EnsureCellCapacity(backpackCells, backpackContainer, grid.Width * grid.Height);
            SetActiveCount(backpackCells, grid.Width * grid.Height);
            for (var y = 0; y < grid.Height; y++)
                for (var x = 0; x < grid.Width; x++)
                {
                    // Each cell looks up the item covering that coordinate. Empty cells get a null
                    // placement, so they are drawn as unoccupied and can't match the selection.
                    var placement = ExtractionGridViewUtility.FindPlacementAt(grid, x, y);
                    Sprite icon = null;
                    if (placement != null) ExtractionItemIconResolver.TryResolve(service, placement.DefinitionId, out icon);
                    backpackCells[y * grid.Width + x].Bind(x, y,
                        ExtractionItemNameResolver.Resolve(service, placement?.DefinitionId),
                        placement != null,
                        placement != null && placement.ItemInstanceId == selectedItemInstanceId,
                        HandleBackpackCellClicked, null, null, null, icon);
                    backpackCells[y * grid.Width + x].BindGridPresentation(placement);
                }
        }

        /// <summary>
        /// Outside a raid the pane becomes the stash grid. Inside a raid it becomes a one-column
        /// 220x72 list, configured even while hidden.
        /// </summary>
        private void BindContext(ExtractionRuntimeService service)
        {
            lootViews.Clear();
            if (!IsRaidScope)
            {
                BindBaseStash(service);
                return;
            }
            var show = !string.IsNullOrEmpty(containerId) && lootPane && lootContainer;
            if (lootPane) lootPane.SetActive(show);
            if (lootLabel) lootLabel.text = T("Extraction_SearchContainer");
            ConfigureContextGrid(1, new Vector2(220, 72));
            // Without a container id or the pane objects, the list is hidden and the status text
            // is cleared.
            if (!show) { SetActiveCount(lootCells, 0); if (statusText) statusText.text = string.Empty; return; }
            ExtractionRaidInventoryViewQueries.TryGetContainerSearchEntryViews(service, containerId, lootViews);
            EnsureCellCapacity(lootCells, lootContainer, lootViews.Count);
            SetActiveCount(lootCells, lootViews.Count);
            for (var index = 0; index < lootViews.Count; index++)
            {
                var entry = lootViews[index];
                Sprite icon = null;
                if (entry.Revealed) ExtractionItemIconResolver.TryResolve(service, entry.DefinitionId, out icon);
                // Hidden entries show "?". The entry being searched shows its floored percentage,
                // so progress 0.456 gives "?  45%".
                var name = entry.Revealed
                    ? ExtractionItemNameResolver.Resolve(service, entry.DefinitionId)
                    : entry.Searching
                        ? $"?  {Mathf.FloorToInt(entry.Progress01 * 100f)}%"
                        : "?";
                var clickable = entry.Revealed;
                // Cells are all drawn as occupied and never highlighted. Unrevealed entries carry
                // quantity 0, so only revealed stacks above 1 get an "xN" suffix, such as "x3".
                lootCells[index].Bind(index, 0, entry.Quantity > 1 ? $"{name} x{entry.Quantity}" : name,
                    true, false, HandleLootCellClicked, null, null, null, icon);
                lootCells[index].BindSearchPresentation(clickable, entry.Searching, entry.Progress01);
            }
        }

        /// <summary>
        /// Reuses the loot pane and loot cell pool as a 72x72 grid, one column per stash column, in
        /// the same row-major order as the backpack.
        /// </summary>
        private void BindBaseStash(ExtractionRuntimeService service)
        {
            if (lootPane) lootPane.SetActive(true);
            if (lootLabel) lootLabel.text = T("Extraction_Stash");
            if (statusText) statusText.text = string.Empty;
            if (!lootContainer || !service.TryGetItemGridView(ExtractionInventoryContainerType.Stash, out var stash))
            {
                SetActiveCount(lootCells, 0); return;
            }
            ConfigureContextGrid(Math.Max(1, stash.Width), new Vector2(72, 72));
            EnsureCellCapacity(lootCells, lootContainer, stash.Width * stash.Height);
            SetActiveCount(lootCells, stash.Width * stash.Height);
            for (var y = 0; y < stash.Height; y++)
                for (var x = 0; x < stash.Width; x++)
                {
                    var placement = ExtractionGridViewUtility.FindPlacementAt(stash, x, y);
                    Sprite icon = null;
                    if (placement != null) ExtractionItemIconResolver.TryResolve(service, placement.DefinitionId, out icon);
                    lootCells[y * stash.Width + x].Bind(x, y,
                        ExtractionItemNameResolver.Resolve(service, placement?.DefinitionId),
                        placement != null,
                        placement != null && placement.ItemInstanceId == selectedItemInstanceId,
                        HandleBaseStashCellClicked, null, null, null, icon);
                    lootCells[y * stash.Width + x].BindGridPresentation(placement);
                }
        }

        /// <summary>
        /// Changes nothing unless lootContainer has a GridLayoutGroup. This is how the pane
        /// switches between the raid list layout and the stash grid layout.
        /// </summary>
        private void ConfigureContextGrid(int columns, Vector2 cellSize)
        {
            if (!lootContainer) return;
            var layout = lootContainer.GetComponent<GridLayoutGroup>();
            if (!layout) return;
            layout.constraintCount = Math.Max(1, columns);
            layout.cellSize = cellSize;
        }

        /// <summary>
        /// The grid is fetched again rather than cached. Outside a raid, clicking an empty backpack
        /// cell while a stash item is selected attempts to move that item into the personal
        /// backpack. Otherwise the click toggles the selection: clicking the selected item or an
        /// empty cell clears it.
        /// </summary>
        private void HandleBackpackCellClicked(int x, int y)
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service)
                || !service.TryGetItemGridView(BackpackContainer, out var grid)) return;
            var placement = ExtractionGridViewUtility.FindPlacementAt(grid, x, y);
            if (!IsRaidScope && placement == null &&
                TryMoveSelectedBaseItem(service,
                    ExtractionInventoryContainerType.Stash,
                    ExtractionInventoryContainerType.PersonalBackpack)) return;
            selectedItemInstanceId = placement?.ItemInstanceId == selectedItemInstanceId ? null : placement?.ItemInstanceId;
            Refresh();
        }

        /// <summary>
        /// Mirrors the backpack handler: an empty stash cell receives a selected personal-backpack
        /// item, and any other click toggles the selection.
        /// </summary>
        private void HandleBaseStashCellClicked(int x, int y)
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service)
                || !service.TryGetItemGridView(ExtractionInventoryContainerType.Stash, out var stash)) return;
            var placement = ExtractionGridViewUtility.FindPlacementAt(stash, x, y);
            if (placement == null && TryMoveSelectedBaseItem(service,
                    ExtractionInventoryContainerType.PersonalBackpack,
                    ExtractionInventoryContainerType.Stash)) return;
            selectedItemInstanceId = placement?.ItemInstanceId == selectedItemInstanceId ? null : placement?.ItemInstanceId;
            Refresh();
        }

        /// <summary>
        /// Returns false only when there is no selection or the selected item is not in
        /// expectedSource, which lets the caller fall back to selection toggling. Returns true
        /// after any attempted move, even a failed one. The clicked coordinates are not passed;
        /// only the target container type is.
        /// </summary>
        private bool TryMoveSelectedBaseItem(
            ExtractionRuntimeService service,
            ExtractionInventoryContainerType expectedSource,
            ExtractionInventoryContainerType target)
        {
            if (string.IsNullOrEmpty(selectedItemInstanceId) ||
                !service.TryGetItemActionView(selectedItemInstanceId, out var action) ||
                action.Container != expectedSource) return false;
            var moved = service.TryMoveBaseStoredItem(action.ItemInstanceId, target, out _);
            SetStatus(moved);
            if (moved) selectedItemInstanceId = null;
            Refresh();
            return true;
        }

        /// <summary>
        /// Equips the selected item into this exact slot when it is unequipped, equippable, in the
        /// current backpack, and the slot's id prefix fits its type. Each click builds a new
        /// operation id from a fresh Guid in "N" format (32 hex digits). Otherwise the click
        /// toggles selection to the slot's item; an empty slot can set an empty string, which every
        /// check treats as no selection.
        /// </summary>
        private void HandleEquipmentCellClicked(int index, int unusedY)
        {
            if (index < 0 || index >= equipmentViews.Count) return;
            if (!ExtractionRuntimeContext.TryGetService(out var service)) return;
            var slot = equipmentViews[index];
            if (!string.IsNullOrEmpty(selectedItemInstanceId) &&
                service.TryGetItemActionView(selectedItemInstanceId, out var selected) &&
                !selected.IsEquipped && selected.CanEquip &&
                selected.Container == BackpackContainer &&
                SlotAccepts(slot.SlotId, selected.EquipmentSlotType))
            {
                var equipped = service.TryEquipItem(selected.ItemInstanceId, slot.SlotId,
                    selected.EquipmentSlotType,
                    ExtractionOperationId.Create("ui.raid-equipment", Guid.NewGuid().ToString("N")),
                    out _, out _);
                SetStatus(equipped);
                if (equipped) selectedItemInstanceId = null;
                Refresh();
                return;
            }
            selectedItemInstanceId = slot.ItemInstanceId == selectedItemInstanceId ? null : slot.ItemInstanceId;
            Refresh();
        }

        /// <summary>
        /// Indices come from the last bind, and only revealed entries can be taken. Any failed
        /// transfer shows the backpack-full toast and a failure status.
        /// </summary>
        private void HandleLootCellClicked(int index, int unusedY)
        {
            if (index < 0 || index >= lootViews.Count || string.IsNullOrEmpty(containerId)) return;
            if (!lootViews[index].Revealed) return;
            if (!ExtractionRuntimeContext.TryGetService(out var service)) return;
            var transferred = service.TryTransferRevealedContainerEntry(
                containerId,
                lootViews[index].EntryId,
                ExtractionPickupTarget.Backpack,
                out var instanceId,
                out var transfer);
            if (!transferred)
            {
                POBAlert.ShowUITable("Extraction_RaidBackpackFull", 2.0f, TelnoLio.UI.Toast.ToastSeverity.Info);
            }
            SetStatus(transferred); Refresh();
        }

        /// <summary>
        /// Tries one action, in priority order: unequip by location, equip into the first
        /// compatible slot, then use. An equippable backpack item with no matching slot falls
        /// through to use. If no branch runs, the status reports failure.
        /// </summary>
        private void HandleActionClicked()
        {
            if (string.IsNullOrEmpty(selectedItemInstanceId) ||
                !ExtractionRuntimeContext.TryGetService(out var service) ||
                !service.TryGetItemActionView(selectedItemInstanceId, out var action)) return;
            var succeeded = false;
            var operationId = ExtractionOperationId.Create("ui.raid-item", Guid.NewGuid().ToString("N"));
            if (action.IsEquipped)
            {
                succeeded = service.TryUnequipItem(action.LocationId, operationId, out _, out _);
            }
            else if (action.CanEquip && action.Container == BackpackContainer &&
                TryFindCompatibleSlot(action.EquipmentSlotType, out var slotId))
            {
                succeeded = service.TryEquipItem(action.ItemInstanceId, slotId,
                    action.EquipmentSlotType,
                    operationId, out _, out _);
            }
            else if (action.CanUse)
            {
                succeeded = service.TryUseItem(action.ItemInstanceId, operationId, out _);
            }
            SetStatus(succeeded);
            if (succeeded) selectedItemInstanceId = null;
            Refresh();
        }

        /// <summary>
        /// The button appears when the selected item is equipped, usable, or equippable from the
        /// current backpack. Its label follows the same order: Unequip, then Equip, then Use.
        /// </summary>
        private void RefreshActionButton(ExtractionRuntimeService service)
        {
            if (!actionButton) return;
            ExtractionItemActionView action = null;
            var visible = !string.IsNullOrEmpty(selectedItemInstanceId) &&
                service.TryGetItemActionView(selectedItemInstanceId, out action);
            var canEquip = visible && action.CanEquip && action.Container == BackpackContainer;
            var ready = visible && (action.IsEquipped || action.CanUse || canEquip);
            actionButton.gameObject.SetActive(ready);
            if (!ready) return;
            var text = actionButton.GetComponentInChildren<TMP_Text>(true);
            if (text) text.text = action.IsEquipped ? T("Extraction_Unequip")
                : canEquip ? T("Extraction_Equip") : T("Extraction_Use");
        }

        /// <summary>
        /// Only works during a raid. The item is dropped at the player's position, or at the world
        /// origin when there is no player, under the first loot spawner found in the scene, if any.
        /// </summary>
        private void HandleDropClicked()
        {
            if (!IsRaidScope || string.IsNullOrEmpty(selectedItemInstanceId) ||
                !ExtractionRuntimeContext.TryGetService(out var service) ||
                !service.TryGetItemActionView(selectedItemInstanceId, out var action) ||
                !action.CanDrop) return;
            var spawner = UnityEngine.Object.FindObjectOfType<ExtractionRoomLootSpawner>();
            var position = Player.Instance ? Player.Instance.transform.position : Vector3.zero;
            var succeeded = ExtractionWorldDropBridge.TryDropAt(service, action.ItemInstanceId,
                position, spawner ? spawner.transform : null, out _, out _);
            SetStatus(succeeded);
            if (succeeded) selectedItemInstanceId = null;
            Refresh();
        }

        private void RefreshDropButton(ExtractionRuntimeService service)
        {
            if (!dropButton) return;
            bool visible = IsRaidScope && !string.IsNullOrEmpty(selectedItemInstanceId) &&
                service.TryGetItemActionView(selectedItemInstanceId, out var action) && action.CanDrop;
            dropButton.gameObject.SetActive(visible);
            if (!visible) return;
            var text = dropButton.GetComponentInChildren<TMP_Text>(true);
            if (text) text.text = T("Extraction_Drop");
        }

        /// <summary>
        /// Returns the first match in equipmentViews order, whether or not that slot is occupied.
        /// With the query's slot order, a weapon gets "weapon-primary" before "weapon-secondary".
        /// </summary>
        private bool TryFindCompatibleSlot(ExtractionEquipmentSlotType slotType, out string slotId)
        {
            foreach (var slot in equipmentViews)
                if (SlotAccepts(slot.SlotId, slotType)) { slotId = slot.SlotId; return true; }
            slotId = null;
            return false;
        }

        /// <summary>
        /// Matching is by ordinal id prefix. A Card accepts "card-1" and "card-2", and any type not
        /// listed maps to an empty prefix and is rejected.
        /// </summary>
        private static bool SlotAccepts(string slotId, ExtractionEquipmentSlotType slotType)
        {
            if (string.IsNullOrEmpty(slotId)) return false;
            var prefix = slotType == ExtractionEquipmentSlotType.Weapon ? "weapon-"
                : slotType == ExtractionEquipmentSlotType.Relic ? "relic-"
                : slotType == ExtractionEquipmentSlotType.Card ? "card-" : string.Empty;
            return !string.IsNullOrEmpty(prefix) && slotId.StartsWith(prefix, StringComparison.Ordinal);
        }

        private void SetStatus(bool succeeded)
        {
            if (statusText) statusText.text = T(succeeded ? "Extraction_ActionSucceeded" : "Extraction_ActionFailed");
        }
        /// <summary>
        /// Instantiates prefab copies under the container until the pool holds count cells. It
        /// never removes cells.
        /// </summary>
        private void EnsureCellCapacity(List<ExtractionStashGridCellInfo> pool, Transform container, int count)
        {
            while (pool.Count < count) pool.Add(Instantiate(cellPrefab, container));
        }
        /// <summary>
        /// Shows the first count cells and hides the rest; a count of 0 hides them all.
        /// </summary>
        private static void SetActiveCount(List<ExtractionStashGridCellInfo> pool, int count)
        {
            for (var index = 0; index < pool.Count; index++)
                pool[index].gameObject.SetActive(index < count);
        }
        private static string T(string key) => LocalizeUIContent(key);
    }
}
