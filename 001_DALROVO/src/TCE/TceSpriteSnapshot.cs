/*
 * Draws a single sprite. Build adds one child whose SpriteRenderer copies the sprite and the
 * sorting captured from the source, and passes it with the sprite's texture to the player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    public sealed class TceSpriteSnapshot : TceVisualSnapshot
    {
        public TceSpriteSnapshot(Matrix4x4 pose, int layer, Sprite sprite, int sortingLayerId, int sortingOrder)
            : base(pose, layer)
        {
            Sprite = sprite;
            SortingLayerId = sortingLayerId;
            SortingOrder = sortingOrder;
        }

        public Sprite Sprite { get; }
        public int SortingLayerId { get; }
        public int SortingOrder { get; }

        internal override void Build(Transform root, List<(Renderer Renderer, Texture Texture)> output)
        {
            // Without a sprite no child is made, and the player gets no renderer to tint.
            if (!Sprite)
                return;
            var renderer = CreateChild(root, "Sprite").AddComponent<SpriteRenderer>();
            renderer.sprite = Sprite;
            renderer.sortingLayerID = SortingLayerId;
            renderer.sortingOrder = SortingOrder;
            output.Add((renderer, Sprite.texture));
        }
    }
}
