/*
 * Resolves pointer positions on a stash grid. TryResolveCell converts a screen point to a cell
 * using cell size, spacing and the view's dimensions. FindPlacementAt then scans placements for
 * the one covering that cell.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TelnoLio.UI;

namespace DALROVO.Extraction
{
/// <summary>货仓物品网格的鼠标落点解析。</summary>
internal static class ExtractionGridViewUtility
{
    internal static bool TryResolveCell(
        ExtractionItemGridView view,
        RectTransform containerRect,
        Vector2 screenPoint,
        Camera eventCamera,
        Vector2 cellSize,
        Vector2 cellSpacing,
        out int x,
        out int y)
    {
        x = 0;
        y = 0;
        // A missing rect returns false with both cells left at zero.
        return containerRect && ExtractionStashGridScreenMath.TryScreenPointToGridCell(
            containerRect, screenPoint, eventCamera,
            cellSize, cellSpacing, view.Width, view.Height, out x, out y);
    }

    internal static ExtractionItemGridPlacementView FindPlacementAt(
        ExtractionItemGridView view, int x, int y)
    {
        // A placement covers X to X+Width-1; X=2 with Width=2 covers columns 2 and 3. The first
        // match is returned, and null when none covers the cell.
        foreach (var placement in view.Placements)
            if (x >= placement.X && x < placement.X + placement.Width &&
                y >= placement.Y && y < placement.Y + placement.Height) return placement;
        return null;
    }
}
}
