/*
 * Stores the debug screen-impact previews as an asset: entries keyed by id that pair a template
 * material with camera shake settings, plus shockwave settings per style. Lookups return the
 * single matching element and treat duplicates as absent. Apply copies an entry's template into a
 * separate runtime material, forces each listed property into a fixed range, and fills the cut and
 * glass-ray buffers. The glass values it writes (ray count, seed, scale, branch chance, centre,
 * aspect) are the ones ScreenGlassPreview.Prepare reads to build its shard mesh.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(menuName = "POB/Debug/Screen Impact Previews")]
    [ManageableData]
    public sealed class ScreenImpactPreviewLibrary : ScriptableObject
    {
        /// <summary>
        /// IsUsable checks materials against ShaderName; MaxCuts and MaxGlassRays also serve as the
        /// upper bounds for _CutCount and _GlassRayCount in Apply.
        /// </summary>
        public const string ResourcePath = "Config/ScreenImpactPreviews";
        public const string ShaderName = "Hidden/POB/ScreenImpactPreview";
        public const int MaxCuts = 8;
        public const int MaxGlassRays = 16;
        private static readonly int CutsId = Shader.PropertyToID("_Cuts");
        private static readonly int GlassRaysId = Shader.PropertyToID("_GlassRays");

        [Serializable]
        public sealed class Entry
        {
            public int Id;
            public string Label;
            [Tooltip("只用于 Console 预览。播放时持续复制到临时材质，支持 Inspector 调参。")]
            public Material Material;
            public bool FollowPlayer;
            public CameraShakeConfig FirstShake;
            public CameraShakeConfig FinishShake;
            [Min(0)] public float FirstShakeTime = 0.07f;
            [Min(0)] public float FinishShakeTime = 0.3f;

            /// <summary>
            /// An entry is usable only when its material's shader is supported, is named exactly
            /// ShaderName and the material exposes _Progress.
            /// </summary>
            public bool IsUsable => Material
                && Material.shader
                && Material.shader.isSupported
                && Material.shader.name == ShaderName
                && Material.HasProperty("_Progress");
        }

        public Entry[] Entries = Array.Empty<Entry>();
        public ShockwavePreviewSettings[] Shockwaves =
            Array.Empty<ShockwavePreviewSettings>();

        /// <summary>
        /// Returns the one settings object with this style. A null array, no match, or two or more
        /// matches all give null; null elements are skipped.
        /// </summary>
        public ShockwavePreviewSettings FindShockwave(ShockwavePreviewStyle style)
        {
            if (Shockwaves == null) return null;
            ShockwavePreviewSettings match = null;
            foreach (ShockwavePreviewSettings settings in Shockwaves)
            {
                if (settings == null || settings.Style != style) continue;
                if (match != null) return null;
                match = settings;
            }
            return match;
        }

        /// <summary>
        /// Uses the same rule for entries by id, so a duplicated id finds nothing.
        /// </summary>
        public Entry Find(int id)
        {
            if (Entries == null) return null;
            Entry match = null;
            foreach (Entry entry in Entries)
            {
                if (entry == null || entry.Id != id) continue;
                if (match != null) return null;
                match = entry;
            }
            return match;
        }

        /// <summary>
        /// Rebuilds the runtime material on every call: template properties are copied, then
        /// clamped, then time, strength and geometry are written. cuts needs at least MaxCuts
        /// slots, and glassRays needs MaxGlassRays + 1 because the ray ring stores a closing entry.
        /// </summary>
        public static void Apply(
            Entry entry,
            Material runtime,
            float seconds,
            float duration,
            float strength,
            float aspect,
            Vector4[] cuts,
            Vector4[] glassRays)
        {
            if (entry == null || !entry.IsUsable || !runtime)
                throw new ArgumentException(
                    "A supported preview template and runtime material are required.");
            // The copy and the clamping overwrite the runtime material, so passing the template
            // itself is refused.
            if (runtime == entry.Material)
                throw new ArgumentException(
                    "The runtime material must be a separate instance, not the author template.");
            if (cuts == null || cuts.Length < MaxCuts
                || glassRays == null || glassRays.Length < MaxGlassRays + 1)
                throw new ArgumentException("Preview geometry buffers are too small.");

            runtime.CopyPropertiesFromMaterial(entry.Material);

            // Strength is clamped from the template value, then scaled by the caller's strength
            // clamped to 0..1; for example, template 0.8 with strength 0.5 gives 0.4.
            SetBounded(runtime, "_Style", 0f, 0f, 2f);
            SetBounded(runtime, "_Strength", 1f, 0f, 1f);
            runtime.SetFloat(
                "_Strength",
                runtime.GetFloat("_Strength") * Mathf.Clamp01(strength));
            runtime.SetFloat("_Phase", Mathf.Max(0f, seconds));
            runtime.SetFloat(
                "_Duration",
                Mathf.Max(0.5f, duration));
            // Duration is floored at 0.5 s in both places, so progress uses the same divisor; for
            // example, 0.3 s with duration 0.2 gives duration 0.5 and progress 0.6.
            runtime.SetFloat(
                "_Progress",
                Mathf.Clamp01(seconds / Mathf.Max(0.5f, duration)));
            runtime.SetFloat("_Aspect", Mathf.Max(0.1f, aspect));
            // In each call, the first number is the fallback handed to
            // ScreenFractureSettings.Finite, and the next two are the inclusive range the result
            // is clamped to.
            SetBounded(runtime, "_CutCount", 1f, 1f, MaxCuts);
            SetBounded(runtime, "_Angle", 0f, -360f, 360f);
            SetBounded(runtime, "_Spread", 120f, 0f, 180f);
            SetBounded(runtime, "_LineSpacing", 0.2f, 0f, 0.7f);
            SetBounded(runtime, "_Offset", 0.012f, 0f, 0.06f);
            SetBounded(runtime, "_Stagger", 0.055f, 0f, 0.3f);
            SetBounded(runtime, "_SweepTime", 0.12f, 0.03f, 0.5f);
            SetBounded(runtime, "_TrailTime", 0.055f, 0.01f, 0.3f);
            SetBounded(runtime, "_BladeWidth", 1.5f, 0.4f, 5f);
            SetBounded(runtime, "_Glow", 1f, 0f, 4f);
            SetBounded(runtime, "_Spark", 1f, 0f, 4f);
            SetBounded(runtime, "_Scar", 0.08f, 0f, 0.4f);
            SetBounded(runtime, "_Chromatic", 0f, 0f, 2f);
            SetBounded(runtime, "_Flash", 0.04f, 0f, 0.2f);
            SetBounded(runtime, "_Vignette", 0.1f, 0f, 0.3f);
            SetBounded(runtime, "_RecoverTime", 0.5f, 0.1f, 2f);
            SetBounded(runtime, "_ProtectCenter", 0f, 0f, 0.3f);
            SetBounded(runtime, "_GlassRayCount", 11f, 5f, MaxGlassRays);
            SetBounded(runtime, "_GlassScale", 0.075f, 0.035f, 0.2f);
            SetBounded(runtime, "_GlassRotation", 0.045f, 0f, 0.18f);
            SetBounded(runtime, "_GlassFall", 0.035f, 0f, 0.12f);
            SetBounded(runtime, "_GlassDetachDelay", 0.035f, 0f, 0.3f);
            SetBounded(runtime, "_GlassTravelTime", 0.85f, 0.2f, 2f);
            SetBounded(runtime, "_GlassBurst", 0.38f, 0f, 1f);
            SetBounded(runtime, "_BranchChance", 0.6f, 0f, 1f);
            SetBounded(runtime, "_CrackWidth", 0.75f, 0.3f, 2f);
            // The centre is held inside the screen with z and w cleared; edge colour channels are
            // kept within 0..8 and alpha is forced to 1.
            Vector4 center = runtime.GetVector("_Center");
            runtime.SetVector("_Center", new Vector4(
                Mathf.Clamp01(ScreenFractureSettings.Finite(center.x, 0.5f)),
                Mathf.Clamp01(ScreenFractureSettings.Finite(center.y, 0.5f)),
                0f,
                0f));
            Color edge = runtime.GetColor("_EdgeColor");
            runtime.SetColor("_EdgeColor", new Color(
                Mathf.Clamp(ScreenFractureSettings.Finite(edge.r, 1f), 0f, 8f),
                Mathf.Clamp(ScreenFractureSettings.Finite(edge.g, 1f), 0f, 8f),
                Mathf.Clamp(ScreenFractureSettings.Finite(edge.b, 1f), 0f, 8f),
                1f));

            // Counts and seed are rounded and written back as whole numbers, so later reads of the
            // material see the same integers this loop uses. The seed is limited to 0..8191, with
            // 17 as the fallback.
            int cutCount = Mathf.RoundToInt(runtime.GetFloat("_CutCount"));
            int rayCount = Mathf.RoundToInt(runtime.GetFloat("_GlassRayCount"));
            int seed = Mathf.RoundToInt(Mathf.Clamp(
                ScreenFractureSettings.Finite(
                    runtime.GetFloat("_Seed"),
                    17f),
                0f,
                8191f));
            runtime.SetFloat("_Seed", seed);
            runtime.SetFloat("_CutCount", cutCount);
            runtime.SetFloat("_GlassRayCount", rayCount);
            // Slots past cutCount stay zero because the whole buffer is uploaded.
            Array.Clear(cuts, 0, cuts.Length);
            for (int i = 0; i < cutCount; i++)
            {
                // p spreads the cuts evenly from -0.5 to 0.5, or is 0 for a single cut. The angle
                // is _Angle plus p × _Spread, plus up to ±4.5° of jitter when there are several
                // cuts. For example, 3 cuts with angle 0 and spread 120 land near -60°, 0° and
                // 60°, with offsets -0.5, 0 and 0.5 times the line spacing.
                float p = cutCount == 1 ? 0f : i / (float)(cutCount - 1) - .5f;
                float a = (runtime.GetFloat("_Angle") + p
                    * runtime.GetFloat("_Spread")
                    + (cutCount == 1 ? 0f : (Hash(seed, i) - .5f) * 9f))
                    * Mathf.Deg2Rad;
                float offset = p * runtime.GetFloat("_LineSpacing");
                // Each cut stores its direction, its signed offset and, in w, i × _Stagger.
                cuts[i] = new Vector4(
                    Mathf.Cos(a),
                    Mathf.Sin(a),
                    offset,
                    i * runtime.GetFloat("_Stagger"));
            }
            // Writes rayCount + 1 entries around the full circle. The first and last have no
            // jitter, so they sit at 0 and 2π, and the last reuses hash index 83 so its w matches
            // the first, closing the ring. Inner rays move by up to ±0.35 of a slot.
            for (int i = 0; i <= rayCount; i++)
            {
                float jitter = i == 0 || i == rayCount
                    ? 0f
                    : (Hash(seed, i + 31) - .5f) * .7f;
                float a = (i + jitter) / rayCount * Mathf.PI * 2f;
                // Each entry holds the direction in xy, the angle in radians in z, and a per-ray
                // value between 0.25 and 1 in w.
                glassRays[i] = new Vector4(
                    Mathf.Cos(a), Mathf.Sin(a), a,
                    Mathf.Lerp(
                        .25f,
                        1f,
                        Hash(seed, i == rayCount ? 83 : i + 83)));
            }
            runtime.SetVectorArray(CutsId, cuts);
            runtime.SetVectorArray(GlassRaysId, glassRays);
        }

        /// <summary>
        /// Reads the float, passes it through ScreenFractureSettings.Finite with the fallback,
        /// clamps it to min..max and writes it back.
        /// </summary>
        private static void SetBounded(
            Material material,
            string property,
            float fallback,
            float min,
            float max)
        {
            material.SetFloat(
                property,
                Mathf.Clamp(
                    ScreenFractureSettings.Finite(
                        material.GetFloat(property),
                        fallback),
                    min,
                    max));
        }

        /// <summary>
        /// Same hash as ScreenGlassPreview's, so the same seed and index give the same value in
        /// both.
        /// </summary>
        private static float Hash(int seed, int index)
        {
            unchecked
            {
                uint value = (uint)(seed * 747796405)
                    ^ (uint)(index * 2891336453u);
                value = ((value >> ((int)(value >> 28) + 4)) ^ value)
                    * 277803737u;
                return ((value >> 22) ^ value) / 4294967296f;
            }
        }
    }
}
