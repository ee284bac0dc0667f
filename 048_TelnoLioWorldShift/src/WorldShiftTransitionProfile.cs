/*
 * Stores the tuning for one world-shift transition as a Unity asset made from the Create menu. It
 * holds timing, scan radii, edge look, noise, an optional scan-front prefab, the render backend
 * and a layer mask for each world. Each serialized field has a matching property. The numeric
 * setters clamp to the same floors and ranges that the Inspector attributes set, so values written
 * from code stay within the limits shown there. A small enum of transition modes sits beside the
 * class.
 */
using UnityEngine;

namespace TelnoLio.WorldShift
{
    [CreateAssetMenu(menuName = "TelnoLio/World Shift/Transition Profile")]
    public sealed class WorldShiftTransitionProfile : ScriptableObject
    {
        [SerializeField, Min(0.05f)] private float duration = 1.35f;
        [SerializeField, Min(0f)] private float scanStartRadius = 0f;
        [SerializeField, Min(0.1f)] private float scanEndRadius = 10.8f;
        [SerializeField, Min(0.01f)] private float edgeWidth = 0.34f;
        [SerializeField, Range(0.1f, 8f)] private float noiseScale = 1.2f;
        [SerializeField, Range(0f, 1f)] private float noiseStrength = 0.04f;
        [SerializeField] private Color edgeColor = new Color(0.42f, 0.96f, 1f, 1f);
        [SerializeField] private float scanFrontYOffset = 0f;
        [SerializeField] private GameObject scanFrontPrefab = null;
        [SerializeField] private WorldShiftRenderBackend renderBackend = WorldShiftRenderBackend.MaterialReveal;
        /// <summary>
        /// Both masks default to 0, which selects no layers until one is assigned.
        /// </summary>
        [SerializeField] private LayerMask overworldLayerMask = 0;
        [SerializeField] private LayerMask underworldLayerMask = 0;

        public float Duration
        {
            get => duration;
            // Mathf.Max applies to scripted writes the 0.05 floor that [Min] only enforces in the
            // Inspector, so assigning 0 stores 0.05.
            set => duration = Mathf.Max(0.05f, value);
        }

        public float ScanStartRadius
        {
            get => scanStartRadius;
            set => scanStartRadius = Mathf.Max(0f, value);
        }

        public float ScanEndRadius
        {
            get => scanEndRadius;
            // The start and end radii are clamped separately, so nothing here keeps the end radius
            // above the start radius.
            set => scanEndRadius = Mathf.Max(0.1f, value);
        }

        public float EdgeWidth
        {
            get => edgeWidth;
            set => edgeWidth = Mathf.Max(0.01f, value);
        }

        public float NoiseScale
        {
            get => noiseScale;
            // This clamp matches the [Range(0.1, 8)] slider, so 20 becomes 8 and 0 becomes 0.1.
            set => noiseScale = Mathf.Clamp(value, 0.1f, 8f);
        }

        public float NoiseStrength
        {
            get => noiseStrength;
            set => noiseStrength = Mathf.Clamp01(value);
        }

        public Color EdgeColor
        {
            get => edgeColor;
            set => edgeColor = value;
        }

        public float ScanFrontYOffset
        {
            get => scanFrontYOffset;
            set => scanFrontYOffset = value;
        }

        public GameObject ScanFrontPrefab
        {
            get => scanFrontPrefab;
            set => scanFrontPrefab = value;
        }

        public WorldShiftRenderBackend RenderBackend
        {
            get => renderBackend;
            set => renderBackend = value;
        }

        public LayerMask OverworldLayerMask
        {
            get => overworldLayerMask;
            set => overworldLayerMask = value;
        }

        public LayerMask UnderworldLayerMask
        {
            get => underworldLayerMask;
            set => underworldLayerMask = value;
        }
    }

    public enum WorldShiftTransitionMode
    {
        RadialScan = 0,
        DoorScan = 1,
        AnchorRadialScan = 2
    }
}
