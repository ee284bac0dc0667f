// Stand-in for Unity's engine (UnityEngine.Tilemaps and Grid): grids convert between world points and cells
// from their transform and cell size; no tile stands in a tilemap. Nothing is drawn.
namespace UnityEngine
{
    public class GridLayout : Behaviour
    {
        /// <summary>The Grid that lays out the cells: this one, or the one above it.</summary>
        public Grid layoutGrid => this as Grid ?? GetComponentInParent<Grid>();

        private Vector3 Pitch
        {
            get
            {
                Grid g = layoutGrid;
                return g == null ? new Vector3(1f, 1f, 0f) : g.cellSize + g.cellGap;
            }
        }

        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 local = transform.InverseTransformPoint(worldPosition), p = Pitch;
            return new Vector3Int(Cell(local.x, p.x), Cell(local.y, p.y), Cell(local.z, p.z));
        }

        private static int Cell(float v, float pitch) => pitch > 0f ? Mathf.FloorToInt(v / pitch + 1e-5f) : 0;
    }

    public class Grid : GridLayout
    {
        public Vector3 cellSize { get; set; } = new Vector3(1f, 1f, 0f);
        public Vector3 cellGap { get; set; }
    }
}

namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tile : TileBase
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }

    public class Tilemap : GridLayout
    {
        // Tiles are painted in scene assets, which don't stand here: no cell holds a tile.
        public TileBase GetTile(Vector3Int position) => null;
        public T GetTile<T>(Vector3Int position) where T : TileBase => GetTile(position) as T;
    }

    public class TilemapRenderer : Renderer { }
}
