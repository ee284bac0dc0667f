/*
 * Shows the recovery holding grid as pooled cells and lets the player move held items into the
 * stash by clicking or dragging. Each view is read fresh from the runtime service: on entering the
 * panel, on each profile change while enabled, and after each attempted move. A drag remembers the
 * item's instance id at its start and shows a one-cell ghost over the cell under the pointer. On
 * release, it promotes the item only when the pointer ends over a grid cell.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using DALROVO;
using TALVOLIX.ConfigPipeline.Runtime;

namespace DALROVO.Extraction
{
    public sealed class ExtractionRecoveryPanel : BasePanel
    {
        /// <summary>
        /// Hides the inherited member of the same name with this panel's key.
        /// </summary>
        public new const POBPanelKey RegisteredPanelKey = POBPanelKey.ExtractionRecoveryPanel;

        [SerializeField] Transform cellContainer;
        [SerializeField] ExtractionStashGridCellInfo cellPrefab;
        [SerializeField] Vector2 cellSize = new Vector2(64f, 64f);
        [SerializeField] Vector2 cellSpacing = new Vector2(4f, 4f);
        [SerializeField] RectTransform cellContainerRect;
        [SerializeField] ExtractionStashGridGhost ghost;

        /// <summary>
        /// Cells are only ever added, one per grid slot, and are reused across refreshes.
        /// </summary>
        private readonly List<ExtractionStashGridCellInfo> cellPool = new List<ExtractionStashGridCellInfo>();
        /// <summary>
        /// Instance id of the dragged item, or null when no drag is in progress; the drag and
        /// end-drag handlers do nothing while it is empty.
        /// </summary>
        private string draggedItemInstanceId;

        public override bool CanRegisterPanel => true;

        public override void OnEnter()
        {
            base.OnEnter();
            // Entering resets any drag left over from a previous visit.
            draggedItemInstanceId = null;
            ghost?.SetVisible(false);
            Refresh();
        }

        private void OnEnable()
        {
            // Refresh listens to profile changes only while this object is enabled.
            ExtractionEvents.OnProfileChanged += Refresh;
        }

        private void OnDisable()
        {
            ExtractionEvents.OnProfileChanged -= Refresh;
        }

        /// <summary>
        /// Silently skips when the prefab or container is unassigned, no service exists, or there
        /// is no holding grid.
        /// </summary>
        private void Refresh()
        {
            if (cellPrefab == null || cellContainer == null)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            if (!service.TryGetRecoveryHoldingGridView(out ExtractionItemGridView view))
            {
                return;
            }

            // Grows the pool to Width × Height cells, e.g. 64 for an 8 × 8 grid.
            EnsureCellCapacity(view.Width * view.Height);

            for (int y = 0; y < view.Height; y++)
            {
                for (int x = 0; x < view.Width; x++)
                {
                    // Empty slots get a null placement, no icon, and a name resolved from a null
                    // definition id.
                    ExtractionItemGridPlacementView placement = FindPlacementAt(view, x, y);
                    Sprite icon = null;
                    if (placement != null)
                    {
                        ExtractionItemIconResolver.TryResolve(service, placement.DefinitionId, out icon);
                    }

                    // Cells are stored row-major: slot (x, y) uses index y * Width + x, so in a
                    // grid 5 wide, (2, 3) is index 17.
                    cellPool[y * view.Width + x].Bind(
                        x,
                        y,
                        ExtractionItemNameResolver.Resolve(service, placement?.DefinitionId),
                        placement != null,
                        false,
                        HandleCellClicked,
                        HandleCellBeginDrag,
                        HandleCellDrag,
                        HandleCellEndDrag,
                        icon);
                    cellPool[y * view.Width + x].BindGridPresentation(placement);
                }
            }
        }

        /// <summary>
        /// Looks up the item under the clicked slot from a fresh view and does nothing on an empty
        /// slot. The promotion result is ignored, and the grid is refreshed either way.
        /// </summary>
        private void HandleCellClicked(int x, int y)
        {
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            if (!service.TryGetRecoveryHoldingGridView(out ExtractionItemGridView view))
            {
                return;
            }

            ExtractionItemGridPlacementView placement = FindPlacementAt(view, x, y);
            if (placement == null)
            {
                return;
            }

            /* 取回面板只消费持有仓物品，放置目标仍由已有 stash 手动入口负责。 */
            service.TryPromoteHoldingItemToStash(placement.ItemInstanceId);
            Refresh();
        }

        /// <summary>
        /// A drag starts only when the pressed slot holds an item.
        /// </summary>
        private void HandleCellBeginDrag(int x, int y)
        {
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            if (!service.TryGetRecoveryHoldingGridView(out ExtractionItemGridView view))
            {
                return;
            }

            ExtractionItemGridPlacementView placement = FindPlacementAt(view, x, y);
            if (placement == null)
            {
                return;
            }

            draggedItemInstanceId = placement.ItemInstanceId;
            ghost?.SetVisible(true);
        }

        /// <summary>
        /// Hides the ghost while the pointer is off the grid. Otherwise it snaps the ghost to the
        /// hovered cell at a one-by-one size, measured from the container's top-left corner (xMin,
        /// yMax).
        /// </summary>
        private void HandleCellDrag(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(draggedItemInstanceId))
            {
                return;
            }

            if (ghost == null)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            if (!service.TryGetRecoveryHoldingGridView(out ExtractionItemGridView view))
            {
                return;
            }

            if (!ResolveDragCell(view, eventData.position, eventData.pressEventCamera, out int cellX, out int cellY))
            {
                ghost.SetVisible(false);
                return;
            }

            Vector2 origin = new Vector2(
                cellContainerRect.rect.xMin,
                cellContainerRect.rect.yMax);

            ghost.SetVisible(true);
            ghost.SetPlacement(origin, cellSize, cellSpacing, cellX, cellY, 1, 1, true);
        }

        private void HandleCellEndDrag(PointerEventData eventData)
        {
            if (string.IsNullOrEmpty(draggedItemInstanceId))
            {
                return;
            }

            /* 释放点落在格子上时尝试取回，其余情况仅取消拖拽不修改数据。 */
            if (ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service) &&
                service.TryGetRecoveryHoldingGridView(out ExtractionItemGridView view) &&
                ResolveDragCell(view, eventData.position, eventData.pressEventCamera, out _, out _))
            {
                /* Recovery panel only promotes the held item. */
                service.TryPromoteHoldingItemToStash(draggedItemInstanceId);
            }

            // Drag state and ghost are cleared and the grid redrawn whether or not the promotion
            // happened.
            draggedItemInstanceId = null;
            ghost?.SetVisible(false);
            Refresh();
        }

        /// <summary>
        /// Converts a screen point to a cell using the same cell size and spacing the ghost uses,
        /// so both agree on which cell is hit.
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

        private static ExtractionItemGridPlacementView FindPlacementAt(ExtractionItemGridView view, int x, int y)
        {
            return ExtractionGridViewUtility.FindPlacementAt(view, x, y);
        }

        /// <summary>
        /// Instantiates only the missing cells under the container; the pool never shrinks.
        /// </summary>
        private void EnsureCellCapacity(int count)
        {
            while (cellPool.Count < count)
            {
                cellPool.Add(Instantiate(cellPrefab, cellContainer));
            }
        }
    }
}
