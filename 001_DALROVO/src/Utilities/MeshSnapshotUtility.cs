/*
 * Copies a mesh's geometry into another Mesh. The target is cleared, then receives the index
 * format, vertices and each submesh's indices with their topology. Each optional channel follows
 * only when the source has data for it, and the source bounds come last. A null or destroyed
 * source or target throws ArgumentNullException.
 */
using System;
using UnityEngine;

namespace DALROVO.Utilities
{
    internal static class MeshSnapshotUtility
    {
        internal static void CopyReadableMesh(Mesh source, Mesh target)
        {
            if (!source)
            {
                throw new ArgumentNullException(nameof(source));
            }

            if (!target)
            {
                throw new ArgumentNullException(nameof(target));
            }

            target.Clear();
            // The index format is set before the vertices, so more than 65535 vertices fit when
            // the source uses 32-bit indices.
            target.indexFormat = source.indexFormat;
            target.vertices = source.vertices;
            target.subMeshCount = source.subMeshCount;
            for (var subMesh = 0; subMesh < source.subMeshCount; subMesh++)
            {
                // calculateBounds is false because the source bounds are copied at the end anyway.
                target.SetIndices(source.GetIndices(subMesh), source.GetTopology(subMesh), subMesh, calculateBounds: false);
            }

            var uvs = source.uv;
            if (uvs != null && uvs.Length > 0)
            {
                target.uv = source.uv;
            }

            var normals = source.normals;
            if (normals != null && normals.Length > 0)
            {
                target.normals = source.normals;
            }

            var tangents = source.tangents;
            if (tangents != null && tangents.Length > 0)
            {
                target.tangents = source.tangents;
            }

            var floatColors = source.colors;
            if (floatColors != null && floatColors.Length > 0)
            {
                target.colors = source.colors;
            }

            var byteColors = source.colors32;
            if (byteColors != null && byteColors.Length > 0)
            {
                target.colors32 = source.colors32;
            }

            target.bounds = source.bounds;
        }
    }
}
