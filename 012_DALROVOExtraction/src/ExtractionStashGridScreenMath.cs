/*
 * Maps a pointer position to a cell of a grid whose cells have one fixed size and gap and are
 * numbered from the top-left. The screen overload converts the point into the container's local
 * space with RectTransformUtility, then passes it to the local-point overload, which does the
 * bounds checks and the division.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    public static class ExtractionStashGridScreenMath
    {
        public static bool TryLocalPointToGridCell(
            Vector2 localPoint,
            Rect gridLocalRect,
            Vector2 cellSize,
            Vector2 spacing,
            int gridWidth,
            int gridHeight,
            out int x,
            out int y)
        {
            x = 0;
            y = 0;
            // A zero cell size would make the step meaningless, and an empty grid has no cells, so
            // both are rejected before any arithmetic.
            if (cellSize.x <= 0f || cellSize.y <= 0f || gridWidth <= 0 || gridHeight <= 0)
                return false;
            if (!gridLocalRect.Contains(localPoint))
                return false;

            // Each cell owns its trailing gap, so a point in the gap after a cell still maps to
            // that cell: with cell 64 and spacing 4 the step is 68, and x = 140 from the left edge
            // gives floor(2.06) = column 2.
            var step = cellSize + spacing;
            int gx = Mathf.FloorToInt((localPoint.x - gridLocalRect.xMin) / step.x);
            // Rows are counted down from the top edge (yMax), because local y grows upward in
            // Unity UI.
            int gy = Mathf.FloorToInt((gridLocalRect.yMax - localPoint.y) / step.y);
            // Needed when the rect is larger than the laid-out cells; a point past the last column
            // or row is not a cell.
            if (gx < 0 || gx >= gridWidth || gy < 0 || gy >= gridHeight)
                return false;

            x = gx;
            y = gy;
            return true;
        }

        /// <summary>
        /// Converts a screen point to grid cell using the grid container's own axis-aligned local rect.
        /// </summary>
        public static bool TryScreenPointToGridCell(
            RectTransform gridContainer,
            Vector2 screenPoint,
            Camera eventCamera,
            Vector2 cellSize,
            Vector2 spacing,
            int gridWidth,
            int gridHeight,
            out int x,
            out int y)
        {
            x = 0;
            y = 0;
            if (gridContainer == null)
                return false;

            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(gridContainer, screenPoint, eventCamera, out var localPoint))
                return false;

            return TryLocalPointToGridCell(localPoint, gridContainer.rect, cellSize, spacing, gridWidth, gridHeight, out x, out y);
        }
    }
}
