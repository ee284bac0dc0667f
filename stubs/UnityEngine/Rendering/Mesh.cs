// Stand-in for Unity's engine (UnityEngine): meshes keep their vertex channels and the indices of each
// submesh (nothing is uploaded or drawn); their bounds are computed from the vertices. UV channels keep up
// to four components, as Unity's do.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        private Vector3[] vertexArray = new Vector3[0];
        private List<(int[] indices, MeshTopology topology)> subMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
        private readonly ValueMap<int, Vector4[]> uvChannels = new ValueMap<int, Vector4[]>();

        public Bounds bounds { get; set; }
        public IndexFormat indexFormat { get; set; }
        public bool isReadable { get; private set; } = true;
        public Vector3[] vertices { get => (Vector3[])vertexArray.Clone(); set => vertexArray = (Vector3[])value.Clone(); }
        /// <summary>
        /// Normals, tangents and colours of any length are accepted here; Unity rejects an array
        /// whose length differs from the vertex count and logs an error.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Color[] colors { get; set; } = new Color[0];
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => colors = value.Select(c => (Color)c).ToArray(); }

        public Vector2[] uv
        {
            get => uvChannels.TryGet(0, out var a) ? a.Select(v => (Vector2)v).ToArray() : new Vector2[0];
            set => uvChannels.Set(0, value.Select(v => (Vector4)v).ToArray());
        }

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count > Math.Max(0, value)) subMeshes.RemoveAt(subMeshes.Count - 1);
                while (subMeshes.Count < value) subMeshes.Add((new int[0], MeshTopology.Triangles));
            }
        }

        /// <summary>The triangles of every submesh; setting them makes one submesh of them (and the bounds anew).</summary>
        public int[] triangles
        {
            get => subMeshes.Where(s => s.topology == MeshTopology.Triangles).SelectMany(s => s.indices).ToArray();
            set { subMeshes = new List<(int[], MeshTopology)> { ((int[])value.Clone(), MeshTopology.Triangles) }; RecalculateBounds(); }
        }

        public void MarkDynamic() { }
        /// <summary>
        /// Only the flag changes here: vertices, indices and the other channels can still be read,
        /// whereas Unity frees the CPU copy and reports an error when they are read afterwards.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }

        public void Clear()
        {
            vertexArray = new Vector3[0];
            normals = new Vector3[0];
            tangents = new Vector4[0];
            colors = new Color[0];
            uvChannels.Clear();
            subMeshes = new List<(int[], MeshTopology)> { (new int[0], MeshTopology.Triangles) };
            bounds = default;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetTriangles(List<int> triangles, int submesh) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh);
        public void SetUVs(int channel, List<Vector2> uvs) => uvChannels.Set(channel, uvs.Select(v => (Vector4)v).ToArray());
        public void SetUVs(int channel, List<Vector3> uvs) => uvChannels.Set(channel, uvs.Select(v => (Vector4)v).ToArray());
        public void SetUVs(int channel, List<Vector4> uvs) => uvChannels.Set(channel, uvs.ToArray());

        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true)
        {
            if (submesh < 0 || submesh >= subMeshes.Count) throw new IndexOutOfRangeException($"Invalid submesh index {submesh}.");
            subMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }

        public int[] GetIndices(int submesh) => (int[])subMeshes[submesh].indices.Clone();
        public MeshTopology GetTopology(int submesh) => subMeshes[submesh].topology;

        /// <summary>Makes this mesh a copy of the other's channels and submeshes.</summary>
        internal void CopyFrom(Mesh other)
        {
            vertexArray = (Vector3[])other.vertexArray.Clone();
            normals = (Vector3[])other.normals.Clone();
            tangents = (Vector4[])other.tangents.Clone();
            colors = (Color[])other.colors.Clone();
            uvChannels.CopyFrom(other.uvChannels);
            subMeshes = new List<(int[], MeshTopology)>(other.subMeshes);
            indexFormat = other.indexFormat;
            bounds = other.bounds;
        }

        public void RecalculateBounds()
        {
            if (vertexArray.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertexArray[0], Vector3.zero);
            foreach (var v in vertexArray) b.Encapsulate(v);
            bounds = b;
        }
    }

    /// <summary>A renderer of a mesh deformed by bones; the stand-in poses no bones, so the bind pose is the pose.</summary>
    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }

        /// <summary>Writes the current pose into the mesh: with no bones posed, a copy of the shared mesh.</summary>
        public void BakeMesh(Mesh mesh)
        {
            mesh.Clear();
            if (sharedMesh != null) mesh.CopyFrom(sharedMesh);
        }

        internal override bool LocalBounds(out Bounds local)
        {
            local = sharedMesh != null ? sharedMesh.bounds : default;
            return sharedMesh != null;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
}
