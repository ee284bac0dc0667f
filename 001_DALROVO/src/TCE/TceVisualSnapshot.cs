using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>
    /// A frozen look: a pose, a layer and what to draw. A presentation builds its renderers from
    /// it; disposing releases whatever the snapshot owns.
    /// </summary>
    public abstract class TceVisualSnapshot : IDisposable
    {
        protected TceVisualSnapshot(Matrix4x4 pose, int layer)
        {
            Pose = pose;
            Layer = layer;
        }

        public Matrix4x4 Pose { get; }
        public int Layer { get; }
        public bool IsDisposed { get; private set; }

        /// <summary>Adds the renderers of this snapshot under root and returns them with their textures.</summary>
        internal abstract void Build(Transform root, List<(Renderer Renderer, Texture Texture)> output);

        public void Dispose()
        {
            if (IsDisposed)
                return;
            IsDisposed = true;
            Release();
        }

        protected virtual void Release() { }

        /// <summary>Places the transform at the pose, keeping a mirrored axis as a negative x scale.</summary>
        internal void ApplyPose(Transform target)
        {
            Vector3 x = Pose.GetColumn(0), y = Pose.GetColumn(1), z = Pose.GetColumn(2);
            var scale = new Vector3(x.magnitude, y.magnitude, z.magnitude);
            if (Vector3.Dot(Vector3.Cross(x, y), z) < 0f)
            {
                scale.x = -scale.x;
                x = -x;
            }
            target.position = Pose.GetPosition();
            target.rotation = scale.y > 0f && scale.z > 0f ? Quaternion.LookRotation(z / scale.z, y / scale.y) : Quaternion.identity;
            target.localScale = scale;
        }

        internal GameObject CreateChild(Transform root, string name)
        {
            var child = new GameObject(name);
            child.layer = Layer;
            child.transform.SetParent(root, false);
            return child;
        }
    }
}
