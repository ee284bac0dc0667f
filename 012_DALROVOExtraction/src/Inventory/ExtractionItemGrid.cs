using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A rectangular item grid (stash, backpack, secure container). Items take the cells of their
    /// definition's size, swapped when rotated; no two items share a cell and each item lies in the
    /// grid at most once. Free slots are searched row by row from the top left.
    /// </summary>
    [Serializable]
    public sealed class ExtractionItemGrid
    {
        public int Width;
        public int Height;
        public List<ExtractionItemPlacement> Placements = new List<ExtractionItemPlacement>();

        public ExtractionItemGrid()
        {
        }

        public ExtractionItemGrid(int width, int height)
        {
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
        }

        /// <summary>
        /// The area lies inside the grid and no placed item covers any of its cells.
        /// </summary>
        public bool CanPlace(int x, int y, int width, int height)
        {
            if (width <= 0 || height <= 0 || x < 0 || y < 0 || x + width > Width || y + height > Height)
            {
                return false;
            }

            foreach (ExtractionItemPlacement placement in Placements)
            {
                if (placement != null &&
                    x < placement.X + placement.Width && placement.X < x + width &&
                    y < placement.Y + placement.Height && placement.Y < y + height)
                {
                    return false;
                }
            }

            return true;
        }

        public bool TryPlace(ExtractionItemInstance item, ExtractionItemDefinition definition, int x, int y, bool rotated)
        {
            if (item == null || definition == null || string.IsNullOrEmpty(item.InstanceId) ||
                (rotated && !definition.CanRotate) || TryGetPlacement(item.InstanceId, out _))
            {
                return false;
            }

            int width = rotated ? definition.Height : definition.Width;
            int height = rotated ? definition.Width : definition.Height;
            if (!CanPlace(x, y, width, height))
            {
                return false;
            }

            Placements.Add(new ExtractionItemPlacement
            {
                ItemInstanceId = item.InstanceId,
                DefinitionId = item.DefinitionId,
                X = x,
                Y = y,
                Width = width,
                Height = height,
                Rotated = rotated
            });
            return true;
        }

        public bool TryRemove(string itemInstanceId)
        {
            return Placements.RemoveAll(p => p != null && p.ItemInstanceId == itemInstanceId) > 0;
        }

        public bool TryGetPlacement(string itemInstanceId, out ExtractionItemPlacement placement)
        {
            placement = Placements.Find(p => p != null && p.ItemInstanceId == itemInstanceId);
            return placement != null;
        }

        public bool TryGetPlacementAt(int x, int y, out ExtractionItemPlacement placement)
        {
            placement = Placements.Find(p => p != null && p.Contains(x, y));
            return placement != null;
        }

        public bool TryFindFreeSlot(int width, int height, out int x, out int y)
        {
            for (y = 0; y + height <= Height; y++)
            {
                for (x = 0; x + width <= Width; x++)
                {
                    if (CanPlace(x, y, width, height))
                    {
                        return true;
                    }
                }
            }

            x = -1;
            y = -1;
            return false;
        }

        /// <summary>
        /// Tries the upright size first, then the rotated size when the item may rotate.
        /// </summary>
        public bool TryFindFreeSlotWithRotation(int width, int height, bool canRotate, out int x, out int y, out bool rotated)
        {
            rotated = false;
            if (TryFindFreeSlot(width, height, out x, out y))
            {
                return true;
            }

            rotated = canRotate && width != height && TryFindFreeSlot(height, width, out x, out y);
            return rotated;
        }
    }
}
