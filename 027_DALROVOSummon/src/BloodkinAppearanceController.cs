/*
 * Tints a summoned character's renderers through a shared MaterialPropertyBlock and toggles an
 * optional marker object. Apply writes a profile's base and glow colors onto each live renderer
 * and sets the marker from the profile, while ResetAppearance pushes an empty block to drop those
 * overrides and hides the marker. OnDisable calls ResetAppearance so a disabled object keeps no
 * tint. Both paths create the block lazily and resolve renderers before looping.
 */
using DALROVO;
using UnityEngine;

namespace DALROVO.Summon
{
    public sealed class BloodkinAppearanceController : MonoBehaviour
    {
        [SerializeField]
        private BloodkinAppearanceProfile defaultProfile = new BloodkinAppearanceProfile();
        [SerializeField]
        private Renderer[] renderers;
        [SerializeField]
        private GameObject bloodkinMarker;
        [SerializeField]
        private bool applyDefaultOnEnable;
        /// <summary>
        /// Created on first use by Apply or ResetAppearance, then reused across every renderer and
        /// call.
        /// </summary>
        private MaterialPropertyBlock propertyBlock;

        private void OnEnable()
        {
            if (applyDefaultOnEnable)
            {
                Apply(defaultProfile);
            }
        }

        public void Apply(BloodkinAppearanceProfile profile)
        {
            if (profile == null)
            {
                return;
            }
            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }
            ResolveRenderers();
            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (!renderer)
                {
                    continue;
                }
                // Reading the renderer's current block first keeps any other overrides it already
                // carries, so only the two colors change.
                renderer.GetPropertyBlock(propertyBlock);
                propertyBlock.SetColor(ShaderID.BaseColor, profile.BaseTint);
                propertyBlock.SetColor(ShaderID.GlowColor, profile.GlowTint);
                renderer.SetPropertyBlock(propertyBlock);
                // Cleared so this renderer's values are not left in the block for the next
                // iteration.
                propertyBlock.Clear();
            }
            if (bloodkinMarker)
            {
                bloodkinMarker.SetActive(profile.ShowBloodkinMarker);
            }
        }

        private void OnDisable()
        {
            ResetAppearance();
        }

        public void ResetAppearance()
        {
            if (propertyBlock == null)
            {
                propertyBlock = new MaterialPropertyBlock();
            }
            ResolveRenderers();
            // An empty block removes the per-renderer overrides, so each renderer falls back to
            // its material's own values.
            propertyBlock.Clear();
            for (int i = 0; i < renderers.Length; i++)
            {
                if (renderers[i])
                {
                    renderers[i].SetPropertyBlock(propertyBlock);
                }
            }
            if (bloodkinMarker)
            {
                bloodkinMarker.SetActive(false);
            }
        }

        private void ResolveRenderers()
        {
            // Child renderers, inactive ones included, are used only when none are assigned; a
            // non-empty array is kept as is, and destroyed entries are skipped by the loops.
            if (renderers == null || renderers.Length == 0)
            {
                renderers = GetComponentsInChildren<Renderer>(true);
            }
        }
    }
}
