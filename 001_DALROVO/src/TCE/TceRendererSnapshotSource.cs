using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>
    /// Snapshots a GameObject's renderer as it is now: a sprite renderer gives a sprite snapshot,
    /// a mesh renderer a snapshot of its shared mesh (not owned). The offset is added to the
    /// position.
    /// </summary>
    public sealed class TceRendererSnapshotSource : ITcePresentationSource
    {
        private readonly GameObject target;

        public TceRendererSnapshotSource(GameObject target)
        {
            this.target = target;
        }

        public bool TryCaptureSnapshot(TceVisualSnapshotRequest request, out TceVisualSnapshot snapshot)
        {
            snapshot = null;
            if (!target)
                return false;
            var transform = target.transform;
            var pose = Matrix4x4.TRS(transform.position + request.Offset, transform.rotation, transform.lossyScale);
            var spriteRenderer = target.GetComponent<SpriteRenderer>();
            if (spriteRenderer && spriteRenderer.sprite)
            {
                snapshot = new TceSpriteSnapshot(pose, target.layer, spriteRenderer.sprite, spriteRenderer.sortingLayerID, spriteRenderer.sortingOrder);
                return true;
            }

            var filter = target.GetComponent<MeshFilter>();
            var meshRenderer = target.GetComponent<MeshRenderer>();
            if (!filter || !filter.sharedMesh || !meshRenderer)
                return false;
            snapshot = new TceMeshSnapshot(pose, target.layer, filter.sharedMesh, false)
            {
                MainTexture = request.CopyMainTexture && meshRenderer.sharedMaterial ? meshRenderer.sharedMaterial.mainTexture : null
            };
            return true;
        }
    }
}
