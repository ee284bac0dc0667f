using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Borrows the screen blit feature for a shatter: sets its material and pass and turns it on,
    /// and on Dispose puts back what it found, unless someone else took the feature meanwhile.
    /// </summary>
    public sealed class ScreenShatterRenderLease : IDisposable
    {
        private readonly Blit feature;
        private readonly Material originalMaterial;
        private readonly int originalPass;
        private readonly bool originalActive;
        private bool disposed;

        public ScreenShatterRenderLease(Blit feature, Material material, int passIndex, Camera camera)
        {
            this.feature = feature;
            Material = material;
            if (!feature || feature.settings == null)
                return;
            originalMaterial = feature.settings.blitMaterial;
            originalPass = feature.settings.blitMaterialPassIndex;
            originalActive = feature.isActive;
            feature.settings.blitMaterial = material;
            feature.settings.blitMaterialPassIndex = passIndex;
            feature.SetActive(true);
        }

        public Material Material { get; }
        public bool IsOwned => !disposed && feature && feature.settings != null && feature.settings.blitMaterial == Material;

        public void Dispose()
        {
            if (disposed)
                return;
            var owned = IsOwned;
            disposed = true;
            if (!owned)
                return;
            feature.settings.blitMaterial = originalMaterial;
            feature.settings.blitMaterialPassIndex = originalPass;
            feature.SetActive(originalActive);
        }
    }
}
