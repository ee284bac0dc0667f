/*
 * Draws a layered snapshot. Build adds one sprite child per enabled layer, set to the layer's
 * local pose and sorting, and passes each renderer with its sprite's texture to the player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    public sealed class TceSpriteLayerSnapshot : TceVisualSnapshot
    {
        public TceSpriteLayerSnapshot(Matrix4x4 pose, int layer, TceSpriteLayerFrame[] layers)
            : base(pose, layer)
        {
            // A null array becomes an empty one, so Build then adds nothing.
            Layers = layers ?? new TceSpriteLayerFrame[0];
        }

        public IReadOnlyList<TceSpriteLayerFrame> Layers { get; }

        internal override void Build(Transform root, List<(Renderer Renderer, Texture Texture)> output)
        {
            for (var i = 0; i < Layers.Count; i++)
            {
                var frame = Layers[i];
                // A layer that was not asked for, or has no sprite, gets no child.
                if (!frame.Enabled)
                    continue;
                // The child's name keeps the index in the full array, so skipped layers leave gaps
                // in the numbering.
                var child = CreateChild(root, "Layer " + i);
                child.transform.localPosition = frame.LocalPosition;
                child.transform.localRotation = frame.LocalRotation;
                child.transform.localScale = frame.LocalScale;
                var renderer = child.AddComponent<SpriteRenderer>();
                renderer.sprite = frame.Sprite;
                renderer.sortingLayerID = frame.SortingLayerId;
                renderer.sortingOrder = frame.SortingOrder;
                output.Add((renderer, frame.Sprite.texture));
            }
        }
    }
}
