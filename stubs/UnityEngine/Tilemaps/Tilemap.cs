// Stand-in for Unity's engine (UnityEngine.Tilemaps): a tilemap converts world points to cells by its
// transform; no tile stands in it. Nothing is drawn.
namespace UnityEngine.Tilemaps
{
    public abstract class TileBase : ScriptableObject { }

    public class Tilemap : Behaviour
    {
        // Scene grids and their cell sizes don't stand here: cells are Unity's default 1 x 1 units.
        public Vector3Int WorldToCell(Vector3 worldPosition)
        {
            Vector3 local = transform.InverseTransformPoint(worldPosition);
            return new Vector3Int(Mathf.FloorToInt(local.x + 1e-5f), Mathf.FloorToInt(local.y + 1e-5f), 0);
        }

        // Tiles are painted in scene assets, which don't stand here: no cell holds a tile.
        public TileBase GetTile(Vector3Int position) => null;
    }

    public class TilemapRenderer : Renderer { }
}
