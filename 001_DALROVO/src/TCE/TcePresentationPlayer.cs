/*
 * Turns a snapshot into a live presentation. It makes a root object on the snapshot's layer and
 * lets the snapshot add its renderers. Each renderer may get its own copy of the override material
 * and a forced sorting. The returned handle is attached to a runner on the root, which advances it
 * every LateUpdate.
 */
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>
    /// Builds a presentation object from a snapshot (under the given parent, or at the root) and
    /// returns the handle that fades and ends it by its clock.
    /// </summary>
    public sealed class TcePresentationPlayer
    {
        private readonly Transform parent;

        public TcePresentationPlayer(Transform parent = null)
        {
            this.parent = parent;
        }

        public TcePresentationHandle Play(TceVisualSnapshot snapshot, TcePresentationPlaybackSettings settings, ITceClock clock)
        {
            if (snapshot == null || snapshot.IsDisposed || settings == null)
                return null;
            // The root's name carries the style so presentations can be told apart in the scene.
            var root = new GameObject("TCE " + settings.Style);
            root.layer = snapshot.Layer;
            // Parented keeping its world position.
            if (parent)
                root.transform.SetParent(parent, true);
            snapshot.ApplyPose(root.transform);

            var built = new List<(Renderer Renderer, Texture Texture)>();
            snapshot.Build(root.transform, built);
            var materials = new List<Material>();
            var renderers = new List<Renderer>();
            foreach (var (renderer, texture) in built)
            {
                if (settings.MaterialOverride)
                {
                    // One copy per renderer, so the handle can tint and later destroy it without
                    // touching the override asset or the other renderers.
                    var material = new Material(settings.MaterialOverride);
                    if (settings.CopyMainTexture && texture && !string.IsNullOrEmpty(settings.MainTexturePropertyName))
                        material.SetTexture(settings.MainTexturePropertyName, texture);
                    renderer.sharedMaterial = material;
                    materials.Add(material);
                }
                if (settings.OverrideSorting)
                {
                    renderer.sortingLayerID = settings.SortingLayerId;
                    renderer.sortingOrder = settings.SortingOrder;
                }
                renderers.Add(renderer);
            }

            var handle = new TcePresentationHandle(root, snapshot, settings, clock, renderers, materials);
            root.AddComponent<TcePresentationRunner>().Handle = handle;
            // Called once at once so the first drawn frame already has the right alpha. With a
            // Duration of 0 or less, this call disposes the handle before it is returned.
            handle.Update();
            return handle;
        }

        /// <summary>Advances its handle once a frame, after gameplay moved the clock.</summary>
        private sealed class TcePresentationRunner : MonoBehaviour
        {
            public TcePresentationHandle Handle;

            private void LateUpdate() => Handle?.Update();

            /// <summary>
            /// If the root is destroyed by anything else, such as its parent being destroyed, this
            /// still releases the copied materials and the snapshot.
            /// </summary>
            private void OnDestroy() => Handle?.Dispose();
        }
    }
}
