using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Where an item lies in a grid. Width and Height are the occupied size, already swapped
    /// when the item is rotated.
    /// </summary>
    [Serializable]
    public sealed class ExtractionItemPlacement
    {
        public string ItemInstanceId;
        public string DefinitionId;
        public int X;
        public int Y;
        public int Width;
        public int Height;
        public bool Rotated;

        public ExtractionItemPlacement()
        {
        }

        public ExtractionItemPlacement(string itemInstanceId, int x, int y, int width, int height, bool rotated)
        {
            ItemInstanceId = itemInstanceId;
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Rotated = rotated;
        }

        public bool Contains(int x, int y)
        {
            return x >= X && x < X + Width && y >= Y && y < Y + Height;
        }
    }
}
