/*
 * Shows extraction inventory containers as grids of clickable cells and turns clicks, drags and
 * action buttons into calls on ExtractionRuntimeService. During a raid the main grid shows one
 * raid container. At base, the stash sits on the left and a side grid on the right shows either
 * the carried container or the base secure container. Shared selection state is read and written
 * by the click, drag, tab and action handlers: the selected item id, which container interactions
 * target, and pending confirmations. Nearly every handler ends with Refresh, which rebinds the
 * grids from fresh service views and recomputes the runtime buttons. Those buttons are cloned from
 * rotateButton once and must exist before RefreshRuntimeControls can show them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Renders the extraction inventory preview as a basic 2D grid.
    ///
    /// The panel also builds a small action bar and detail text at runtime by
    /// cloning the rotate button, so item actions work without extra prefab setup.
    /// </summary>
    public sealed class ExtractionStashGridPanel : BasePanel
    {
        public const POBPanelKey RegisteredPanelKey = POBPanelKey.ExtractionStashGridPanel;

        /// <summary>
        /// Main grid host. During a raid it shows visibleContainer; at base it always shows the
        /// stash.
        /// </summary>
        [SerializeField]
        private Transform cellContainer;

        /// <summary>
        /// Right-hand base grid. If it is unassigned, RefreshBaseGrids returns early and neither
        /// base grid is bound.
        /// </summary>
        [SerializeField]
        private Transform sideCellContainer;

        [SerializeField]
        private ExtractionStashGridCellInfo cellPrefab;

        /// <summary>
        /// Cell size and spacing feed container sizing (GridPixelSize), drop hit-testing
        /// (ResolveDragCell) and ghost placement. They must agree with how the cells are actually
        /// laid out, or drops and the ghost will not line up with the drawn cells.
        /// </summary>
        [SerializeField]
        private Vector2 cellSize = new Vector2(64f, 64f);

        [SerializeField]
        private Vector2 cellSpacing = new Vector2(4f, 4f);

        /// <summary>
        /// Used as the hit-test rect for drops and as the origin for the drag ghost. The ghost
        /// preview reads its rect directly, so it must be assigned whenever stash dragging is
        /// possible.
        /// </summary>
        [SerializeField]
        private RectTransform cellContainerRect;

        /// <summary>
        /// Optional drag preview; every use is null-checked.
        /// </summary>
        [SerializeField]
        private ExtractionStashGridGhost ghost;

        /// <summary>
        /// Besides rotating, this button is the template for every runtime-created button and the
        /// font source for runtime text. Without it, EnsureRuntimeControls creates nothing.
        /// </summary>
        [SerializeField]
        private Button rotateButton;

        [SerializeField]
        private TMPro.TMP_Text stashPaneLabel;

        [SerializeField]
        private TMPro.TMP_Text sidePaneLabel;

        /// <summary>
        /// Cell pools only grow. Cells beyond the current grid size are deactivated, not destroyed,
        /// so switching between grids of different sizes reuses instances.
        /// </summary>
        private readonly List<ExtractionStashGridCellInfo> cellPool = new List<ExtractionStashGridCellInfo>();
        private readonly List<ExtractionStashGridCellInfo> sideCellPool = new List<ExtractionStashGridCellInfo>();
        /// <summary>
        /// Which container the right-hand base grid shows. NormalizeVisibleContainer keeps it to
        /// RunCarriedContainer or BaseSecureContainer.
        /// </summary>
        private ExtractionInventoryContainerType baseSideContainer = ExtractionInventoryContainerType.RunCarriedContainer;
        /// <summary>
        /// Null or empty means nothing is selected. RefreshRuntimeControls clears it whenever the
        /// service can no longer produce an action view for it, for example after the item is moved
        /// away or destroyed.
        /// </summary>
        private string selectedItemInstanceId;
        /// <summary>
        /// Rotation to apply when the selected stash item is moved by a second click. Toggling it
        /// changes nothing in the service until TryRearrangeStashItem is called.
        /// </summary>
        private bool selectedItemRotated;
        /// <summary>
        /// Set only between the start and end of a stash drag. While it is set, Update listens for
        /// the R key and the rotate button acts on the drag instead of the selection.
        /// </summary>
        private string draggedItemInstanceId;
        private bool dragRotated;
        /// <summary>
        /// Last pointer position and camera from a drag event, cached so the R key or the rotate
        /// button can redraw the ghost without waiting for a new pointer event.
        /// </summary>
        private Vector2 lastDragScreenPoint;
        private Camera lastDragEventCamera;
        /// <summary>
        /// Container that clicks and item actions resolve against. At base this is whichever grid
        /// was last interacted with, not simply what is on screen, because both grids are visible
        /// at once.
        /// </summary>
        private ExtractionInventoryContainerType visibleContainer;
        /// <summary>
        /// Reused buffers that are cleared before each service fill, so refreshes allocate no new
        /// lists.
        /// </summary>
        private readonly List<ExtractionEquipmentSlotView> equipmentViews = new List<ExtractionEquipmentSlotView>();
        private readonly List<string> affixOptions = new List<string>();
        /// <summary>
        /// Item awaiting a second destroy click. A match with the selection turns the destructive
        /// button into a confirm.
        /// </summary>
        private string pendingDestroyItemInstanceId;
        /// <summary>
        /// Item awaiting a second affix click. Confirmation is only requested when the weapon
        /// already has affixes.
        /// </summary>
        private string pendingAffixItemInstanceId;
        /// <summary>
        /// Guards one-time creation of the runtime controls below, which stay null until
        /// EnsureRuntimeControls succeeds.
        /// </summary>
        private bool runtimeControlsInitialized;
        private TMPro.TMP_Text detailsText;
        private TMPro.TMP_Text statusText;
        private Button stashTabButton;
        private Button carryTabButton;
        private Button secureTabButton;
        private Button equipmentButton;
        private Button equipButton;
        private Button useButton;
        private Button transferButton;
        private Button destructiveButton;
        private Button enhanceButton;
        private Button forgeButton;
        private Button affixButton;

        public override bool CanRegisterPanel
        {
            get { return true; }
        }

        /// <summary>
        /// Resets all per-open interaction state so a reopened panel never carries a selection,
        /// drag or confirmation from an earlier session.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            // Runs before Refresh so that RefreshRuntimeControls finds the tab and action buttons
            // already created.
            EnsureRuntimeControls();
            // A raid opens on the raid backpack; any other route state opens on the stash.
            visibleContainer = ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid
                ? ExtractionInventoryContainerType.RaidBackpack
                : ExtractionInventoryContainerType.Stash;
            baseSideContainer = ExtractionInventoryContainerType.RunCarriedContainer;
            selectedItemInstanceId = null;
            selectedItemRotated = false;
            pendingDestroyItemInstanceId = null;
            pendingAffixItemInstanceId = null;
            draggedItemInstanceId = null;
            dragRotated = false;
            // Hides a ghost that may have stayed visible if the panel closed mid-drag.
            if (ghost != null)
            {
                ghost.SetVisible(false);
            }

            UpdateRotateButtonVisibility();
            Refresh();
        }

        /// <summary>
        /// Also builds the runtime controls here, since OnEnable can run before OnEnter.
        /// </summary>
        private void OnEnable()
        {
            EnsureRuntimeControls();
            // The listener added here is removed in OnDisable, so repeated enable cycles never
            // stack duplicate rotate handlers.
            if (rotateButton != null)
            {
                rotateButton.onClick.AddListener(HandleRotateButtonClicked);
            }

            // Redraws whenever the profile changes elsewhere, keeping the grids consistent with
            // the service state.
            ExtractionEvents.OnProfileChanged += Refresh;
        }

        private void OnDisable()
        {
            if (rotateButton != null)
            {
                rotateButton.onClick.RemoveListener(HandleRotateButtonClicked);
            }

            ExtractionEvents.OnProfileChanged -= Refresh;
        }

        private void Update()
        {
            // The R key toggles rotation only while a drag of an item that can rotate is in progress.
            if (string.IsNullOrEmpty(draggedItemInstanceId))
            {
                return;
            }

            // Keyboard.current is null when no keyboard is present, so the shortcut is simply
            // unavailable then.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null || keyboard.rKey.wasPressedThisFrame == false)
            {
                return;
            }

            // Only stash items whose definition allows rotation can toggle; the R key is ignored
            // for anything else.
            if (!CurrentRotationItemCanRotate(draggedItemInstanceId))
            {
                return;
            }

            dragRotated = !dragRotated;
            // Redraws the ghost at the cached pointer position with width and height swapped.
            RefreshDragGhostPreview();
        }

        /// <summary>
        /// A drag in progress takes priority over the selection. Rotating a selection only flips
        /// the stored flag and refreshes; the rotation reaches the service on the next click-move.
        /// </summary>
        private void HandleRotateButtonClicked()
        {
            if (!string.IsNullOrEmpty(draggedItemInstanceId))
            {
                if (!CurrentRotationItemCanRotate(draggedItemInstanceId))
                {
                    return;
                }

                dragRotated = !dragRotated;
                RefreshDragGhostPreview();
            }
            else if (!string.IsNullOrEmpty(selectedItemInstanceId))
            {
                if (!CurrentRotationItemCanRotate(selectedItemInstanceId))
                {
                    return;
                }

                selectedItemRotated = !selectedItemRotated;
                Refresh();
            }
        }

        /// <summary>
        /// Shows the rotate button only when the dragged item, or else the selected item, passes
        /// CurrentRotationItemCanRotate.
        /// </summary>
        private void UpdateRotateButtonVisibility()
        {
            if (rotateButton == null)
            {
                return;
            }

            string itemToCheck = !string.IsNullOrEmpty(draggedItemInstanceId)
                ? draggedItemInstanceId
                : selectedItemInstanceId;
            rotateButton.gameObject.SetActive(CurrentRotationItemCanRotate(itemToCheck));
        }

        /// <summary>
        /// Returns true only when every step succeeds: a non-empty id, the stash as interaction
        /// container, an available service, the item found in the stash grid view, and a definition
        /// with CanRotate. For example, an item selected in the carried grid yields false because
        /// visibleContainer is not Stash.
        /// </summary>
        private bool CurrentRotationItemCanRotate(string itemInstanceId)
        {
            if (string.IsNullOrEmpty(itemInstanceId))
            {
                return false;
            }

            if (visibleContainer != ExtractionInventoryContainerType.Stash)
            {
                return false;
            }

            ExtractionRuntimeService service;
            if (ExtractionRuntimeContext.TryGetService(out service) == false)
            {
                return false;
            }

            ExtractionItemGridView stashView;
            if (service.TryGetStashGridView(out stashView) == false)
            {
                return false;
            }

            ExtractionItemGridPlacementView placement = FindPlacementById(stashView, itemInstanceId);
            if (placement == null)
            {
                return false;
            }

            ExtractionItemDefinition definition;
            return service.TryGetItemDefinition(placement.DefinitionId, out definition)
                && definition.CanRotate;
        }

        /// <summary>
        /// Central redraw that almost every state change funnels through. It rebinds the grids from
        /// fresh service views, then updates the rotate button and the runtime controls.
        /// </summary>
        private void Refresh()
        {
            // With no prefab or container nothing is drawn, and the runtime controls are not
            // refreshed either.
            if (cellPrefab == null || cellContainer == null)
            {
                return;
            }

            bool raidPresentation = ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid;
            // Pane visibility is set before the service check, so a raid hides the base-only side
            // pane and labels even when no service is available.
            SetBasePaneVisibility(raidPresentation == false);

            ExtractionRuntimeService service;
            if (ExtractionRuntimeContext.TryGetService(out service) == false)
            {
                return;
            }

            // Normalizes before visibleContainer or baseSideContainer are read, so a route change
            // while the panel is open cannot leave an invalid container selected.
            NormalizeVisibleContainer();
            if (raidPresentation)
            {
                ExtractionItemGridView gridView;
                if (service.TryGetItemGridView(visibleContainer, out gridView) == false)
                {
                    return;
                }

                // In a raid the grid gets only a click callback; dragging and rotation are
                // stash-only.
                BindGrid(service, gridView, cellContainer, cellPool, HandleCellClicked);
                if (cellContainerRect != null)
                {
                    // Re-centres the main grid, because the base layout shifts it left.
                    cellContainerRect.anchoredPosition = Vector2.zero;
                }
            }
            else
            {
                RefreshBaseGrids(service);
            }

            // Runs after the grids are bound, so button state reflects the selection as updated by
            // this refresh.
            UpdateRotateButtonVisibility();
            RefreshRuntimeControls(service);
        }

        /// <summary>
        /// Binds the stash and side grids side by side. If either grid view is unavailable, neither
        /// is rebound.
        /// </summary>
        private void RefreshBaseGrids(ExtractionRuntimeService service)
        {
            if (sideCellContainer == null)
            {
                return;
            }

            ExtractionItemGridView stashView;
            ExtractionItemGridView sideView;
            if (service.TryGetItemGridView(ExtractionInventoryContainerType.Stash, out stashView) == false
                || service.TryGetItemGridView(baseSideContainer, out sideView) == false)
            {
                return;
            }

            // Only the stash grid gets drag callbacks; the side grid supports click selection
            // only.
            BindGrid(
                service,
                stashView,
                cellContainer,
                cellPool,
                HandleBaseStashCellClicked,
                HandleBaseStashCellBeginDrag,
                HandleCellDrag,
                HandleCellEndDrag);
            BindGrid(service, sideView, sideCellContainer, sideCellPool, HandleBaseSideCellClicked);
            if (cellContainerRect != null)
            {
                // Fixed offsets place the stash left of centre and the side grid to the right.
                cellContainerRect.anchoredPosition = new Vector2(-286f, 0f);
            }

            RectTransform sideRect = sideCellContainer as RectTransform;
            if (sideRect != null)
            {
                // Centres the side grid vertically against the stash. Example with 64-pixel cells
                // and 4-pixel spacing: a 10-row stash is 676 pixels tall and a 5-row side grid is
                // 336, giving an offset of (676 − 336) × 0.5 = 170.
                float verticalOffset = (GridPixelSize(stashView).y - GridPixelSize(sideView).y) * 0.5f;
                sideRect.anchoredPosition = new Vector2(454f, verticalOffset);
            }

            if (stashPaneLabel != null)
            {
                stashPaneLabel.text = T("Extraction_Stash");
            }

            if (sidePaneLabel != null)
            {
                // The side label follows baseSideContainer: the carry text for the carried
                // container, otherwise the secure text.
                sidePaneLabel.text = baseSideContainer == ExtractionInventoryContainerType.RunCarriedContainer
                    ? T("Extraction_CarryGrid")
                    : T("Extraction_Secure");
            }
        }

        /// <summary>
        /// Fills a pool from a grid view. Cells are addressed row-major, so cell (x, y) uses pool
        /// index y × Width + x; in an 8-wide grid, cell (3, 2) uses index 19. The optional drag
        /// callbacks are passed straight to each cell, so null means the cell has no drag
        /// behaviour.
        /// </summary>
        private void BindGrid(
            ExtractionRuntimeService service,
            ExtractionItemGridView view,
            Transform container,
            List<ExtractionStashGridCellInfo> pool,
            Action<int, int> onClicked,
            Action<int, int> onBeginDrag = null,
            Action<PointerEventData> onDragging = null,
            Action<PointerEventData> onEndDrag = null)
        {
            GridLayoutGroup layoutGroup = container.GetComponent<GridLayoutGroup>();
            if (layoutGroup != null)
            {
                // Max(1, …) keeps the layout constraint at least 1 even for a zero-width view.
                layoutGroup.constraintCount = Math.Max(1, view.Width);
            }

            RectTransform containerRect = container as RectTransform;
            if (containerRect != null)
            {
                containerRect.sizeDelta = GridPixelSize(view);
            }

            // Grows the pool first, so the row-major indexing below never runs past the end of the
            // list.
            EnsureCellCapacity(pool, container, view.Width * view.Height);
            for (int index = 0; index < pool.Count; index++)
            {
                // Deactivates surplus cells left over from a larger grid instead of destroying
                // them.
                pool[index].gameObject.SetActive(index < view.Width * view.Height);
            }

            for (int y = 0; y < view.Height; y++)
            {
                for (int x = 0; x < view.Width; x++)
                {
                    ExtractionItemGridPlacementView placement = FindPlacementAt(view, x, y);
                    // The highlight comes from the selected instance id, so every cell whose
                    // placement carries that id shows as selected.
                    bool isSelected = placement != null && placement.ItemInstanceId == selectedItemInstanceId;
                    Sprite icon = null;
                    if (placement != null)
                    {
                        // The icon stays null when resolution fails, and the cell is bound without
                        // one.
                        ExtractionItemIconResolver.TryResolve(service, placement.DefinitionId, out icon);
                    }

                    pool[y * view.Width + x].Bind(
                        x,
                        y,
                        ExtractionItemNameResolver.Resolve(service, placement?.DefinitionId),
                        placement != null,
                        isSelected,
                        onClicked,
                        onBeginDrag,
                        onDragging,
                        onEndDrag,
                        icon);
                    pool[y * view.Width + x].BindGridPresentation(placement);
                }
            }
        }

        /// <summary>
        /// Width is cells times size plus one gap between each pair of cells. Example: 8 cells at
        /// 64 pixels with 4-pixel gaps gives 8 × 64 + 7 × 4 = 540. Max(0, …) keeps an empty grid at
        /// 0 rather than subtracting a gap.
        /// </summary>
        private Vector2 GridPixelSize(ExtractionItemGridView view)
        {
            return new Vector2(
                view.Width * cellSize.x + Math.Max(0, view.Width - 1) * cellSpacing.x,
                view.Height * cellSize.y + Math.Max(0, view.Height - 1) * cellSpacing.y);
        }

        private void SetBasePaneVisibility(bool visible)
        {
            if (sideCellContainer != null)
            {
                sideCellContainer.gameObject.SetActive(visible);
            }

            if (stashPaneLabel != null)
            {
                stashPaneLabel.gameObject.SetActive(visible);
            }

            if (sidePaneLabel != null)
            {
                sidePaneLabel.gameObject.SetActive(visible);
            }
        }

        /// <summary>
        /// These wrappers retarget visibleContainer to the grid that was touched before delegating,
        /// so the shared handlers look up the correct grid view.
        /// </summary>
        private void HandleBaseStashCellClicked(int x, int y)
        {
            PrepareInteractionContainer(ExtractionInventoryContainerType.Stash);
            HandleCellClicked(x, y);
        }

        private void HandleBaseSideCellClicked(int x, int y)
        {
            PrepareInteractionContainer(baseSideContainer);
            HandleCellClicked(x, y);
        }

        private void HandleBaseStashCellBeginDrag(int x, int y)
        {
            PrepareInteractionContainer(ExtractionInventoryContainerType.Stash);
            HandleCellBeginDrag(x, y);
        }

        /// <summary>
        /// Clears the selection and pending confirmations only when the target container changes.
        /// This keeps a selection from one container from being used as a move source in another.
        /// An active drag is left alone.
        /// </summary>
        private void PrepareInteractionContainer(ExtractionInventoryContainerType container)
        {
            if (visibleContainer == container)
            {
                return;
            }

            visibleContainer = container;
            selectedItemInstanceId = null;
            selectedItemRotated = false;
            pendingDestroyItemInstanceId = null;
            pendingAffixItemInstanceId = null;
        }

        /// <summary>
        /// Resolves the click against the interaction container's grid view.
        /// </summary>
        private void HandleCellClicked(int x, int y)
        {
            ExtractionRuntimeService service;
            if (ExtractionRuntimeContext.TryGetService(out service) == false)
            {
                return;
            }

            ExtractionItemGridView view;
            if (service.TryGetItemGridView(visibleContainer, out view) == false)
            {
                return;
            }

            ExtractionItemGridPlacementView placement = FindPlacementAt(view, x, y);
            // Outside the stash, clicks only toggle selection. Clicking the selected item or an
            // empty cell clears it, and clicking another item selects that item.
            if (visibleContainer != ExtractionInventoryContainerType.Stash)
            {
                selectedItemInstanceId = placement?.ItemInstanceId == selectedItemInstanceId
                    ? null
                    : placement?.ItemInstanceId;
                pendingDestroyItemInstanceId = null;
                pendingAffixItemInstanceId = null;
                Refresh();
                return;
            }

            // First stash click selects the item and starts from its current rotation. An empty
            // cell with nothing selected changes nothing.
            if (string.IsNullOrEmpty(selectedItemInstanceId))
            {
                if (placement != null)
                {
                    selectedItemInstanceId = placement.ItemInstanceId;
                    selectedItemRotated = placement.Rotated;
                }

                Refresh();
                return;
            }

            // Clicking the selected item again cancels the pending move.
            if (placement != null && placement.ItemInstanceId == selectedItemInstanceId)
            {
                selectedItemInstanceId = null;
                selectedItemRotated = false;
                Refresh();
                return;
            }

            // Any other cell, empty or occupied, is the move target for the selected item. The
            // result is not checked; the selection is cleared either way, and the refresh shows
            // whether the item moved.
            service.TryRearrangeStashItem(selectedItemInstanceId, x, y, selectedItemRotated);
            selectedItemInstanceId = null;
            selectedItemRotated = false;
            Refresh();
        }

        /// <summary>
        /// Starts a stash drag. The ghost is shown immediately but only positioned once the first
        /// drag event supplies a pointer position.
        /// </summary>
        private void HandleCellBeginDrag(int x, int y)
        {
            if (visibleContainer != ExtractionInventoryContainerType.Stash)
            {
                return;
            }

            ExtractionRuntimeService service;
            if (ExtractionRuntimeContext.TryGetService(out service) == false)
            {
                return;
            }

            ExtractionItemGridView stashView;
            if (service.TryGetStashGridView(out stashView) == false)
            {
                return;
            }

            ExtractionItemGridPlacementView placement = FindPlacementAt(stashView, x, y);
            if (placement == null)
            {
                return;
            }

            // If the dragged item was the selection, the drag inherits any rotation toggled but
            // not yet applied; otherwise it starts from the stored rotation.
            dragRotated = placement.ItemInstanceId == selectedItemInstanceId
                ? selectedItemRotated
                : placement.Rotated;
            draggedItemInstanceId = placement.ItemInstanceId;
            // The selection is dropped, so the drag replaces any pending click-move.
            selectedItemInstanceId = null;
            selectedItemRotated = false;
            if (ghost != null)
            {
                ghost.SetVisible(true);
            }

            UpdateRotateButtonVisibility();
        }

        private void HandleCellDrag(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(draggedItemInstanceId))
            {
                return;
            }

            // Caches the pointer so rotation toggles can redraw the ghost without a new event.
            lastDragScreenPoint = eventData.position;
            lastDragEventCamera = eventData.pressEventCamera;
            RefreshDragGhostPreview();
        }

        /// <summary>
        /// Commits the drag only when the pointer resolves to a stash cell. A drop outside the grid
        /// leaves the item in place. Drag state is cleared in every case.
        /// </summary>
        private void HandleCellEndDrag(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(draggedItemInstanceId))
            {
                return;
            }

            ExtractionRuntimeService service;
            ExtractionItemGridView stashView;
            int x;
            int y;
            if (ExtractionRuntimeContext.TryGetService(out service)
                && service.TryGetStashGridView(out stashView)
                && ResolveDragCell(stashView, eventData.position, eventData.pressEventCamera, out x, out y))
            {
                // Success is not checked here; the following Refresh redraws from the service
                // state.
                service.TryRearrangeStashItem(draggedItemInstanceId, x, y, dragRotated);
            }

            draggedItemInstanceId = null;
            dragRotated = false;
            if (ghost != null)
            {
                ghost.SetVisible(false);
            }

            Refresh();
        }

        /// <summary>
        /// Positions the ghost over the hovered cell and marks it valid or invalid. The ghost is
        /// hidden when the pointer is off the grid or the dragged item or its definition cannot be
        /// found.
        /// </summary>
        private void RefreshDragGhostPreview()
        {
            if (ghost == null)
            {
                return;
            }

            ExtractionRuntimeService service;
            if (ExtractionRuntimeContext.TryGetService(out service) == false)
            {
                return;
            }

            ExtractionItemGridView stashView;
            if (service.TryGetStashGridView(out stashView) == false)
            {
                return;
            }

            int x;
            int y;
            if (ResolveDragCell(stashView, lastDragScreenPoint, lastDragEventCamera, out x, out y) == false)
            {
                ghost.SetVisible(false);
                return;
            }

            ExtractionItemGridPlacementView placement = FindPlacementById(stashView, draggedItemInstanceId);
            ExtractionItemDefinition definition;
            if (placement == null || service.TryGetItemDefinition(placement.DefinitionId, out definition) == false)
            {
                ghost.SetVisible(false);
                return;
            }

            // Rotation swaps the footprint, so a 2×3 definition previews as 3 wide and 2 tall.
            int ghostWidth = dragRotated ? definition.Height : definition.Width;
            int ghostHeight = dragRotated ? definition.Width : definition.Height;
            bool placementFits;
            bool valid = service.TryPreviewStashPlacement(
                draggedItemInstanceId,
                x,
                y,
                dragRotated,
                out placementFits);
            // Uses the container's top-left corner (xMin, yMax) as the origin that cells are
            // offset from.
            Vector2 rectMin = new Vector2(cellContainerRect.rect.xMin, cellContainerRect.rect.yMax);

            ghost.SetVisible(true);
            // The ghost counts as valid only when the preview call succeeds and it reports that
            // the placement fits. The non-short-circuit & is harmless because both values are
            // already computed.
            ghost.SetPlacement(rectMin, cellSize, cellSpacing, x, y, ghostWidth, ghostHeight, valid & placementFits);
        }

        /// <summary>
        /// Builds the tab row, text lines and action row once. The flag is set first, so a failed
        /// or partial build is not retried. Anchors are fractions of this panel's rect: the seven
        /// action buttons are each 0.12 wide with 0.01 gaps between them.
        /// </summary>
        private void EnsureRuntimeControls()
        {
            if (runtimeControlsInitialized || rotateButton == null)
            {
                return;
            }

            runtimeControlsInitialized = true;

            stashTabButton = CreateRuntimeButton("StashTabButton", new Vector2(0.12f, 0.90f), new Vector2(0.27f, 0.97f), HandleStashTab);
            carryTabButton = CreateRuntimeButton("CarryTabButton", new Vector2(0.28f, 0.90f), new Vector2(0.43f, 0.97f), HandleCarryTab);
            secureTabButton = CreateRuntimeButton("SecureTabButton", new Vector2(0.44f, 0.90f), new Vector2(0.59f, 0.97f), HandleSecureTab);
            equipmentButton = CreateRuntimeButton("EquipmentButton", new Vector2(0.60f, 0.90f), new Vector2(0.84f, 0.97f), HandleEquipmentClicked);
            detailsText = CreateRuntimeText("ItemDetails", new Vector2(0.10f, 0.28f), new Vector2(0.90f, 0.35f), 18f);
            statusText = CreateRuntimeText("ItemActionStatus", new Vector2(0.10f, 0.255f), new Vector2(0.90f, 0.285f), 15f);

            equipButton = CreateRuntimeButton("EquipActionButton", new Vector2(0.03f, 0.17f), new Vector2(0.15f, 0.25f), HandleEquipClicked);
            useButton = CreateRuntimeButton("UseActionButton", new Vector2(0.16f, 0.17f), new Vector2(0.28f, 0.25f), HandleUseClicked);
            transferButton = CreateRuntimeButton("TransferActionButton", new Vector2(0.29f, 0.17f), new Vector2(0.41f, 0.25f), HandleTransferClicked);
            destructiveButton = CreateRuntimeButton("DestructiveActionButton", new Vector2(0.42f, 0.17f), new Vector2(0.54f, 0.25f), HandleDestructiveClicked);
            enhanceButton = CreateRuntimeButton("EnhanceActionButton", new Vector2(0.55f, 0.17f), new Vector2(0.67f, 0.25f), HandleEnhanceClicked);
            forgeButton = CreateRuntimeButton("ForgeActionButton", new Vector2(0.68f, 0.17f), new Vector2(0.80f, 0.25f), HandleForgeClicked);
            affixButton = CreateRuntimeButton("AffixActionButton", new Vector2(0.81f, 0.17f), new Vector2(0.93f, 0.25f), HandleAffixClicked);
        }

        /// <summary>
        /// Clones rotateButton under this panel and stretches it to the anchor rectangle. Zero
        /// sizeDelta and anchoredPosition make it fill exactly the area between anchorMin and
        /// anchorMax.
        /// </summary>
        private Button CreateRuntimeButton(
            string objectName,
            Vector2 anchorMin,
            Vector2 anchorMax,
            Action handler)
        {
            GameObject instance = UnityEngine.Object.Instantiate(rotateButton.gameObject, transform);
            instance.name = objectName;
            RectTransform rect = instance.GetComponent<RectTransform>();
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;

            Button button = instance.GetComponent<Button>();
            // Removes the template's runtime listeners so that handler, wrapped for UnityAction,
            // is the click behaviour wired here.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => handler());
            // Forces the clone active, because the template may be hidden by
            // UpdateRotateButtonVisibility and the clone would inherit that state.
            instance.SetActive(true);
            return button;
        }

        /// <summary>
        /// Creates a stretched TextMeshPro label that borrows the rotate button's font when one is
        /// found.
        /// </summary>
        private TMPro.TMP_Text CreateRuntimeText(
            string objectName,
            Vector2 anchorMin,
            Vector2 anchorMax,
            float fontSize)
        {
            GameObject instance = new GameObject(
                objectName,
                typeof(RectTransform),
                typeof(CanvasRenderer));
            instance.transform.SetParent(transform, false);
            RectTransform rect = instance.transform as RectTransform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = Vector2.zero;
            rect.sizeDelta = Vector2.zero;

            TMPro.TextMeshProUGUI text = instance.AddComponent<TMPro.TextMeshProUGUI>();
            TMPro.TMP_Text source = rotateButton.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (source != null)
            {
                text.font = source.font;
            }

            text.fontSize = fontSize;
            // Auto-sizing shrinks long detail lines down to 12 points, never growing past the
            // requested size.
            text.enableAutoSizing = true;
            text.fontSizeMin = 12f;
            text.fontSizeMax = fontSize;
            text.alignment = TMPro.TextAlignmentOptions.Center;
            // Not a raycast target, so the text never blocks clicks on cells or buttons
            // underneath.
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Keeps the containers legal for the current route. A raid allows the backpack or raid
        /// secure container. The base allows the stash, carried or base secure container, with the
        /// side grid limited to carried or secure. Anything else falls back to the first option.
        /// </summary>
        private void NormalizeVisibleContainer()
        {
            if (ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid)
            {
                if (visibleContainer != ExtractionInventoryContainerType.RaidBackpack
                    && visibleContainer != ExtractionInventoryContainerType.RaidSecureContainer)
                {
                    visibleContainer = ExtractionInventoryContainerType.RaidBackpack;
                }

                return;
            }

            if (visibleContainer != ExtractionInventoryContainerType.Stash
                && visibleContainer != ExtractionInventoryContainerType.RunCarriedContainer
                && visibleContainer != ExtractionInventoryContainerType.BaseSecureContainer)
            {
                visibleContainer = ExtractionInventoryContainerType.Stash;
            }

            if (baseSideContainer != ExtractionInventoryContainerType.RunCarriedContainer
                && baseSideContainer != ExtractionInventoryContainerType.BaseSecureContainer)
            {
                baseSideContainer = ExtractionInventoryContainerType.RunCarriedContainer;
            }
        }

        /// <summary>
        /// Rebuilds the tab labels, item details and action buttons from the current selection.
        /// This is also where a stale selection is detected and dropped.
        /// </summary>
        private void RefreshRuntimeControls(ExtractionRuntimeService service)
        {
            EnsureRuntimeControls();
            bool raidPresentation = ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid;
            // The stash tab is always hidden; the stash is reached through the base layout or by
            // dropping side selections.
            SetButton(stashTabButton, false, string.Empty, false);
            // Tabs are interactable only when they are not already active, so the current tab
            // appears disabled. In a raid they compare against visibleContainer; at base they
            // compare against baseSideContainer.
            SetButton(carryTabButton, true,
                raidPresentation ? T("Extraction_RaidBackpack") : T("Extraction_CarryGrid"),
                raidPresentation
                    ? visibleContainer != ExtractionInventoryContainerType.RaidBackpack
                    : baseSideContainer != ExtractionInventoryContainerType.RunCarriedContainer);
            SetButton(secureTabButton, true,
                T("Extraction_Secure"),
                raidPresentation
                    ? visibleContainer != ExtractionInventoryContainerType.RaidSecureContainer
                    : baseSideContainer != ExtractionInventoryContainerType.BaseSecureContainer);

            equipmentViews.Clear();
            service.TryGetEquipmentViews(equipmentViews);
            // The label shows the equipment count and, when any exist, the first equipped item's
            // name. The button is only interactable with at least one item.
            string equipmentLabel = $"{T("Extraction_Equipment")} ({equipmentViews.Count})";
            if (equipmentViews.Count > 0)
            {
                equipmentLabel += ": " + ExtractionItemNameResolver.Resolve(
                    service,
                    equipmentViews[0].DefinitionId);
            }

            SetButton(equipmentButton, true, equipmentLabel, equipmentViews.Count > 0);

            ExtractionItemActionView action;
            // If the selection has no action view, for instance after a move, destroy or drop, all
            // selection and confirmation state resets and only the hint is shown.
            if (string.IsNullOrEmpty(selectedItemInstanceId)
                || service.TryGetItemActionView(selectedItemInstanceId, out action) == false)
            {
                selectedItemInstanceId = null;
                pendingDestroyItemInstanceId = null;
                pendingAffixItemInstanceId = null;
                if (detailsText != null)
                {
                    detailsText.text = T("Extraction_SelectItemHint");
                }

                if (statusText != null)
                {
                    statusText.text = string.Empty;
                }

                HideActionButtons();
                return;
            }

            if (detailsText != null)
            {
                string itemName = ExtractionItemNameResolver.Resolve(service, action.DefinitionId);
                detailsText.text =
                    $"{itemName}  |  {action.Container}  |  {T("Extraction_Durability")} {action.CurrentDurability}  |  "
                    + $"+{action.EnhancementLevel} / {T("Extraction_Forge")} {action.ForgeTier}  |  "
                    + $"{T("Extraction_Affix")} {action.AffixIds.Count}";
            }

            // Shown whenever equipping or unequipping is possible, and labelled by the current
            // equipped state.
            SetButton(equipButton, action.IsEquipped || action.CanEquip,
                action.IsEquipped ? T("Extraction_Unequip") : T("Extraction_Equip"),
                action.IsEquipped || action.CanEquip);
            SetButton(useButton, action.CanUse, T("Extraction_Use"), action.CanUse);

            ExtractionInventoryContainerType transferTarget;
            bool hasTransferTarget = TryGetTransferTarget(action.Container, out transferTarget);
            // Because && binds tighter than ||, the transfer is interactable when a target exists
            // and either the target is not a secure container or the item may be placed in one.
            SetButton(transferButton, hasTransferTarget,
                hasTransferTarget ? GetTransferLabel(transferTarget) : string.Empty,
                hasTransferTarget
                    && (transferTarget != ExtractionInventoryContainerType.RaidSecureContainer
                        && transferTarget != ExtractionInventoryContainerType.BaseSecureContainer
                        || action.CanPlaceInSecure));
            bool dropAllowed = raidPresentation ? action.CanDrop : action.CanDrop;
            // Raids drop without confirmation. At base the label switches to the confirm text once
            // the selected item has been armed by a first click.
            string destructiveLabel = raidPresentation
                ? T("Extraction_Drop")
                : pendingDestroyItemInstanceId == selectedItemInstanceId
                    ? T("Extraction_ConfirmDestroy")
                    : T("Extraction_Destroy");
            SetButton(destructiveButton, dropAllowed, destructiveLabel, dropAllowed);

            // Enhance, forge and affix are base-only and limited to weapon-slot items.
            bool weaponMaintenanceVisible = raidPresentation == false
                && action.EquipmentSlotType == ExtractionEquipmentSlotType.Weapon;
            SetButton(enhanceButton, weaponMaintenanceVisible, T("Extraction_Enhance"), weaponMaintenanceVisible);
            SetButton(forgeButton, weaponMaintenanceVisible, T("Extraction_Forge"), weaponMaintenanceVisible);

            affixOptions.Clear();
            // The service is only asked for affix options when the weapon controls are visible,
            // and the button needs at least one option.
            bool affixVisible = weaponMaintenanceVisible
                && service.TryGetWeaponAffixOptions(action.ItemInstanceId, affixOptions)
                && affixOptions.Count > 0;
            // The affix label only switches to confirm when the weapon already has affixes and has
            // been armed.
            string affixLabel = action.AffixIds.Count > 0
                && pendingAffixItemInstanceId == action.ItemInstanceId
                    ? T("Extraction_ConfirmAffix")
                    : T("Extraction_Affix");
            SetButton(affixButton, affixVisible, affixLabel, affixVisible);
        }

        /// <summary>
        /// Hides every action button while leaving the tab and equipment buttons untouched.
        /// </summary>
        private void HideActionButtons()
        {
            SetButton(equipButton, false, string.Empty, false);
            SetButton(useButton, false, string.Empty, false);
            SetButton(transferButton, false, string.Empty, false);
            SetButton(destructiveButton, false, string.Empty, false);
            SetButton(enhanceButton, false, string.Empty, false);
            SetButton(forgeButton, false, string.Empty, false);
            SetButton(affixButton, false, string.Empty, false);
        }

        private void HandleStashTab()
        {
            SwitchVisibleContainer(ExtractionInventoryContainerType.Stash);
        }

        /// <summary>
        /// In a raid the tabs switch the single displayed container; at base they switch what the
        /// side grid shows.
        /// </summary>
        private void HandleCarryTab()
        {
            if (ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid)
            {
                SwitchVisibleContainer(ExtractionInventoryContainerType.RaidBackpack);
                return;
            }

            SwitchBaseSideContainer(ExtractionInventoryContainerType.RunCarriedContainer);
        }

        private void HandleSecureTab()
        {
            if (ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid)
            {
                SwitchVisibleContainer(ExtractionInventoryContainerType.RaidSecureContainer);
                return;
            }

            SwitchBaseSideContainer(ExtractionInventoryContainerType.BaseSecureContainer);
        }

        /// <summary>
        /// Changing the side grid only disturbs the selection when the side grid was the
        /// interaction container. In that case interaction falls back to the stash, since the
        /// selected item belonged to the grid that is going away. A stash selection survives.
        /// </summary>
        private void SwitchBaseSideContainer(ExtractionInventoryContainerType container)
        {
            if (baseSideContainer == container)
            {
                return;
            }

            bool wasVisibleSide = visibleContainer == baseSideContainer;
            baseSideContainer = container;
            if (wasVisibleSide)
            {
                visibleContainer = ExtractionInventoryContainerType.Stash;
                selectedItemInstanceId = null;
                selectedItemRotated = false;
                pendingDestroyItemInstanceId = null;
                pendingAffixItemInstanceId = null;
            }

            Refresh();
        }

        /// <summary>
        /// Replaces the interaction container outright and cancels any selection, confirmation and
        /// drag in progress.
        /// </summary>
        private void SwitchVisibleContainer(ExtractionInventoryContainerType container)
        {
            visibleContainer = container;
            selectedItemInstanceId = null;
            selectedItemRotated = false;
            pendingDestroyItemInstanceId = null;
            pendingAffixItemInstanceId = null;
            draggedItemInstanceId = null;
            if (ghost != null)
            {
                ghost.SetVisible(false);
            }

            Refresh();
        }

        /// <summary>
        /// Cycles the selection through equipped items. With three items and the second selected,
        /// (1 + 1) % 3 = 2 picks the third; the third wraps to 0. With no equipped item selected,
        /// currentIndex −1 gives index 0. visibleContainer is not changed.
        /// </summary>
        private void HandleEquipmentClicked()
        {
            ExtractionRuntimeService service;
            if (ExtractionRuntimeContext.TryGetService(out service) == false)
            {
                return;
            }

            equipmentViews.Clear();
            if (service.TryGetEquipmentViews(equipmentViews) == false || equipmentViews.Count == 0)
            {
                return;
            }

            int currentIndex = -1;
            for (int index = 0; index < equipmentViews.Count; index++)
            {
                if (equipmentViews[index].ItemInstanceId == selectedItemInstanceId)
                {
                    currentIndex = index;
                    break;
                }
            }

            selectedItemInstanceId = equipmentViews[(currentIndex + 1) % equipmentViews.Count].ItemInstanceId;
            pendingDestroyItemInstanceId = null;
            pendingAffixItemInstanceId = null;
            Refresh();
        }

        private void HandleEquipClicked()
        {
            ExtractionRuntimeService service;
            ExtractionItemActionView action;
            if (TryGetSelectedAction(out service, out action) == false)
            {
                return;
            }

            pendingAffixItemInstanceId = null;
            // Each click gets a fresh operation id built from a new GUID in "N" form, 32 hex
            // digits without hyphens, so repeated clicks are never the same operation.
            string operationId = ExtractionOperationId.Create(
                "ui.item-equipment",
                Guid.NewGuid().ToString("N"));
            bool succeeded;
            string slotInstanceId;
            string domainResult;
            // Unequipping addresses the item by its location; equipping addresses it by instance
            // id plus a slot chosen from the slot type.
            if (action.IsEquipped)
            {
                ExtractionEquipmentTransactionResult result;
                succeeded = service.TryUnequipItem(
                    action.LocationId,
                    operationId,
                    out slotInstanceId,
                    out result);
                domainResult = result.ToString();
            }
            else
            {
                // Weapon, relic and card map to their fixed primary slot ids; any other slot type
                // sends an empty slot id.
                string requestedSlot = action.EquipmentSlotType == ExtractionEquipmentSlotType.Weapon
                    ? "weapon-primary"
                    : action.EquipmentSlotType == ExtractionEquipmentSlotType.Relic
                        ? "relic-primary"
                        : action.EquipmentSlotType == ExtractionEquipmentSlotType.Card
                            ? "card-primary"
                            : string.Empty;
                ExtractionEquipmentTransactionResult result;
                succeeded = service.TryEquipItem(
                    action.ItemInstanceId,
                    requestedSlot,
                    action.EquipmentSlotType,
                    operationId,
                    out slotInstanceId,
                    out result);
                domainResult = result.ToString();
            }

            // Success and failure both show the result enum's text after a localized prefix.
            SetStatus(succeeded, domainResult);
            Refresh();
        }

        private void HandleUseClicked()
        {
            ExtractionRuntimeService service;
            ExtractionItemActionView action;
            if (TryGetSelectedAction(out service, out action) == false)
            {
                return;
            }

            pendingAffixItemInstanceId = null;
            ExtractionItemUseResult result;
            // Uses the same per-click operation id pattern as equipping, with its own prefix.
            bool succeeded = service.TryUseItem(
                action.ItemInstanceId,
                ExtractionOperationId.Create(
                    "ui.item-use",
                    Guid.NewGuid().ToString("N")),
                out result);
            SetStatus(succeeded, result.ToString());
            Refresh();
        }

        /// <summary>
        /// Moves the selected item to the counterpart container chosen by TryGetTransferTarget,
        /// using the raid or base move depending on the route.
        /// </summary>
        private void HandleTransferClicked()
        {
            ExtractionRuntimeService service;
            ExtractionItemActionView action;
            ExtractionInventoryContainerType target;
            if (TryGetSelectedAction(out service, out action) == false
                || TryGetTransferTarget(action.Container, out target) == false)
            {
                return;
            }

            pendingAffixItemInstanceId = null;
            ExtractionItemLifecycleResult moveResult;
            bool succeeded = ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid
                ? service.TryMoveRaidCarriedItem(action.ItemInstanceId, target, out moveResult)
                : service.TryMoveBaseStoredItem(action.ItemInstanceId, target, out moveResult);
            SetStatus(succeeded, moveResult.ToString());
            if (succeeded)
            {
                // On success, interaction follows the item to its new container, so the unchanged
                // selection id still resolves and later clicks act on that grid.
                visibleContainer = target;
            }

            Refresh();
        }

        /// <summary>
        /// Raids drop immediately. The base route requires two clicks on the same item before
        /// destroying it.
        /// </summary>
        private void HandleDestructiveClicked()
        {
            ExtractionRuntimeService service;
            ExtractionItemActionView action;
            if (TryGetSelectedAction(out service, out action) == false)
            {
                return;
            }

            pendingAffixItemInstanceId = null;
            if (ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid)
            {
                ExtractionRoomLootSpawner lootSpawner = UnityEngine.Object.FindObjectOfType<ExtractionRoomLootSpawner>();
                // The drop lands at the player's position, or at the world origin when no player
                // exists. It is parented under the room loot spawner when one is found.
                Vector3 playerPosition = Player.Instance != null
                    ? Player.Instance.transform.position
                    : Vector3.zero;
                ExtractionItemLifecycleResult dropResult;
                bool succeeded = ExtractionWorldDropBridge.TryDropAt(
                    service,
                    action.ItemInstanceId,
                    playerPosition,
                    lootSpawner != null ? lootSpawner.transform : null,
                    out _,
                    out dropResult);
                SetStatus(succeeded, dropResult.ToString());
                if (succeeded)
                {
                    selectedItemInstanceId = null;
                }

                Refresh();
                return;
            }

            // The first click arms the confirmation. The hint persists through the refresh,
            // because RefreshRuntimeControls only overwrites the status text when nothing is
            // selected.
            if (pendingDestroyItemInstanceId != action.ItemInstanceId)
            {
                pendingDestroyItemInstanceId = action.ItemInstanceId;
                if (statusText != null)
                {
                    statusText.text = T("Extraction_DestroyConfirmHint");
                }

                Refresh();
                return;
            }

            // The second click on the same armed item performs the destroy. The confirmation is
            // cleared whether or not it succeeds.
            ExtractionItemLifecycleResult destroyResult;
            bool destroyed = service.TryDestroyBaseItem(action.ItemInstanceId, true, out destroyResult);
            SetStatus(destroyed, destroyResult.ToString());
            if (destroyed)
            {
                selectedItemInstanceId = null;
            }

            pendingDestroyItemInstanceId = null;
            pendingAffixItemInstanceId = null;
            Refresh();
        }

        private void HandleEnhanceClicked()
        {
            HandleWeaponGrowth(false);
        }

        private void HandleForgeClicked()
        {
            HandleWeaponGrowth(true);
        }

        /// <summary>
        /// A shared path for enhance and forge; the forge flag picks which service call runs.
        /// </summary>
        private void HandleWeaponGrowth(bool forge)
        {
            ExtractionRuntimeService service;
            ExtractionItemActionView action;
            if (TryGetSelectedAction(out service, out action) == false)
            {
                return;
            }

            pendingAffixItemInstanceId = null;
            string operationId = ExtractionOperationId.Create(
                "ui.weapon-growth",
                Guid.NewGuid().ToString("N"));
            ExtractionWeaponGrowthResult result;
            bool succeeded = forge
                ? service.TryForgeWeapon(action.ItemInstanceId, operationId, out result)
                : service.TryEnhanceWeapon(action.ItemInstanceId, operationId, out result);
            SetStatus(succeeded, result.ToString());
            Refresh();
        }

        /// <summary>
        /// Applies the first available affix option to the selected weapon. Options are fetched
        /// again here, so the click does nothing if they have run out since the last refresh.
        /// </summary>
        private void HandleAffixClicked()
        {
            ExtractionRuntimeService service;
            ExtractionItemActionView action;
            if (TryGetSelectedAction(out service, out action) == false)
            {
                return;
            }

            affixOptions.Clear();
            if (service.TryGetWeaponAffixOptions(action.ItemInstanceId, affixOptions) == false
                || affixOptions.Count == 0)
            {
                return;
            }

            bool hasExistingAffix = action.AffixIds.Count > 0;
            // A weapon that already has affixes needs a confirming second click, because the new
            // affix replaces one.
            if (hasExistingAffix && pendingAffixItemInstanceId != action.ItemInstanceId)
            {
                pendingAffixItemInstanceId = action.ItemInstanceId;
                if (statusText != null)
                {
                    statusText.text = T("Extraction_AffixConfirmHint");
                }

                Refresh();
                return;
            }

            // With existing affixes the index is 0. Without them AffixIds.Count is 0 as well, so
            // either way the call targets index 0.
            int slotIndex = hasExistingAffix ? 0 : action.AffixIds.Count;
            ExtractionWeaponGrowthResult result;
            bool succeeded = service.TryReplaceWeaponAffix(
                action.ItemInstanceId,
                slotIndex,
                affixOptions[0],
                true,
                ExtractionOperationId.Create(
                    "ui.weapon-affix",
                    Guid.NewGuid().ToString("N")),
                out result);
            pendingAffixItemInstanceId = null;
            SetStatus(succeeded, result.ToString());
            Refresh();
        }

        /// <summary>
        /// Fails when no service is available, nothing is selected, or the selection has no action
        /// view. action is null on those early failures.
        /// </summary>
        private bool TryGetSelectedAction(
            out ExtractionRuntimeService service,
            out ExtractionItemActionView action)
        {
            action = null;
            if (ExtractionRuntimeContext.TryGetService(out service) == false
                || string.IsNullOrEmpty(selectedItemInstanceId))
            {
                return false;
            }

            return service.TryGetItemActionView(selectedItemInstanceId, out action);
        }

        /// <summary>
        /// Picks the counterpart container for a transfer. In a raid, the backpack and raid secure
        /// container swap with each other; any other source fails. At base, the stash sends to
        /// whichever container the side grid shows, and the carried or base secure container sends
        /// back to the stash. For example, with the side showing the secure container, a stash item
        /// targets the secure container, while a carried item still targets the stash.
        /// </summary>
        private bool TryGetTransferTarget(
            ExtractionInventoryContainerType source,
            out ExtractionInventoryContainerType target)
        {
            if (ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid)
            {
                target = source == ExtractionInventoryContainerType.RaidBackpack
                    ? ExtractionInventoryContainerType.RaidSecureContainer
                    : ExtractionInventoryContainerType.RaidBackpack;
                return source == ExtractionInventoryContainerType.RaidBackpack
                    || source == ExtractionInventoryContainerType.RaidSecureContainer;
            }

            target = source == ExtractionInventoryContainerType.Stash
                ? baseSideContainer
                : ExtractionInventoryContainerType.Stash;
            return source == ExtractionInventoryContainerType.Stash
                || source == ExtractionInventoryContainerType.RunCarriedContainer
                || source == ExtractionInventoryContainerType.BaseSecureContainer;
        }

        /// <summary>
        /// Both secure containers share one label; unlisted targets get an empty label.
        /// </summary>
        private static string GetTransferLabel(ExtractionInventoryContainerType target)
        {
            switch (target)
            {
                case ExtractionInventoryContainerType.Stash:
                    return T("Extraction_MoveToStash");
                case ExtractionInventoryContainerType.RunCarriedContainer:
                    return T("Extraction_MoveToCarry");
                case ExtractionInventoryContainerType.BaseSecureContainer:
                    return T("Extraction_MoveToSecure");
                case ExtractionInventoryContainerType.RaidBackpack:
                    return T("Extraction_MoveToBackpack");
                case ExtractionInventoryContainerType.RaidSecureContainer:
                    return T("Extraction_MoveToSecure");
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Silently skipped until the runtime status text exists.
        /// </summary>
        private void SetStatus(bool succeeded, string domainResult)
        {
            if (statusText == null)
            {
                return;
            }

            statusText.text = succeeded
                ? T("Extraction_ActionSucceeded") + ": " + domainResult
                : T("Extraction_ActionFailed") + ": " + domainResult;
        }

        /// <summary>
        /// Visibility and interactability are set independently, so a button can be shown but
        /// disabled. The label goes to the first TMP text found in its children, inactive ones
        /// included.
        /// </summary>
        private static void SetButton(Button button, bool visible, string label, bool interactable)
        {
            if (button == null)
            {
                return;
            }

            button.gameObject.SetActive(visible);
            button.interactable = interactable;
            TMPro.TMP_Text text = button.GetComponentInChildren<TMPro.TMP_Text>(true);
            if (text != null)
            {
                text.text = label;
            }
        }

        private static string T(string key)
        {
            return ExtractionPanelTextUtility.Localize(key);
        }

        /// <summary>
        /// Converts a screen point to a cell of the given view, using the same rect, cell size and
        /// spacing as the ghost. It returns false when the point falls outside the grid.
        /// </summary>
        private bool ResolveDragCell(
            ExtractionItemGridView view,
            Vector2 screenPoint,
            Camera eventCamera,
            out int x,
            out int y)
        {
            return ExtractionGridViewUtility.TryResolveCell(
                view,
                cellContainerRect,
                screenPoint,
                eventCamera,
                cellSize,
                cellSpacing,
                out x,
                out y);
        }

        /// <summary>
        /// Linear scan returning the first placement with a matching instance id, or null when none
        /// matches.
        /// </summary>
        private static ExtractionItemGridPlacementView FindPlacementById(
            ExtractionItemGridView view,
            string itemInstanceId)
        {
            foreach (ExtractionItemGridPlacementView placement in view.Placements)
            {
                if (placement.ItemInstanceId == itemInstanceId)
                {
                    return placement;
                }
            }

            return null;
        }

        private static ExtractionItemGridPlacementView FindPlacementAt(
            ExtractionItemGridView view,
            int x,
            int y)
        {
            return ExtractionGridViewUtility.FindPlacementAt(view, x, y);
        }

        /// <summary>
        /// Only grows the pool. New cells are instantiated under the container, so as long as the
        /// container holds only pool cells, list order matches the sibling order the layout draws
        /// in. BindGrid's row-major indexing relies on that order.
        /// </summary>
        private void EnsureCellCapacity(List<ExtractionStashGridCellInfo> pool, Transform container, int count)
        {
            while (pool.Count < count)
            {
                pool.Add(UnityEngine.Object.Instantiate(cellPrefab, container));
            }
        }
    }
}
