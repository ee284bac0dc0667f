/*
 * Captures a visual snapshot of a Core for TCE presentations. A core drawn by a SpriteRenderer
 * yields a TceSpriteSnapshot that uses the sprite chosen by POBAssetsUtilities, placed at a point
 * found by the Movement component. Any other renderer is passed to TceRendererSnapshotSource with
 * the x offset mirrored by facing direction. A mesh snapshot that lacks a texture gets one taken
 * from the core's material.
 */
using UnityEngine;
using DALROVO.CoreSystem;
using TelnoLio.TCE.Presentation;

namespace DALROVO
{
    /// <summary>
    /// POB-side ITcePresentationSource wrapper that keeps source-layer TCE files unchanged.
    /// </summary>
    public sealed class POBTcePresentationSource : ITcePresentationSource
    {
        private readonly Core core;
        /// <summary>
        /// When null, the snapshot uses the captured renderer's own layer.
        /// </summary>
        private readonly int? layerOverride;

        public POBTcePresentationSource(Core core, int? layerOverride = null)
        {
            this.core = core;
            this.layerOverride = layerOverride;
        }

        public bool TryCaptureSnapshot(
            TceVisualSnapshotRequest request,
            out TceVisualSnapshot snapshot)
        {
            snapshot = null;
            // Fails with a null snapshot if the core or its root renderer has been destroyed.
            if (!core || !core.RootRenderer)
                return false;

            if (core.RootRenderer is SpriteRenderer spriteRenderer)
                return TryCaptureSprite(spriteRenderer, request, out snapshot);

            return TryCaptureRenderer(request, out snapshot);
        }

        private bool TryCaptureSprite(
            SpriteRenderer renderer,
            TceVisualSnapshotRequest request,
            out TceVisualSnapshot snapshot)
        {
            snapshot = null;
            var sprite = POBAssetsUtilities.GetAppropriateSprite(core);
            if (!renderer || !sprite)
                return false;

            var movement = core.GetCoreComponent<Movement>();
            // The sprite path needs Movement to place the pivot, so a core without it cannot be
            // captured this way.
            if (movement == null)
                return false;

            var pivot = movement.FindRelativePoint(request.Offset);
            // Uses no rotation and copies the core's local scale, so the snapshot keeps the core's
            // size.
            var pose = Matrix4x4.TRS(pivot, Quaternion.identity, core.transform.localScale);
            snapshot = new TceSpriteSnapshot(
                pose,
                layerOverride ?? renderer.gameObject.layer,
                sprite,
                renderer.sortingLayerID,
                renderer.sortingOrder);
            return true;
        }

        private bool TryCaptureRenderer(
            TceVisualSnapshotRequest request,
            out TceVisualSnapshot snapshot)
        {
            var rendererSource = new TceRendererSnapshotSource(core.RootRenderer.gameObject);
            var offset = request.Offset;
            var movement = core.GetCoreComponent<Movement>();
            // Mirrors the offset by facing direction: (0.5, 0) facing -1 becomes (-0.5, 0).
            // Without Movement the offset is left unchanged.
            if (movement != null)
                offset.x *= movement.FacingDirection;

            var rendererRequest = new TceVisualSnapshotRequest(
                offset,
                request.Direction,
                request.CopyMainTexture);
            if (!rendererSource.TryCaptureSnapshot(rendererRequest, out snapshot))
                return false;

            if (snapshot is TceMeshSnapshot meshSnapshot && !meshSnapshot.MainTexture)
                meshSnapshot.MainTexture = TryResolveMainTexture(core.RootRenderer.sharedMaterial);

            return true;
        }

        private static Texture TryResolveMainTexture(Material material)
        {
            if (!material)
                return null;

            // Tries MainTex first, then BaseTex, and returns null if the material has neither
            // property.
            if (material.HasProperty(ShaderID.MainTex))
                return material.GetTexture(ShaderID.MainTex);

            return material.HasProperty(ShaderID.BaseTex)
                ? material.GetTexture(ShaderID.BaseTex)
                : null;
        }
    }

}
