/*
 * Pushes the scan parameters to global shader properties, so every material reading them sees the
 * same origin, radius, edge width, direction, noise and edge colour. The property ids are looked
 * up once, when the class is first used. Both public setters go through one private method that
 * writes all eight values, and they differ only in the active flag.
 */
using UnityEngine;

namespace TelnoLio.WorldShift
{
    public static class WorldShiftShaderGlobals
    {
        /// <summary>
        /// Cached ids spare a lookup by property name on every call, which matters because the
        /// controller writes these each frame of a scan.
        /// </summary>
        public static readonly int ScanOriginId = Shader.PropertyToID("_ZEWorldShiftOrigin");
        public static readonly int ScanRadiusId = Shader.PropertyToID("_ZEWorldShiftRadius");
        public static readonly int ScanWidthId = Shader.PropertyToID("_ZEWorldShiftWidth");
        public static readonly int ScanDirectionId = Shader.PropertyToID("_ZEWorldShiftDirection");
        public static readonly int ScanActiveId = Shader.PropertyToID("_ZEWorldShiftActive");
        public static readonly int ScanNoiseScaleId = Shader.PropertyToID("_ZEWorldShiftNoiseScale");
        public static readonly int ScanNoiseStrengthId = Shader.PropertyToID("_ZEWorldShiftNoiseStrength");
        public static readonly int ScanEdgeColorId = Shader.PropertyToID("_ZEWorldShiftEdgeColor");

        public static void SetActive(
            Vector3 origin,
            float radius,
            float width,
            float direction,
            float noiseScale,
            float noiseStrength,
            Color edgeColor)
        {
            // The active flag is written as a float, 1f here and 0f when inactive, since it is set
            // with SetGlobalFloat.
            Apply(origin, radius, width, direction, 1f, noiseScale, noiseStrength, edgeColor);
        }

        public static void SetInactive(
            Vector3 origin,
            float radius,
            float width,
            float direction,
            float noiseScale,
            float noiseStrength,
            Color edgeColor)
        {
            // Still rewrites every other value, so the last origin and radius stay in the globals
            // after a scan ends.
            Apply(origin, radius, width, direction, 0f, noiseScale, noiseStrength, edgeColor);
        }

        private static void Apply(
            Vector3 origin,
            float radius,
            float width,
            float direction,
            float active,
            float noiseScale,
            float noiseStrength,
            Color edgeColor)
        {
            Shader.SetGlobalVector(ScanOriginId, origin);
            Shader.SetGlobalFloat(ScanRadiusId, radius);
            Shader.SetGlobalFloat(ScanWidthId, width);
            Shader.SetGlobalFloat(ScanDirectionId, direction);
            Shader.SetGlobalFloat(ScanActiveId, active);
            Shader.SetGlobalFloat(ScanNoiseScaleId, noiseScale);
            Shader.SetGlobalFloat(ScanNoiseStrengthId, noiseStrength);
            Shader.SetGlobalColor(ScanEdgeColorId, edgeColor);
        }
    }
}
