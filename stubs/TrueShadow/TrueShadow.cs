// Stand-in for Le Tai's True Shadow (LeTai.TrueShadow): the UI shadow component keeps the settings
// set on it; no shadow is drawn.
using UnityEngine;

namespace LeTai.Effects
{
    public enum BlurAlgorithmSelection { Default, Precise }
}

namespace LeTai.TrueShadow
{
    public class TrueShadow : MonoBehaviour
    {
        public LeTai.Effects.BlurAlgorithmSelection Algorithm { get; set; }
        public float Size { get; set; } = 32f;
        public float Spread { get; set; }
        public bool UseGlobalAngle { get; set; }
        public bool Inset { get; set; }
        public float OffsetAngle { get; set; } = 90f;
        public float OffsetDistance { get; set; } = 8f;
        public Color Color { get; set; } = new Color(0f, 0f, 0f, 0.7f);
        public bool UseCasterAlpha { get; set; } = true;
        public bool IgnoreCasterColor { get; set; }
        public bool SkipTextHashing { get; set; }
        public bool DeallocateOnDisable { get; set; }
        public bool DisableFitCompensation { get; set; }
        public bool ShadowAsSibling { get; set; }
        public bool Cutout { get; set; }

        /// <summary>Gives TextMesh Pro's sub-meshes the shadow; with nothing drawn there is nothing to copy.</summary>
        public void CopyToTMPSubMeshes() { }
    }
}
