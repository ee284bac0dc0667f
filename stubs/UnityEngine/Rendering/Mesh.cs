// Stand-in for Unity's engine (UnityEngine): meshes keep their vertices, triangles and UVs (nothing is
// uploaded or drawn); their bounds are computed from the vertices.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private readonly List<Vector3> vertexList = new List<Vector3>();
        private readonly Dictionary<int, int[]> triangleLists = new Dictionary<int, int[]>();
        private readonly Dictionary<int, Vector2[]> uvLists = new Dictionary<int, Vector2[]>();

        public Bounds bounds { get; set; }
        public int vertexCount => vertexList.Count;
        public Vector3[] vertices { get => vertexList.ToArray(); set { vertexList.Clear(); vertexList.AddRange(value); } }

        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }

        public void Clear()
        {
            vertexList.Clear();
            triangleLists.Clear();
            uvLists.Clear();
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) { vertexList.Clear(); vertexList.AddRange(inVertices); }
        public void SetTriangles(List<int> triangles, int submesh) => triangleLists[submesh] = triangles.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => uvLists[channel] = uvs.ToArray();

        public void RecalculateBounds()
        {
            if (vertexList.Count == 0) { bounds = default; return; }
            var b = new Bounds(vertexList[0], Vector3.zero);
            foreach (var v in vertexList) b.Encapsulate(v);
            bounds = b;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}
