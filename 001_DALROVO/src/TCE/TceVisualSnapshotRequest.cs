using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>Where to place the snapshot relative to its source, and whether to copy its texture.</summary>
    public readonly struct TceVisualSnapshotRequest
    {
        public TceVisualSnapshotRequest(Vector3 offset, Vector3 direction, bool copyMainTexture)
        {
            Offset = offset;
            Direction = direction;
            CopyMainTexture = copyMainTexture;
        }

        public Vector3 Offset { get; }
        public Vector3 Direction { get; }
        public bool CopyMainTexture { get; }
    }
}
