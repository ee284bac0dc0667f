/*
 * Describes one shockwave preview style and its tuning, and checks those values. It turns a world
 * position and radius into a viewport centre and radius, and writes the settings onto a runtime
 * material. TryProject's outputs have the same form as Apply's centre and radius parameters.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public sealed class ShockwavePreviewSettings
    {
        public const string ShaderResource = "ShockwavePreview";
        public ShockwavePreviewStyle Style;
        public string Label;
        [Range(0.5f, 10f)] public float Duration = 1.2f;
        [Range(0.1f, 50f)] public float Radius = 6f;
        [Range(0f, 1f)] public float Strength = 1f;
        [ColorUsage(false, true)]
        public Color Color = new Color(1f, 0.65f, .3f, 1f);
        [Range(0.01f, 0.2f)] public float Width = .045f;
        [Range(0f, 0.08f)] public float Distortion = .018f;

        public bool IsValid
        {
            get
            {
                // Accepts only the default style plus Electric, Hammer and Implosion. The range
                // checks mirror the [Range] attributes, which limit only Inspector editing, so
                // out-of-range serialized values fail here.
                if (Style != default(ShockwavePreviewStyle)
                    && Style != ShockwavePreviewStyle.Electric
                    && Style != ShockwavePreviewStyle.Hammer
                    && Style != ShockwavePreviewStyle.Implosion)
                {
                    return false;
                }
                return InRange(Duration, .5f, 10f)
                    && InRange(Radius, .1f, 50f)
                    && InRange(Strength, 0f, 1f)
                    && InRange(Width, .01f, .2f)
                    && InRange(Distortion, 0f, .08f)
                    && InRange(Color.r, 0f, 8f)
                    && InRange(Color.g, 0f, 8f)
                    && InRange(Color.b, 0f, 8f);
            }
        }

        /// <summary>
        /// Both ends are inclusive; NaN fails every comparison, so it is never in range.
        /// </summary>
        public static bool InRange(float value, float min, float max)
        {
            return value >= min && value <= max;
        }

        public static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }

        public static bool TryProject(
            Camera camera,
            Vector3 position,
            float radius,
            out Vector4 center,
            out float projectedRadius)
        {
            center = default;
            projectedRadius = 0f;
            // The radius must fall within the same 0.1..50 limits as the Radius field.
            if (!camera || !IsFinite(position.x) || !IsFinite(position.y)
                || !IsFinite(position.z) || !InRange(radius, .1f, 50f))
            {
                return false;
            }
            Vector3 viewport = camera.WorldToViewportPoint(position);
            // Viewport z is the distance in front of the camera, so points at or closer than the
            // near plane are rejected.
            if (!IsFinite(viewport.x) || !IsFinite(viewport.y)
                || !IsFinite(viewport.z) || viewport.z <= camera.nearClipPlane)
            {
                return false;
            }
            // The projected radius is the vertical viewport distance from the centre to a point
            // radius units along the camera's up vector; a zero result, as when that offset
            // projects to the same height, is rejected.
            Vector3 edge = camera.WorldToViewportPoint(
                position + camera.transform.up * radius);
            projectedRadius = Mathf.Abs(edge.y - viewport.y);
            if (!IsFinite(projectedRadius) || projectedRadius <= 0f) return false;
            center = new Vector4(viewport.x, viewport.y, 0f, 0f);
            return true;
        }

        /// <summary>
        /// Writes the values as they are, except that progress and the combined strength are
        /// clamped to 0..1 and aspect is floored at 0.1; for example, strength 0.5 with Strength
        /// 0.8 gives 0.4.
        /// </summary>
        public void Apply(
            Material runtime,
            float normalizedTime,
            float strength,
            Vector4 center,
            float radius,
            float aspect)
        {
            runtime.SetFloat("_Style", (float)Style);
            runtime.SetFloat("_Progress", Mathf.Clamp01(normalizedTime));
            runtime.SetFloat("_Strength", Mathf.Clamp01(strength * Strength));
            runtime.SetVector("_Center", center);
            runtime.SetFloat("_Radius", radius);
            runtime.SetFloat("_Aspect", Mathf.Max(.1f, aspect));
            runtime.SetFloat("_Width", Width);
            runtime.SetFloat("_Distortion", Distortion);
            runtime.SetColor("_Color", Color);
        }
    }
}
