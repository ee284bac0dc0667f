using DG.Tweening;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// One screen fracture: straight cuts (one, or several fanned around Angle) or glass cracks
    /// radiating from Center. Out-of-range and non-finite values are brought back to usable ones
    /// when built, so rebuilding from another settings' values changes nothing.
    /// </summary>
    public readonly struct ScreenFractureSettings
    {
        public const int MaxCuts = 8;
        private const float CutSpread = 120f;

        public static readonly int ProgressId = Shader.PropertyToID("_ScreenFractureProgress");
        private static readonly int CutCountId = Shader.PropertyToID("_ScreenCutCount");
        private static readonly int GlassId = Shader.PropertyToID("_ScreenFractureGlass");
        private static readonly int DensityId = Shader.PropertyToID("_ScreenFractureDensity");
        private static readonly int CenterId = Shader.PropertyToID("_ScreenFractureCenter");
        private static readonly int SeedId = Shader.PropertyToID("_ScreenFractureSeed");
        private static readonly int SeparationId = Shader.PropertyToID("_ScreenFractureSeparation");

        public ScreenFractureSettings(bool glass, float angle, int cutCount, float duration, float strength,
            float separation, float centerX, float centerY, float density, int seed)
        {
            Glass = glass;
            Angle = Mathf.Repeat(Finite(angle, 0f) + 180f, 360f) - 180f;
            CutCount = Mathf.Clamp(cutCount, 1, MaxCuts);
            Duration = Mathf.Clamp(Finite(duration, 1f), 0.05f, 10f);
            Strength = Mathf.Clamp(Finite(strength, 1f), 0f, 2f);
            Separation = Mathf.Clamp(Finite(separation, 0.065f), 0f, 0.5f);
            Center = new Vector2(Mathf.Clamp01(Finite(centerX, 0.5f)), Mathf.Clamp01(Finite(centerY, 0.5f)));
            Density = Mathf.Clamp(Finite(density, 7f), 1f, 32f);
            Seed = Mathf.Clamp(seed, 0, 8191);
        }

        public bool Glass { get; }
        public float Angle { get; }
        public int CutCount { get; }
        public float Duration { get; }
        public float Strength { get; }
        public float Separation { get; }
        public Vector2 Center { get; }
        public float Density { get; }
        public int Seed { get; }

        /// <summary>The value, or the fallback when the value is NaN or infinite.</summary>
        public static float Finite(float value, float fallback)
        {
            return float.IsNaN(value) || float.IsInfinity(value) ? fallback : value;
        }

        /// <summary>
        /// Writes each cut as (direction x, direction y, offset from the centre, start delay) into
        /// cutLines, zeroes the unused slots, and sets the fracture's shader globals.
        /// </summary>
        public void Apply(Vector4[] cutLines)
        {
            var count = Glass ? 0 : Mathf.Min(CutCount, cutLines?.Length ?? 0);
            if (cutLines != null)
            {
                System.Array.Clear(cutLines, 0, cutLines.Length);
                for (var i = 0; i < count; i++)
                {
                    var p = count == 1 ? 0f : i / (float)(count - 1) - 0.5f;
                    var a = (Angle + p * CutSpread + (count == 1 ? 0f : (Hash(Seed, i) - 0.5f) * 9f)) * Mathf.Deg2Rad;
                    cutLines[i] = new Vector4(Mathf.Cos(a), Mathf.Sin(a), p * Separation * 3f, i * Duration * 0.05f);
                }
            }
            Shader.SetGlobalFloat(CutCountId, count);
            Shader.SetGlobalFloat(GlassId, Glass ? 1f : 0f);
            Shader.SetGlobalFloat(DensityId, Density);
            Shader.SetGlobalVector(CenterId, new Vector4(Center.x, Center.y, 0f, 0f));
            Shader.SetGlobalFloat(SeedId, Seed);
            Shader.SetGlobalFloat(SeparationId, Separation);
            Shader.SetGlobalFloat(ProgressId, 0f);
        }

        /// <summary>
        /// Runs the progress global from 0 to 1 over Duration on unscaled time; onRelease runs
        /// when the sequence is killed, whether it completed or was stopped.
        /// </summary>
        public Sequence CreateSequence(TweenCallback onRelease)
        {
            var sequence = DOTween.Sequence();
            sequence.Append(DOTween.To(() => 0f, x => Shader.SetGlobalFloat(ProgressId, x), 1f, Duration).SetEase(Ease.Linear));
            sequence.SetUpdate(true).SetAutoKill().SetRecyclable(false).OnKill(onRelease);
            return sequence;
        }

        private static float Hash(int seed, int index)
        {
            unchecked
            {
                uint value = (uint)(seed * 747796405) ^ (uint)(index * 2891336453u);
                value = ((value >> ((int)(value >> 28) + 4)) ^ value) * 277803737u;
                return ((value >> 22) ^ value) / 4294967296f;
            }
        }
    }
}
