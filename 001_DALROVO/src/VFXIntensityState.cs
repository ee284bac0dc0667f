/*
 * Multiplies the alpha of particle start colors, particle renderer colors and sprite colors. The
 * multiplier always applies to the alpha each target had when first touched, so applying 0.5 twice
 * still gives half the original rather than a quarter. The Apply methods fill per-target baseline
 * dictionaries lazily. Renderer changes go through MaterialPropertyBlocks, so the materials
 * themselves are not edited. RestoreAll writes every baseline back, registered descendant states
 * first, then forgets them; it runs whenever this component is disabled.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// ExecuteAlways lets OnDisable fire in edit mode as well, so alpha changes made while editing
    /// are undone the same way as in play mode.
    /// </summary>
    [DisallowMultipleComponent]
    [ExecuteAlways]
    [AddComponentMenu("")]
    public sealed class VFXIntensityState : MonoBehaviour
    {
        /// <summary>
        /// A key present in any of these dictionaries means its original alpha is stored and its
        /// current alpha may be scaled.
        /// </summary>
        private readonly Dictionary<ParticleSystem, ParticleAlphaBaseline> particleBaselines = new Dictionary<ParticleSystem, ParticleAlphaBaseline>();
        private readonly Dictionary<ParticleSystemRenderer, RendererAlphaBaseline> rendererBaselines = new Dictionary<ParticleSystemRenderer, RendererAlphaBaseline>();
        private readonly Dictionary<SpriteRenderer, float> spriteBaselines = new Dictionary<SpriteRenderer, float>();
        /// <summary>
        /// States on other objects that RestoreAll also restores, provided they still sit under
        /// this transform.
        /// </summary>
        private readonly HashSet<VFXIntensityState> dependentStates = new HashSet<VFXIntensityState>();
        private MaterialPropertyBlock rendererWorkingBlock;

        private void OnDisable()
        {
            RestoreAll();
        }

        /// <summary>
        /// Null states and this state itself are ignored, which keeps RestoreAll from recursing
        /// into itself directly.
        /// </summary>
        internal void RegisterDependentState(VFXIntensityState state)
        {
            if (state && state != this)
            {
                dependentStates.Add(state);
            }
        }

        /// <summary>
        /// Dependents are restored first, then this state's renderers, particles and sprites. Every
        /// collection is then cleared, so the next Apply recaptures baselines from the restored
        /// values, and dependents must register again.
        /// </summary>
        private void RestoreAll()
        {
            foreach (VFXIntensityState dependentState in dependentStates)
            {
                // A dependent moved out from under this transform is skipped but still dropped
                // from the set below.
                if (dependentState && dependentState.transform.IsChildOf(transform))
                {
                    dependentState.RestoreAll();
                }
            }

            foreach (KeyValuePair<ParticleSystemRenderer, RendererAlphaBaseline> pair in rendererBaselines)
            {
                pair.Value.Restore(pair.Key);
            }

            foreach (KeyValuePair<ParticleSystem, ParticleAlphaBaseline> pair in particleBaselines)
            {
                RestoreParticleAlpha(pair.Key, pair.Value);
            }

            foreach (KeyValuePair<SpriteRenderer, float> pair in spriteBaselines)
            {
                // Destroyed sprite renderers are skipped; their entries go away with the Clear
                // calls.
                if (pair.Key)
                {
                    Color color = pair.Key.color;
                    color.a = pair.Value;
                    pair.Key.color = color;
                }
            }

            particleBaselines.Clear();
            rendererBaselines.Clear();
            spriteBaselines.Clear();
            dependentStates.Clear();
        }

        /// <summary>
        /// Sets the alpha of color property propertyId in the renderer's property block to base
        /// alpha times multiplier: a base of 0.8 with multiplier 0.5 puts 0.4 in the block. A
        /// baseline is recaptured when the renderer is new or its material or property id has
        /// changed.
        /// </summary>
        internal void ApplyRendererAlpha(ParticleSystemRenderer renderer, Material material, int propertyId, float multiplier)
        {
            if (!renderer || !material)
            {
                return;
            }

            if (!rendererBaselines.TryGetValue(renderer, out RendererAlphaBaseline baseline) || !baseline.Matches(material, propertyId))
            {
                // The old baseline, if any, is restored before recapturing, so the new capture
                // reads the renderer's original block instead of a scaled one.
                baseline?.Restore(renderer);
                baseline = RendererAlphaBaseline.Capture(renderer, material, propertyId);
                rendererBaselines[renderer] = baseline;
            }

            if (rendererWorkingBlock == null)
            {
                rendererWorkingBlock = new MaterialPropertyBlock();
            }

            // The shared block is cleared before reading so nothing from a previous renderer
            // carries over into this one.
            rendererWorkingBlock.Clear();
            renderer.GetPropertyBlock(rendererWorkingBlock);

            // RGB comes from the block when it already sets this property, otherwise from the
            // material. Only alpha is replaced, and the other properties read from the block are
            // written back unchanged.
            Color color = rendererWorkingBlock.HasProperty(propertyId)
                ? rendererWorkingBlock.GetColor(propertyId)
                : material.GetColor(propertyId);
            color.a = baseline.GetBaseAlpha(material) * multiplier;
            rendererWorkingBlock.SetColor(propertyId, color);
            renderer.SetPropertyBlock(rendererWorkingBlock);
        }

        /// <summary>
        /// Removing the entry makes the next ApplyRendererAlpha capture a fresh baseline.
        /// </summary>
        internal void RestoreRendererAlpha(ParticleSystemRenderer renderer)
        {
            if (!renderer || !rendererBaselines.TryGetValue(renderer, out RendererAlphaBaseline baseline))
            {
                return;
            }

            baseline.Restore(renderer);
            rendererBaselines.Remove(renderer);
        }

        /// <summary>
        /// A baseline is recaptured when the start color's gradient mode changes, since the stored
        /// alphas belong to one mode only. Example in Color mode: a base alpha of 0.6 with
        /// multiplier 0.5 gives 0.3, and multiplier 1 returns it to 0.6.
        /// </summary>
        internal void ApplyParticleAlpha(ParticleSystem particleSystem, float multiplier)
        {
            ParticleSystem.MainModule main = particleSystem.main;
            ParticleSystem.MinMaxGradient current = main.startColor;
            if (!particleBaselines.TryGetValue(particleSystem, out ParticleAlphaBaseline baseline) || baseline.Mode != current.mode)
            {
                baseline = ParticleAlphaBaseline.Capture(current);
                particleBaselines[particleSystem] = baseline;
            }

            main.startColor = baseline.Scale(current, multiplier);
        }

        /// <summary>
        /// Restores the alpha but keeps the baseline entry, so later Apply calls keep scaling from
        /// the same original values.
        /// </summary>
        internal void RestoreParticleAlpha(ParticleSystem particleSystem)
        {
            if (particleBaselines.TryGetValue(particleSystem, out ParticleAlphaBaseline baseline))
            {
                RestoreParticleAlpha(particleSystem, baseline);
            }
        }

        private static void RestoreParticleAlpha(ParticleSystem particleSystem, ParticleAlphaBaseline baseline)
        {
            if (!particleSystem)
            {
                return;
            }

            ParticleSystem.MainModule main = particleSystem.main;
            // Scaling by 1 writes the stored alphas back while keeping the current colors.
            main.startColor = baseline.Scale(main.startColor, 1f);
        }

        internal void ApplySpriteAlpha(SpriteRenderer spriteRenderer, float multiplier)
        {
            if (!spriteRenderer)
            {
                return;
            }

            // The base alpha is captured once per sprite, and alpha changes made by other code
            // afterwards are overwritten with base times multiplier.
            if (!spriteBaselines.TryGetValue(spriteRenderer, out float baseAlpha))
            {
                baseAlpha = spriteRenderer.color.a;
                spriteBaselines[spriteRenderer] = baseAlpha;
            }

            Color color = spriteRenderer.color;
            color.a = baseAlpha * multiplier;
            spriteRenderer.color = color;
        }

        /// <summary>
        /// Snapshot of a renderer's property block, taken the first time a material and property
        /// pair is scaled. It serves as the alpha source and is also used to put the block back.
        /// </summary>
        private sealed class RendererAlphaBaseline
        {
            private readonly Material material;
            private readonly int propertyId;
            private readonly MaterialPropertyBlock originalBlock;
            private readonly bool originalBlockHasColor;
            private readonly float originalBlockAlpha;

            private RendererAlphaBaseline(Material material, int propertyId, MaterialPropertyBlock originalBlock, bool originalBlockHasColor, float originalBlockAlpha)
            {
                this.material = material;
                this.propertyId = propertyId;
                this.originalBlock = originalBlock;
                this.originalBlockHasColor = originalBlockHasColor;
                this.originalBlockAlpha = originalBlockAlpha;
            }

            public static RendererAlphaBaseline Capture(ParticleSystemRenderer renderer, Material material, int propertyId)
            {
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                renderer.GetPropertyBlock(block);
                bool hasColor = block.HasProperty(propertyId);
                float alpha = hasColor ? block.GetColor(propertyId).a : material.GetColor(propertyId).a;
                return new RendererAlphaBaseline(material, propertyId, block, hasColor, alpha);
            }

            public bool Matches(Material currentMaterial, int currentPropertyId)
            {
                return material == currentMaterial && propertyId == currentPropertyId;
            }

            public float GetBaseAlpha(Material currentMaterial)
            {
                // When the original block did not set the color, the base alpha is re-read from
                // the material each time, so edits to the material's alpha are followed.
                return originalBlockHasColor ? originalBlockAlpha : currentMaterial.GetColor(propertyId).a;
            }

            public void Restore(ParticleSystemRenderer renderer)
            {
                if (!renderer)
                {
                    return;
                }

                // Clearing with null first and then reapplying the original leaves the renderer
                // with no block at all when the original was empty.
                renderer.SetPropertyBlock(null);
                if (!originalBlock.isEmpty)
                {
                    renderer.SetPropertyBlock(originalBlock);
                }
            }
        }

        /// <summary>
        /// Stores only alpha values for the mode that was current at capture. Colors are always
        /// taken from the current start color when scaling.
        /// </summary>
        private sealed class ParticleAlphaBaseline
        {
            public ParticleSystemGradientMode Mode { get; private set; }
            private float colorAlpha;
            private float colorMinAlpha;
            private float colorMaxAlpha;
            private GradientAlphaKey[] gradientAlphaKeys;
            private GradientAlphaKey[] gradientMinAlphaKeys;
            private GradientAlphaKey[] gradientMaxAlphaKeys;

            /// <summary>
            /// Fields for the other modes stay at 0 or null, and the Gradient and RandomColor modes
            /// share gradientAlphaKeys.
            /// </summary>
            public static ParticleAlphaBaseline Capture(ParticleSystem.MinMaxGradient source)
            {
                ParticleAlphaBaseline baseline = new ParticleAlphaBaseline { Mode = source.mode };
                switch (source.mode)
                {
                    case ParticleSystemGradientMode.Color:
                        baseline.colorAlpha = source.color.a;
                        break;
                    case ParticleSystemGradientMode.TwoColors:
                        baseline.colorMinAlpha = source.colorMin.a;
                        baseline.colorMaxAlpha = source.colorMax.a;
                        break;
                    case ParticleSystemGradientMode.Gradient:
                    case ParticleSystemGradientMode.RandomColor:
                        // A null gradient leaves the keys null, and ScaleGradient then returns the
                        // current gradient unscaled.
                        baseline.gradientAlphaKeys = source.gradient?.alphaKeys;
                        break;
                    case ParticleSystemGradientMode.TwoGradients:
                        baseline.gradientMinAlphaKeys = source.gradientMin?.alphaKeys;
                        baseline.gradientMaxAlphaKeys = source.gradientMax?.alphaKeys;
                        break;
                }

                return baseline;
            }

            public ParticleSystem.MinMaxGradient Scale(ParticleSystem.MinMaxGradient current, float multiplier)
            {
                switch (Mode)
                {
                    case ParticleSystemGradientMode.Color:
                    {
                        Color color = current.color;
                        color.a = colorAlpha * multiplier;
                        return new ParticleSystem.MinMaxGradient(color);
                    }

                    case ParticleSystemGradientMode.TwoColors:
                    {
                        Color min = current.colorMin;
                        Color max = current.colorMax;
                        min.a = colorMinAlpha * multiplier;
                        max.a = colorMaxAlpha * multiplier;
                        return new ParticleSystem.MinMaxGradient(min, max);
                    }

                    case ParticleSystemGradientMode.Gradient:
                        return new ParticleSystem.MinMaxGradient(ScaleGradient(current.gradient, gradientAlphaKeys, multiplier));

                    case ParticleSystemGradientMode.TwoGradients:
                        return new ParticleSystem.MinMaxGradient(
                            ScaleGradient(current.gradientMin, gradientMinAlphaKeys, multiplier),
                            ScaleGradient(current.gradientMax, gradientMaxAlphaKeys, multiplier));

                    case ParticleSystemGradientMode.RandomColor:
                    {
                        ParticleSystem.MinMaxGradient scaled = new ParticleSystem.MinMaxGradient(ScaleGradient(current.gradient, gradientAlphaKeys, multiplier));
                        // The single-gradient constructor sets Gradient mode, so RandomColor has
                        // to be set back explicitly.
                        scaled.mode = ParticleSystemGradientMode.RandomColor;
                        return scaled;
                    }

                    default:
                        return current;
                }
            }

            /// <summary>
            /// Builds a new gradient from the current color keys and mode, with the baseline alpha
            /// keys scaled. Alpha key times come from the baseline. Example: baseline alphas 1 and
            /// 0.5 with multiplier 0.4 give 0.4 and 0.2.
            /// </summary>
            private static Gradient ScaleGradient(Gradient current, GradientAlphaKey[] baseAlphaKeys, float multiplier)
            {
                if (current == null || baseAlphaKeys == null)
                {
                    return current;
                }

                // GradientAlphaKey is a struct, so the clone holds copies, and scaling them leaves
                // the stored baseline untouched.
                GradientAlphaKey[] alphaKeys = (GradientAlphaKey[])baseAlphaKeys.Clone();
                for (int i = 0; i < alphaKeys.Length; i++)
                {
                    alphaKeys[i].alpha *= multiplier;
                }

                Gradient gradient = new Gradient { mode = current.mode };
                gradient.SetKeys(current.colorKeys, alphaKeys);
                return gradient;
            }
        }
    }
}
