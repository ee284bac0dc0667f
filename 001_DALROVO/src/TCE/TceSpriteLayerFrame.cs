using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>One sprite layer of a layered snapshot, placed relative to the snapshot's pose.</summary>
    public readonly struct TceSpriteLayerFrame
    {
        public TceSpriteLayerFrame(Sprite sprite, bool enabled, int sortingLayerId, int sortingOrder, Vector3 localPosition, Quaternion localRotation, Vector3 localScale)
        {
            Sprite = sprite;
            IsRequested = enabled;
            SortingLayerId = sortingLayerId;
            SortingOrder = sortingOrder;
            LocalPosition = localPosition;
            LocalRotation = localRotation;
            LocalScale = localScale;
        }

        public Sprite Sprite { get; }
        public bool IsRequested { get; }
        /// <summary>Drawn only when asked for and a sprite is there.</summary>
        public bool Enabled => IsRequested && Sprite;
        public int SortingLayerId { get; }
        public int SortingOrder { get; }
        public Vector3 LocalPosition { get; }
        public Quaternion LocalRotation { get; }
        public Vector3 LocalScale { get; }
    }
}
