/*
 * Keeps a mesh with its pose and layer for replay. Build adds one child holding a MeshFilter and a
 * MeshRenderer, and hands that renderer and MainTexture to the player. Release destroys the mesh
 * only when the snapshot owns it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>A mesh to redraw; an owned mesh is destroyed when the snapshot is disposed.</summary>
    public sealed class TceMeshSnapshot : TceVisualSnapshot
    {
        public TceMeshSnapshot(Matrix4x4 pose, int layer, Mesh mesh, bool ownsMesh)
            : base(pose, layer)
        {
            Mesh = mesh;
            OwnsMesh = ownsMesh;
        }

        public Mesh Mesh { get; private set; }
        public bool OwnsMesh { get; }
        public Texture MainTexture { get; set; }

        internal override void Build(Transform root, List<(Renderer Renderer, Texture Texture)> output)
        {
            // With no mesh nothing is added, so the presentation ends up with no renderers to
            // tint.
            if (!Mesh)
                return;
            var child = CreateChild(root, "Mesh");
            child.AddComponent<MeshFilter>().sharedMesh = Mesh;
            output.Add((child.AddComponent<MeshRenderer>(), MainTexture));
        }

        protected override void Release()
        {
            if (OwnsMesh && Mesh)
                Object.Destroy(Mesh);
            Mesh = null;
        }
    }
}
