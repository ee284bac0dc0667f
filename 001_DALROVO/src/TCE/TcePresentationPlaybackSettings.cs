using UnityEngine;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>
    /// How a snapshot is replayed: it lasts Duration seconds of its clock, holds full alpha for
    /// FadeDelay, then follows AlphaEase (1 at the start, 0 at the end) over FadeDuration.
    /// </summary>
    public sealed class TcePresentationPlaybackSettings
    {
        public TcePresentationStyle Style;
        public Color Tint = Color.white;
        public float Duration = 0.5f;
        public float FadeDelay;
        public float FadeDuration = 0.5f;
        public AnimationCurve AlphaEase;
        /// <summary>Copied per renderer; without one the renderers keep their default material.</summary>
        public Material MaterialOverride;
        public string TintPropertyName;
        public string MainTexturePropertyName;
        public bool ApplySpriteRendererColor = true;
        /// <summary>Also darkens the tint's colour with the alpha, for additive materials.</summary>
        public bool FadeTintRgbWithAlpha;
        public bool OverrideSorting;
        public int SortingLayerId;
        public int SortingOrder;
        public Vector3 Offset;
        public Vector3 Direction = Vector3.right;
        public bool CopyMainTexture;

        /// <summary>The alpha after elapsed seconds of the presentation's clock.</summary>
        public float EvaluateAlpha(float elapsed)
        {
            if (elapsed <= FadeDelay)
                return 1f;
            if (FadeDuration <= 0f)
                return 0f;
            var t = Mathf.Clamp01((elapsed - FadeDelay) / FadeDuration);
            return Mathf.Clamp01(AlphaEase != null && AlphaEase.length > 0 ? AlphaEase.Evaluate(t) : 1f - t);
        }
    }
}
