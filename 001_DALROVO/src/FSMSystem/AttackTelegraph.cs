/*
 * Draws an attack warning with a two-point LineRenderer and a per-instance material property
 * block, as either a line or a circle, band or cone area, and keeps all presenting instances in
 * one static registry. Begin leases a view by bumping its version, picking a free sorting slot and
 * resetting state. The Set methods then feed it geometry, and Clear releases it; OnDisable and
 * OnDestroy also call Clear. Once per frame the first presenting view's LateUpdate runs Tick for
 * every view: it runs each distinct geometry callback, advances reveal, width and flow by each
 * view's own gameplay clock, and merges collinear same-style lines into groups. In each group the
 * lowest-index member draws one body covering the whole group. Static helpers work out where a
 * line visibly stops against colliders, and resolve line or box geometry from spawn and bounds
 * data.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    /// <summary>
    /// Pure presentation. No damage, target selection, or timing authority.
    /// </summary>
    [RequireComponent(typeof(LineRenderer))]
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(10000)]
    public sealed class AttackTelegraph : MonoBehaviour
    {
        /// <summary>
        /// Shader property IDs are cached once, because these properties are written every tick;
        /// rarer properties are set by string name.
        /// </summary>
        static readonly int RevealId = Shader.PropertyToID("_Reveal");
        static readonly int LineLengthId = Shader.PropertyToID("_LineLength");
        static readonly int StyleId = Shader.PropertyToID("_Style");
        static readonly int FlowPhaseId = Shader.PropertyToID("_FlowPhase");
        static readonly int ClippedId = Shader.PropertyToID("_Clipped");
        static readonly int StrokeWidthId = Shader.PropertyToID("_StrokeWidth");
        static readonly int DisplayWidthId = Shader.PropertyToID("_DisplayWidth");
        static readonly int LaneOffsetId = Shader.PropertyToID("_LaneOffset");
        static readonly int OverlapCountId = Shader.PropertyToID("_OverlapCount");
        static readonly int OverlapBlendId = Shader.PropertyToID("_OverlapBlend");
        static readonly int LaneIndexId = Shader.PropertyToID("_LaneIndex");
        /// <summary>
        /// Every view between Begin and Clear, in registration order. A view's index decides which
        /// member leads its overlap group and which member keeps a shared source marker.
        /// </summary>
        static readonly List<AttackTelegraph> ActiveViews = new List<AttackTelegraph>(32);
        /// <summary>
        /// Scratch list, refilled and emptied inside each Tick, so that callbacks shared by several
        /// views run once.
        /// </summary>
        static readonly List<Action> GeometryUpdaters = new List<Action>(16);
        /// <summary>
        /// Set whenever any view's shape, endpoints, end kind or membership changes.
        /// RefreshOverlaps rebuilds the groups only while it is set.
        /// </summary>
        static bool overlapDirty;
        /// <summary>
        /// Frame in which some view's LateUpdate last ran Tick. It is static, so only the first
        /// presenting view to update in a frame does the shared work.
        /// </summary>
        static int lastPresentationFrame = -1;

        /// <summary>
        /// Resolved lazily by EnsureRenderer when it is not assigned in the inspector.
        /// </summary>
        [SerializeField] LineRenderer line;

        AttackTelegraphConfig configuration;
        /// <summary>
        /// Floored at 0.001 in Begin, so AdvanceAppearance can divide by it safely.
        /// </summary>
        float appearanceSeconds;
        float flowSpeed;
        Vector3 shapeOrigin;
        Vector3 shapeDirection;
        /// <summary>
        /// Meaning depends on the shape: for a circle, x is the radius; for a band, x and y are the
        /// half length and half width; for a cone, x is the radius and y is the half angle in
        /// radians.
        /// </summary>
        Vector2 shapeSize;
        MaterialPropertyBlock properties;
        IGameplayClock clock;
        /// <summary>
        /// Gameplay time since Begin, capped at the longer of the appearance and width durations.
        /// </summary>
        float age;
        float initialWidth;
        float finalWidth;
        float widthDuration;
        float flowPhase;
        bool presenting;
        Vector3 origin;
        Vector3 end;
        float strokeWidth;
        /// <summary>
        /// During RefreshOverlaps this holds a parent index into ActiveViews. Afterwards it holds
        /// the group root's index, which is always the lowest index in the group.
        /// </summary>
        int group;
        bool hasGeometry;
        /// <summary>
        /// Called from Tick before appearance and overlaps are evaluated, so it can move this
        /// view's geometry each frame.
        /// </summary>
        Action geometryUpdater;
        /// <summary>
        /// Lowest slot no other active view held when Begin ran. It is added to the original
        /// sorting order and also sent to the shader as the lane index.
        /// </summary>
        int sortingSlot;
        int originalSortingOrder;
        AttackTelegraphLineStyle lineStyle;
        AttackTelegraphEndKind endKind;
        /// <summary>
        /// These four fields carry the group's flow phase and pattern anchor from one
        /// ApplySharedGroup pass to the next, so the pattern does not jump when a group forms or
        /// moves.
        /// </summary>
        float sharedFlowPhase;
        bool sharedPhaseInitialized;
        Vector3 patternAnchor;
        Vector3 previousSourceOrigin;

        public float PresentationAge => age;
        /// <summary>
        /// Also false while the component or its GameObject is inactive, even before OnDisable has
        /// cleared it.
        /// </summary>
        public bool IsPresenting => presenting && isActiveAndEnabled;
        /// <summary>
        /// Incremented by every Begin, so a caller holding an older version can tell its lease was
        /// taken over; Clear makes IsPresenting false instead.
        /// </summary>
        public int LeaseVersion { get; private set; }
        public bool IsLeaseCurrent(int version) => IsPresenting && LeaseVersion == version;
        public AttackTelegraphShape Shape { get; private set; }
        public Vector3 SourceOrigin => origin;
        public Vector3 SourceEnd => end;
        /// <summary>
        /// Number of views in this view's overlap group, counting itself. It is 1 until
        /// RefreshOverlaps runs.
        /// </summary>
        public int OverlapCount { get; private set; } = 1;
        /// <summary>
        /// True only for the group leader after ApplySharedGroup, and for area shapes.
        /// </summary>
        public bool DrawsSharedBody { get; private set; }

        /// <summary>
        /// True when a LineRenderer is found and its shared material passes SupportsMaterial.
        /// </summary>
        public bool IsReady
        {
            get { EnsureRenderer(); return line && SupportsMaterial(line.sharedMaterial); }
        }

        /// <summary>
        /// Accepts a material only if its shader is supported and exposes every property this class
        /// writes, so no property block write is lost.
        /// </summary>
        public static bool SupportsMaterial(Material material) =>
            material && material.shader && material.shader.isSupported &&
            material.HasProperty(RevealId) && material.HasProperty(LineLengthId) &&
            material.HasProperty(StyleId) && material.HasProperty(FlowPhaseId) &&
            material.HasProperty(ClippedId) && material.HasProperty(StrokeWidthId) &&
            material.HasProperty(DisplayWidthId) && material.HasProperty(LaneOffsetId) &&
            material.HasProperty(OverlapCountId) && material.HasProperty(OverlapBlendId) &&
            material.HasProperty(LaneIndexId) && material.HasProperty("_Shape") &&
            material.HasProperty("_ShapeSize") && material.HasProperty("_OpenHorizon") &&
            material.HasProperty("_CoreParams") && material.HasProperty("_RailParams") &&
            material.HasProperty("_PatternParams") && material.HasProperty("_DetailParams") &&
            material.HasProperty("_BraidParams") && material.HasProperty("_LaneParams") &&
            material.HasProperty("_AxisParams") && material.HasProperty("_CoreColor") &&
            material.HasProperty("_HaloColor") && material.HasProperty("_AlternateLaneColor") &&
            material.HasProperty("_Opacity") && material.HasProperty("_PatternLength") &&
            material.HasProperty("_StartFade") && material.HasProperty("_EndFade") &&
            material.HasProperty("_ClippedFade") && material.HasProperty("_FillOpacity") &&
            material.HasProperty("_BoundaryWidth") && material.HasProperty("_EndKind") &&
            material.HasProperty("_SurfaceCapLength") && material.HasProperty("_SourceOnly") &&
            material.HasProperty("_SourceDistance") && material.HasProperty("_SourceMarkerLength") &&
            material.HasProperty("_ShowSource") && material.HasProperty("_PatternOffset");

        /// <summary>
        /// Also called from Begin, IsReady and Clear, because those can run before Awake.
        /// </summary>
        void Awake() => EnsureRenderer();

        void EnsureRenderer()
        {
            if (!line) line = GetComponent<LineRenderer>();
            properties ??= new MaterialPropertyBlock();
        }

        /// <summary>
        /// Constant width with no width animation, the Laser style, and the config currently loaded
        /// by ConfigLoadSingleton.
        /// </summary>
        public void Begin(IGameplayClock ownerClock, float width) => Begin(ownerClock, width, width, 0, AttackTelegraphLineStyle.Laser);

        public void Begin(IGameplayClock ownerClock, float startWidth, float endWidth, float duration,
            AttackTelegraphLineStyle style = AttackTelegraphLineStyle.Laser) =>
            Begin(ownerClock, ConfigLoadSingleton<AttackTelegraphConfig>.Current, startWidth, endWidth, duration, style);

        /// <summary>
        /// Takes the widths, the width duration and, when no style is given, the default style from
        /// the supplied config.
        /// </summary>
        public void Begin(IGameplayClock ownerClock, AttackTelegraphConfig settings,
            AttackTelegraphLineStyle? style = null) => Begin(ownerClock, settings, settings.InitialWidth, settings.FinalWidth,
            settings.WidthDuration, style ?? settings.DefaultStyle);

        public void Begin(IGameplayClock ownerClock, AttackTelegraphConfig settings, float width) =>
            Begin(ownerClock, settings, width, width, 0, AttackTelegraphLineStyle.Laser);

        /// <summary>
        /// Full lease start; every other overload ends here. The line stays disabled until a Set
        /// call supplies valid geometry.
        /// </summary>
        public void Begin(IGameplayClock ownerClock, AttackTelegraphConfig settings, float startWidth,
            float endWidth, float duration, AttackTelegraphLineStyle style = AttackTelegraphLineStyle.Laser)
        {
            EnsureRenderer();
            // Runs before the sorting slot search, so destroyed or stopped views do not keep their
            // slots occupied.
            PruneInactiveViews();
            // A missing config throws before any state changes.
            configuration = settings ? settings : throw new ArgumentNullException(nameof(settings));
            if (settings.Material) line.sharedMaterial = settings.Material;
            appearanceSeconds = Mathf.Max(0.001f, settings.AppearanceSeconds);
            flowSpeed = Mathf.Max(0f, settings.GetStyle(style).FlowSpeed);
            clock = ownerClock;
            // Invalidates versions handed out for the previous lease, including a restart of a
            // view that is still presenting.
            LeaseVersion++;
            age = 0f;
            flowPhase = 0f;
            // Both widths are floored and then scaled. Example: startWidth 0.5 with WidthScale 2
            // gives 1.0; startWidth 0 gives 0.01 × 2 = 0.02.
            initialWidth = Mathf.Max(0.01f, startWidth) * Mathf.Max(0.01f, settings.WidthScale);
            finalWidth = Mathf.Max(0.01f, endWidth) * Mathf.Max(0.01f, settings.WidthScale);
            widthDuration = Mathf.Max(0f, duration);
            // The base order is captured only on a fresh lease. A restart keeps the first captured
            // value, so slots never stack onto an already offset order.
            if (!presenting) originalSortingOrder = line.sortingOrder;
            // Finds the smallest slot no other active view uses, restarting the scan after each
            // bump. Example: others hold slots 0 and 1, so the scan goes 0, then 1, then settles
            // on 2.
            sortingSlot = 0;
            for (int i = 0; i < ActiveViews.Count; i++)
            {
                if (ActiveViews[i] == this || ActiveViews[i].sortingSlot != sortingSlot) continue;
                sortingSlot++;
                i = -1;
            }
            line.sortingOrder = originalSortingOrder + sortingSlot;
            lineStyle = style;
            endKind = AttackTelegraphEndKind.Open;
            sharedFlowPhase = 0f;
            sharedPhaseInitialized = false;
            patternAnchor = previousSourceOrigin = Vector3.zero;
            DrawsSharedBody = true;
            geometryUpdater = null;
            presenting = true;
            hasGeometry = false;
            OverlapCount = 1;
            Shape = AttackTelegraphShape.Line;
            if (!ActiveViews.Contains(this)) ActiveViews.Add(this);
            overlapDirty = true;
            line.useWorldSpace = true;
            line.positionCount = 2;
            // Hidden until SetLine or an area call provides finite, non-degenerate geometry.
            line.enabled = false;
            // Wipes properties left over from a previous lease before the style values are written
            // again.
            properties.Clear();
            ApplyConfiguration(settings, settings.GetStyle(style));
            properties.SetFloat(StyleId, (float)style);
            properties.SetFloat("_Shape", (float)Shape);
            // With zero delta, reveal starts at the config's InitialReveal. Width starts at
            // initialWidth, or at finalWidth when there is no width duration.
            AdvanceAppearance(0);
            line.startWidth = line.endWidth = strokeWidth;
            properties.SetFloat(StrokeWidthId, strokeWidth);
            properties.SetFloat(DisplayWidthId, strokeWidth);
            line.SetPropertyBlock(properties);
        }

        /// <summary>Registers geometry evaluated after gameplay and before rendering.</summary>
        public void SetGeometryUpdater(Action updater) => geometryUpdater = updater;

        /// <summary>
        /// Copies style and config values into the property block. Pattern length and several
        /// lengths are floored so the shader never sees zero.
        /// </summary>
        void ApplyConfiguration(AttackTelegraphConfig settings, AttackTelegraphStyle style)
        {
            properties.SetColor("_CoreColor", style.CoreColor);
            properties.SetColor("_HaloColor", style.HaloColor);
            properties.SetColor("_AlternateLaneColor", settings.AlternateLaneColor);
            properties.SetFloat("_Opacity", Mathf.Clamp01(style.Opacity));
            properties.SetFloat("_PatternLength", Mathf.Max(0.1f, style.PatternLength));
            properties.SetVector("_CoreParams", new Vector4(style.CoreInner, style.CoreOuter,
                style.CoreStrength, style.HaloStrength));
            properties.SetVector("_RailParams", new Vector4(style.RailPosition, style.RailWidth,
                style.RailStrength, style.HaloFalloff));
            properties.SetVector("_PatternParams", new Vector4(style.DashDuty, style.TracerStrength,
                style.TracerSharpness, style.PatternStrength));
            properties.SetVector("_DetailParams", new Vector4(style.PatternBaseLine, style.ArrowSlope,
                style.ArrowWidth, style.DotRadius));
            properties.SetVector("_BraidParams", new Vector4(style.BraidAmplitude, style.BraidWidth, 0, 0));
            properties.SetFloat("_StartFade", settings.StartFade);
            properties.SetFloat("_EndFade", settings.EndFade);
            properties.SetFloat("_ClippedFade", settings.ClippedFade);
            properties.SetFloat("_SurfaceCapLength", Mathf.Max(0.001f, settings.SurfaceCapLength));
            properties.SetFloat("_SourceMarkerLength", Mathf.Max(0.001f, settings.SourceMarkerLength));
            properties.SetVector("_LaneParams", new Vector4(settings.LaneJoinDistance,
                settings.AlternateLaneTint, settings.LanePhaseOffset, settings.OverlapHaloScale));
            properties.SetVector("_AxisParams", new Vector4(settings.AxisHalfWidth,
                settings.AxisOpacity, settings.OverlapRailScale, 0));
            properties.SetFloat("_FillOpacity", settings.FillOpacity);
            properties.SetFloat("_BoundaryWidth", Mathf.Max(0.001f, settings.BoundaryWidth));
        }

        /// <summary>
        /// A clipped line ends on a surface; an unclipped line stays open.
        /// </summary>
        public void SetLine(Vector3 origin, Vector3 end, bool clipped = false) =>
            SetLine(origin, end, clipped ? AttackTelegraphEndKind.Surface : AttackTelegraphEndKind.Open);

        /// <summary>
        /// Ignored when the view is not presenting. Switching from an area shape or changing the
        /// end kind marks the groups for rebuild, since both affect grouping and the merged end.
        /// </summary>
        public void SetLine(Vector3 origin, Vector3 end, AttackTelegraphEndKind ending)
        {
            if (!presenting) return;
            if (Shape != AttackTelegraphShape.Line || endKind != ending) overlapDirty = true;
            endKind = ending;
            Shape = AttackTelegraphShape.Line;
            properties.SetFloat("_Shape", (float)Shape);
            // Both Surface and Target endings count as clipped for the shader.
            SetRendererLine(origin, end, ending != AttackTelegraphEndKind.Open);
        }

        /// <summary>
        /// Shared by lines and the bounding strip of area shapes. It writes endpoints and length
        /// and enables the renderer only for valid geometry.
        /// </summary>
        void SetRendererLine(Vector3 origin, Vector3 end, bool clipped)
        {
            // A NaN or infinite endpoint hides the view and drops it from any group, instead of
            // handing bad positions to the renderer.
            if (!IsFinite(origin) || !IsFinite(end))
            {
                line.enabled = false;
                hasGeometry = false;
                overlapDirty = true;
                return;
            }
            float length = Vector3.Distance(origin, end);
            // Segments of 0.001 units or shorter are kept but not drawn, and they cannot share an
            // axis with other lines.
            bool valid = length > 0.001f;
            // Only real changes mark the groups for rebuild, so re-sending the same line every
            // frame costs nothing.
            if (this.origin != origin || this.end != end || hasGeometry != valid) overlapDirty = true;
            this.origin = origin;
            this.end = end;
            hasGeometry = valid;
            line.SetPosition(0, origin);
            line.SetPosition(1, end);
            properties.SetFloat(LineLengthId, length);
            properties.SetFloat(ClippedId, clipped ? 1f : 0f);
            properties.SetFloat("_EndKind", (float)endKind);
            line.enabled = valid;
            line.SetPropertyBlock(properties);
        }

        /// <summary>
        /// A circle uses a fixed +X direction, with only the radius in the size.
        /// </summary>
        public void SetCircle(Vector3 center, float radius) => SetArea(AttackTelegraphShape.Circle, center, Vector3.right, new Vector2(radius, 0));
        /// <summary>
        /// Example: a band from (0,0,0) to (4,0,0) with width 2 is centred at (2,0,0), points along
        /// +X, and has half extents (2,1).
        /// </summary>
        public void SetBand(Vector3 start, Vector3 finish, float width) => SetArea(AttackTelegraphShape.Band, (start + finish) * 0.5f, (finish - start).normalized, new Vector2(Vector3.Distance(start, finish) * 0.5f, width * 0.5f));

        public void SetCone(Vector3 center, Vector3 direction, float radius, float angleDegrees, bool openHorizon = false)
        {
            if (!presenting) return;
            // The angle is clamped to 0..360 and halved into radians. Example: 90 degrees becomes
            // about 0.785.
            SetArea(AttackTelegraphShape.Cone, center, direction.normalized, new Vector2(radius, Mathf.Clamp(angleDegrees, 0, 360) * 0.5f * Mathf.Deg2Rad));
            // Written after SetArea, because SetArea resets the open-horizon flag to 0.
            properties.SetFloat("_OpenHorizon", openHorizon ? 1f : 0f);
            line.SetPropertyBlock(properties);
        }

        /// <summary>
        /// Area shapes always end open and draw their own body. They never join a line group,
        /// because SharesAxis accepts only lines.
        /// </summary>
        void SetArea(AttackTelegraphShape shape, Vector3 center, Vector3 direction, Vector2 size)
        {
            if (!presenting) return;
            Shape = shape;
            endKind = AttackTelegraphEndKind.Open;
            DrawsSharedBody = true;
            shapeOrigin = center;
            shapeDirection = direction;
            shapeSize = size;
            overlapDirty = true;
            properties.SetFloat("_Shape", (float)shape);
            properties.SetFloat("_OpenHorizon", 0);
            properties.SetVector("_ShapeSize", size);
            UpdateAreaBounds();
        }

        /// <summary>
        /// Draws the area as a strip along its direction, long and wide enough to hold the shape
        /// plus its boundary. The shader presumably draws the actual outline inside this strip.
        /// </summary>
        void UpdateAreaBounds()
        {
            // shapeDirection is normalized, so a squared magnitude below 0.5 can only mean a zero
            // direction. A circle alone may have size.y equal to 0.
            if (!IsFinite(shapeOrigin) || !IsFinite(shapeDirection) || !IsFinite(shapeSize)
                || shapeSize.x <= 0 || shapeDirection.sqrMagnitude < 0.5f
                || Shape != AttackTelegraphShape.Circle && shapeSize.y <= 0)
            {
                hasGeometry = false;
                line.enabled = false;
                return;
            }

            // Example: circle radius 3 with BoundaryWidth 0.1 gives an extent of 0.2, so the strip
            // runs 3.2 each way from the centre and is 6.4 wide. A cone uses its radius on both
            // axes.
            float boundaryExtent = Mathf.Max(0.001f, configuration.BoundaryWidth) * 2f;
            float longExtent = shapeSize.x + boundaryExtent;
            float crossExtent = (Shape == AttackTelegraphShape.Band ? shapeSize.y : shapeSize.x)
                + boundaryExtent;
            SetRendererLine(shapeOrigin - shapeDirection * longExtent,
                shapeOrigin + shapeDirection * longExtent, false);
            line.startWidth = line.endWidth = crossExtent * 2;
            properties.SetFloat(DisplayWidthId, crossExtent * 2);
            properties.SetFloat(StrokeWidthId, strokeWidth);
            // Lane and overlap properties are reset to a single-view state, since area shapes are
            // never passed through ApplySharedGroup.
            properties.SetFloat(LaneOffsetId, 0);
            properties.SetFloat(OverlapCountId, 1);
            properties.SetFloat(OverlapBlendId, 0);
            properties.SetFloat(LaneIndexId, 0);
            properties.SetFloat("_SourceOnly", 0);
            properties.SetFloat("_ShowSource", 0);
            line.SetPropertyBlock(properties);
        }

        /// <summary>
        /// DefaultExecutionOrder(10000) makes this run late in LateUpdate, after most gameplay
        /// scripts have placed their sources.
        /// </summary>
        void LateUpdate()
        {
            // The static frame stamp lets only the first presenting view do the per-frame work.
            if (!IsPresenting || lastPresentationFrame == Time.frameCount) return;
            lastPresentationFrame = Time.frameCount;
            Tick();
        }

        public void Tick() => Tick(0f);

        /// <summary>
        /// Updates every active view, not just this one. Each step depends on the one before:
        /// callbacks move geometry, appearance sets widths and reveal, overlaps decide groups, and
        /// group leaders then write the final renderer state.
        /// </summary>
        public void Tick(float layoutDelta)
        {
            if (!presenting) return;
            PruneInactiveViews();
            // Callbacks are gathered before any runs, so callbacks that clear or restart views do
            // not disturb this scan. Equal delegates shared by several views run once.
            GeometryUpdaters.Clear();
            for (int i = 0; i < ActiveViews.Count; i++)
            {
                Action updater = ActiveViews[i].geometryUpdater;
                if (updater != null && !GeometryUpdaters.Contains(updater)) GeometryUpdaters.Add(updater);
            }
            // The finally block empties the scratch list even if a callback throws.
            try { for (int i = 0; i < GeometryUpdaters.Count; i++) GeometryUpdaters[i](); }
            finally { GeometryUpdaters.Clear(); }

            // Appearance uses gameplay-clock time seen by this frame's presentation.
            // Fixed physics frames may advance several gameplay ticks between draws.
            for (int i = 0; i < ActiveViews.Count; i++)
            {
                AttackTelegraph view = ActiveViews[i];
                view.AdvanceAppearance(view.clock?.DeltaTime ?? 0f);
            }

            RefreshOverlaps();
            // Every view with geometry is a root or belongs to one, so calling ApplySharedGroup on
            // roots updates each line view, including ones that are alone.
            for (int i = 0; i < ActiveViews.Count; i++) if (ActiveViews[i].group == i) ApplySharedGroup(i);
        }

        /// <summary>
        /// A zero delta only recomputes values from the current age, which is how Begin initialises
        /// them.
        /// </summary>
        void AdvanceAppearance(float delta)
        {
            if (delta > 0f)
            {
                // Flow phase wraps within 0 to 1. Example: phase 0.9 plus 0.2 seconds at speed 1
                // gives 0.1.
                age = Mathf.Min(age + delta, Mathf.Max(appearanceSeconds, widthDuration));
                flowPhase = Mathf.Repeat(flowPhase + delta * flowSpeed, 1f);
            }
            float reveal = Mathf.SmoothStep(configuration.InitialReveal, 1f,
                Mathf.Clamp01(age / appearanceSeconds));
            // Without a width duration, the width snaps straight to the final value.
            float t = widthDuration <= 0f ? 1f : Mathf.Clamp01(age / widthDuration);
            // Quadratic ease-out. Example: t = 0.5 gives 0.75, so a width going from 0.2 to 0.1 is
            // at 0.125 halfway through.
            float eased = 1f - (1f - t) * (1f - t);
            strokeWidth = Mathf.Lerp(initialWidth, finalWidth, eased);
            properties.SetFloat(RevealId, reveal);
            properties.SetFloat(FlowPhaseId, flowPhase);
            // Area strips are rebuilt here, because their display width depends on the current
            // stroke width.
            if (Shape != AttackTelegraphShape.Line) UpdateAreaBounds();
        }

        /// <summary>
        /// Walks backwards, because removal happens during the scan.
        /// </summary>
        static void PruneInactiveViews()
        {
            // A renderer component can be destroyed independently of GameObject
            // inactivity; release its lease instead of leaving a dangling reference.
            for (int i = ActiveViews.Count - 1; i >= 0; i--)
            {
                AttackTelegraph view = ActiveViews[i];
                if (!view || !view.line || !view.IsPresenting)
                {
                    // A live view is removed through Clear, which also restores its sorting order.
                    // A destroyed one can only be dropped from the list.
                    if (view) view.Clear();
                    else ActiveViews.RemoveAt(i);
                    overlapDirty = true;
                }
            }
        }

        /// <summary>
        /// Builds the groups with parent links by index, always linking the higher root under the
        /// lower one. As a result, each group's root is its earliest registered member.
        /// </summary>
        static void RefreshOverlaps()
        {
            if (!overlapDirty) return;
            overlapDirty = false;

            // Strict axial tolerance keeps sideways rings and opposite laser angles
            // independent while all same-beam attackers share the leader's body.
            for (int i = 0; i < ActiveViews.Count; i++) ActiveViews[i].group = i;
            // Pairs are tested in index order. A merge happens only if every member of the later
            // group shares the axis with the earlier root's view, so chains cannot drift sideways
            // member by member.
            for (int a = 0; a < ActiveViews.Count; a++)
            for (int b = a + 1; b < ActiveViews.Count; b++)
            {
                if (!SharesVisibleAxis(ActiveViews[a], ActiveViews[b])) continue;
                int first = FindGroup(a), second = FindGroup(b);
                if (first == second) continue;
                // Keeps the lower index as the root.
                if (first > second) { int swap = first; first = second; second = swap; }
                bool complete = true;
                for (int i = 0; i < ActiveViews.Count; i++)
                    if (FindGroup(i) == second && !SharesAxis(ActiveViews[first], ActiveViews[i])) complete = false;
                // Only axial chains share a body. Sibling views at a common
                // origin can illuminate opposite directions simultaneously.
                if (complete) ActiveViews[second].group = first;
            }
            // Flattens each member to point straight at its root, then counts the group. Example:
            // three overlapping collinear beams at indices 0, 2 and 3 all end with group 0 and
            // OverlapCount 3.
            for (int i = 0; i < ActiveViews.Count; i++)
            {
                ActiveViews[i].group = FindGroup(i);
                ActiveViews[i].OverlapCount = 0;
                for (int j = 0; j < ActiveViews.Count; j++) if (FindGroup(j) == ActiveViews[i].group) ActiveViews[i].OverlapCount++;
            }
        }

        /// <summary>
        /// Follows parent links up to the view whose group is its own index.
        /// </summary>
        static int FindGroup(int index)
        {
            while (ActiveViews[index].group != index) index = ActiveViews[index].group;
            return index;
        }

        /// <summary>
        /// Two lines on one axis must also overlap along it. b's endpoints are projected onto a's
        /// unit direction, and the overlap with a's span from 0 to length must exceed 0.001.
        /// </summary>
        static bool SharesVisibleAxis(AttackTelegraph a, AttackTelegraph b)
        {
            if (!SharesAxis(a, b)) return false;
            // SharesAxis has already rejected lines with no XY direction, so this length is
            // non-zero.
            Vector2 delta = a.end - a.origin;
            float length = delta.magnitude;
            delta /= length;
            float first = Vector2.Dot(b.origin - a.origin, delta);
            float second = Vector2.Dot(b.end - a.origin, delta);
            // Example: a is 10 long and b projects to 4..15, giving min(10,15) − 4 = 6, so they
            // overlap. If b projects to 12..20, the result is 10 − 12 = −2, so they do not.
            float visible = Mathf.Max(0f, Mathf.Min(first, second));
            return Mathf.Min(length, Mathf.Max(first, second)) - visible > 0.001f;
        }

        static bool SharesAxis(AttackTelegraph a, AttackTelegraph b)
        {
            // Only lines with geometry that use the same config instance and line style can merge.
            if (a.Shape != AttackTelegraphShape.Line || b.Shape != AttackTelegraphShape.Line
                || !a.hasGeometry || !b.hasGeometry || a.configuration != b.configuration
                || a.lineStyle != b.lineStyle) return false;
            Vector2 first = (a.end - a.origin).normalized;
            Vector2 second = (b.end - b.origin).normalized;
            // Directions must match to within about 0.08 degrees in XY. Opposite beams give a dot
            // of −1 and stay separate.
            if (Vector2.Dot(first, second) < 0.999999f) return false;
            // The tolerance from the config is clamped to 0.0001..0.01 world units.
            float tolerance = Mathf.Clamp(a.configuration.MergeAxisTolerance, 0.0001f, 0.01f);
            Vector2 originOffset = b.origin - a.origin;
            Vector2 endOffset = b.end - a.origin;
            // The 2D cross product with the unit direction gives the perpendicular distance from
            // a's line. Example: a points along +X and b starts at (5, 0.005) from a's origin,
            // giving a cross of 0.005, which is on axis at tolerance 0.01. The origins' z values
            // must match too.
            return Mathf.Abs(a.origin.z - b.origin.z) <= tolerance
                && Mathf.Abs(first.x * originOffset.y - first.y * originOffset.x) <= tolerance
                && Mathf.Abs(first.x * endOffset.y - first.y * endOffset.x) <= tolerance;
        }

        /// <summary>
        /// The leader draws one body covering all members. Every other member keeps its own segment
        /// and is flagged source-only.
        /// </summary>
        static void ApplySharedGroup(int groupIndex)
        {
            AttackTelegraph shared = ActiveViews[groupIndex];
            // Area shapes and lines without geometry are always alone in their group, so there is
            // nothing to merge.
            if (shared.Shape != AttackTelegraphShape.Line || !shared.hasGeometry) return;
            Vector3 direction = (shared.end - shared.origin).normalized;
            // The body starts at the leader's own span, from 0 to its length along its direction.
            // Members can extend it backward or forward but never shrink it.
            float first = 0, final = Vector3.Distance(shared.origin, shared.end), width = shared.strokeWidth, reveal = 0;
            float deltaTime = 0;
            AttackTelegraphEndKind ending = shared.endKind;
            for (int i = 0; i < ActiveViews.Count; i++)
            {
                AttackTelegraph view = ActiveViews[i];
                if (view.group != groupIndex) continue;
                first = Mathf.Min(first, Vector3.Dot(view.origin - shared.origin, direction));
                float visibleEnd = Vector3.Dot(view.end - shared.origin, direction);
                // The ending comes from whichever member reaches farthest. On a tie, the earlier
                // value is kept.
                if (visibleEnd > final)
                {
                    final = visibleEnd;
                    ending = view.endKind;
                }
                // The merged body uses the thinnest stroke and the most advanced reveal in the
                // group.
                width = Mathf.Min(width, view.strokeWidth);
                reveal = Mathf.Max(reveal, view.properties.GetFloat(RevealId));
                // The largest clock step among members advances the shared phase, so one member's
                // paused or missing clock does not stall the group.
                deltaTime = Mathf.Max(deltaTime, view.clock?.DeltaTime ?? 0f);
            }
            // On the first pass the leader's own phase seeds the shared phase. After that, the
            // stored shared phase advances at the leader's flow speed.
            float sharedPhase = shared.sharedPhaseInitialized
                ? Mathf.Repeat(shared.sharedFlowPhase + deltaTime * shared.flowSpeed, 1f)
                : shared.flowPhase;
            // The anchor moves by however far the leader's origin moved since the last pass, so
            // the pattern travels with a moving source.
            Vector3 sharedAnchor = shared.sharedPhaseInitialized
                ? shared.patternAnchor + (shared.origin - shared.previousSourceOrigin)
                : shared.origin;
            for (int i = 0; i < ActiveViews.Count; i++)
            {
                AttackTelegraph view = ActiveViews[i];
                if (view.group != groupIndex) continue;
                view.sharedFlowPhase = sharedPhase;
                view.sharedPhaseInitialized = true;
                view.patternAnchor = sharedAnchor;
                view.previousSourceOrigin = view.origin;
                view.DrawsSharedBody = view == shared;
                // A member hides its source marker when an earlier member of the group has an
                // origin within 0.001 units of it.
                bool showSource = true;
                for (int j = 0; j < i; j++)
                    if (ActiveViews[j].group == groupIndex
                        && Vector3.SqrMagnitude(ActiveViews[j].origin - view.origin) < 0.000001f)
                        showSource = false;
                // Example: the leader's origin is at 0 on the axis and a member starts at −2. Then
                // first is −2, the body starts 2 units behind the leader, and the leader's
                // _SourceDistance is 2.
                Vector3 from = view == shared ? shared.origin + direction * first : view.origin;
                Vector3 to = view == shared ? shared.origin + direction * final : view.end;
                float displayWidth = view == shared ? width : view.strokeWidth;
                view.line.SetPosition(0, from);
                view.line.SetPosition(1, to);
                view.line.startWidth = view.line.endWidth = displayWidth;
                // The leader is always drawn. Other members are drawn only when they still show
                // their source.
                view.line.enabled = view == shared || showSource;
                view.properties.SetFloat(LineLengthId, Vector3.Distance(from, to));
                view.properties.SetFloat(StrokeWidthId, displayWidth);
                view.properties.SetFloat(DisplayWidthId, displayWidth);
                view.properties.SetFloat(LaneOffsetId, 0);
                view.properties.SetFloat(OverlapCountId, view.OverlapCount);
                view.properties.SetFloat(OverlapBlendId, 0);
                view.properties.SetFloat(LaneIndexId, view.sortingSlot);
                view.properties.SetFloat(FlowPhaseId, sharedPhase);
                view.properties.SetFloat("_SourceOnly", view == shared ? 0f : 1f);
                view.properties.SetFloat("_ShowSource", showSource ? 1f : 0f);
                // Distance along the axis from where this renderer starts to the view's own
                // origin. It is 0 for members, which draw from their own origin.
                view.properties.SetFloat("_SourceDistance", Vector3.Dot(view.origin - from, direction));
                // Measured in pattern lengths. Example: a start 3 units past the anchor with a
                // pattern length of 0.5 gives an offset of 6, which keeps dashes aligned across
                // members.
                view.properties.SetFloat("_PatternOffset", Vector3.Dot(from - sharedAnchor, direction)
                    / Mathf.Max(0.1f, view.configuration.GetStyle(view.lineStyle).PatternLength));
                AttackTelegraphEndKind viewEnding = view == shared ? ending : view.endKind;
                view.properties.SetFloat(ClippedId, viewEnding == AttackTelegraphEndKind.Open ? 0f : 1f);
                view.properties.SetFloat("_EndKind", (float)viewEnding);
                // Only the leader takes the group's maximum reveal. Members keep the reveal value
                // written by their own AdvanceAppearance.
                if (view == shared) view.properties.SetFloat(RevealId, reveal);
                view.line.SetPropertyBlock(view.properties);
            }
        }

        /// <summary>
        /// Releases the lease and resets to an idle state without changing LeaseVersion. It is safe
        /// to call more than once, since the list removal and sorting restore are conditional.
        /// </summary>
        public void Clear()
        {
            EnsureRenderer();
            bool wasPresenting = presenting;
            presenting = false;
            hasGeometry = false;
            OverlapCount = 1;
            // The groups are rebuilt only if this view was actually registered.
            if (ActiveViews.Remove(this)) overlapDirty = true;
            clock = null;
            geometryUpdater = null;
            configuration = null;
            sharedPhaseInitialized = false;
            DrawsSharedBody = false;
            Shape = AttackTelegraphShape.Line;
            age = flowPhase = initialWidth = finalWidth = widthDuration = 0f;
            strokeWidth = 0f;
            origin = end = Vector3.zero;
            properties.Clear();
            if (!line) return;
            // The sorting order is restored only if Begin set it, so a never-leased view keeps its
            // inspector value.
            if (wasPresenting) line.sortingOrder = originalSortingOrder;
            line.enabled = false;
            if (line.positionCount >= 2) { line.SetPosition(0, Vector3.zero); line.SetPosition(1, Vector3.zero); }
            line.SetPropertyBlock(properties);
        }

        void OnDisable() => Clear();

        void OnDestroy() => Clear();

        /// <summary>
        /// Runs before the first scene loads, so static lists and frame stamps cannot carry stale
        /// views into a new play session when statics survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetActiveViews()
        {
            ActiveViews.Clear();
            GeometryUpdaters.Clear();
            overlapDirty = false;
            lastPresentationFrame = -1;
        }

        /// <summary>
        /// Convenience form with no terrain layers and no target, so the only outcomes are an open
        /// end or a surface hit.
        /// </summary>
        public static Vector3 ResolveVisibleEnd(Vector3 origin, Vector3 end,
            AttackTelegraphHitMode hitMode, LayerMask layers, out bool clipped)
        {
            Vector3 visible = ResolveVisibleEnd(origin, end, hitMode, layers, 0,
                null, out AttackTelegraphEndKind ending);
            clipped = ending != AttackTelegraphEndKind.Open;
            return visible;
        }

        /// <summary>
        /// Exact terrain receipt. A target is visible only if it is nearer than
        /// terrain and lies within the terminal target hurtbox along the ray.
        /// </summary>
        public static Vector3 ResolveVisibleEnd(Vector3 origin, Vector3 end,
            AttackTelegraphHitMode hitMode, LayerMask layers, LayerMask terrainLayers,
            DALROVO.CoreSystem.Core target, out AttackTelegraphEndKind ending)
        {
            // Unless a hit says otherwise, the line is reported as reaching its requested end with
            // nothing in the way.
            ending = AttackTelegraphEndKind.Open;
            // Penetrating attacks always show their full length.
            if (hitMode == AttackTelegraphHitMode.Penetrate) return end;

            // Only the XY plane is tested, because the check uses 2D physics. Each returned hit
            // point takes the origin's z.
            Vector2 delta = end - origin;
            float maximum = delta.magnitude;
            if (maximum <= 0.001f) return end;
            RaycastHit2D receipt = Physics2D.Raycast(origin, delta / maximum, maximum, layers);
            if (!receipt) return end;
            // Any hit clips the line at the hit point, unless the target check below moves the end
            // further along.
            ending = AttackTelegraphEndKind.Surface;

            // When the first collider hit belongs to the target, the line may continue into that
            // collider toward the target's damage position.
            if (target && PhysicUtilities.GetCore(receipt.collider) == target)
            {
                // Stop before the physical hurtbox, not at its logical center.
                Vector2 direction = delta / maximum;
                // The damage position is projected onto the ray. Example: a ray along +X from
                // (0,0) meets the collider at 4 and the damage position is (5, 0.3), so the
                // candidate point is (5, 0).
                float distance = Vector2.Dot(target.DamagePosition - origin, direction);
                Vector2 candidate = (Vector2)origin + direction * distance;
                // The candidate counts only if it lies past the first contact, within range, and
                // inside the collider that was hit.
                if (distance > receipt.distance && distance <= maximum
                    && receipt.collider.OverlapPoint(candidate))
                {
                    // Terrain between the origin and the candidate wins, and the ending stays
                    // Surface.
                    RaycastHit2D occluder = Physics2D.Raycast(origin, direction, distance,
                        terrainLayers);
                    if (occluder)
                        return new Vector3(occluder.point.x, occluder.point.y, origin.z);
                    ending = AttackTelegraphEndKind.Target;
                    return new Vector3(candidate.x, candidate.y, origin.z);
                }
            }
            return new Vector3(receipt.point.x, receipt.point.y, origin.z);
        }

        /// <summary>
        /// Mirrors projectile origin/facing/aim resolution for exact line display.
        /// Random spread changes origin and remains excluded from this projection.
        /// </summary>
        public static bool TryResolveLine(ProjectileSpawnInfo info,
            Vector3 spawnBase, Vector3 corePosition, int facing, bool forceAim,
            Vector3? aimTarget, float displayLength,
            out Vector3 origin, out Vector3 end)
        {
            origin = end = Vector3.zero;
            // Any random position, or a random direction with a real angle range, cannot be shown
            // exactly, so no line is produced.
            if (displayLength <= 0f || float.IsNaN(displayLength)
                || float.IsInfinity(displayLength) || info.RandomPosition != Vector2.zero
                || (info.randomDirection && info.minAngle != info.maxAngle)) return false;
            // A random direction whose min and max angles are equal is just a fixed angle, applied
            // as minAngle.
            return TryResolveBoundaryLine(info, spawnBase, corePosition, facing, forceAim,
                aimTarget, displayLength, Vector2.zero,
                info.randomDirection ? info.minAngle : 0f, out origin, out end);
        }

        /// <summary>
        /// Projects an exact realized spawn transform. The caller supplies the
        /// same random offset and signed angle draw recorded on the lease.
        /// </summary>
        public static bool TryResolveBoundaryLine(ProjectileSpawnInfo info,
            Vector3 spawnBase, Vector3 corePosition, int facing, bool forceAim,
            Vector3? aimTarget, float displayLength, Vector2 randomOffset,
            float angleOffset, out Vector3 origin, out Vector3 end)
        {
            origin = end = Vector3.zero;
            // displayLength and angleOffset are packed into one vector only so that a single
            // finiteness check covers both.
            if (displayLength <= 0f || !IsFinite(new Vector3(displayLength, angleOffset, 0)))
                return false;

            // The source is the core position or the spawn base. The info's offset is applied with
            // the given facing, plus any caller-supplied random offset.
            Vector3 sourceBase = info.OnCorePosition ? corePosition : spawnBase;
            origin = VectorUtilities.PosFromOffSet(sourceBase, info.offset, facing) + (Vector3)randomOffset;
            // A zero depth offset pins the origin to z = 0. Otherwise it sits at the source's z
            // plus the offset.
            origin.z = info.DepthOffset == 0f ? 0f : sourceBase.z + info.DepthOffset;

            Vector2 direction = info.direction;
            // Aiming changes both facing and direction, but only when a target exists and is not
            // at the origin in XY.
            if (forceAim || info.AimAtTarget)
            {
                if (aimTarget.HasValue)
                {
                    Vector2 toTarget = ((Vector2)(aimTarget.Value - origin)).normalized;
                    if (toTarget != Vector2.zero)
                    {
                        // Facing follows the target's side, with x ≥ 0 treated as right. The
                        // direction's x is flipped to be non-negative. Example: toTarget (−0.6,
                        // 0.8) gives facing −1 and direction (0.6, 0.8).
                        facing = toTarget.x >= 0 ? 1 : -1;
                        direction = new Vector2(toTarget.x * facing, toTarget.y);
                    }
                }
            }

            float angle = direction == Vector2.zero
                ? 0f
                : VectorUtilities.AngleFromVector2(direction, facing);
            // The angle offset flips with facing, so a positive offset turns the same way relative
            // to the facing direction.
            angle += angleOffset * facing;
            // The end lies displayLength from the origin at the given angle in degrees. Example:
            // at an angle of 90 with length 5, the end is the origin plus (0, 5, 0).
            end = origin + Quaternion.Euler(0, 0, angle) * Vector3.right * displayLength;
            return IsFinite(origin) && IsFinite(end);
        }

        /// <summary>
        /// Resolves Box2D's unchanged legacy damage axis: the centerline extends
        /// bounds.width; the outline, stroke, and hurtbox use bounds.height.
        /// </summary>
        public static bool TryResolveBox(Rect bounds, Vector3 basis, int facing,
            Quaternion rotation, out Vector3 start, out Vector3 finish, out float width)
        {
            // bounds.position is used as the offset from the basis, with facing applied, and the
            // width runs along the rotated X axis.
            Vector3 center = VectorUtilities.PosFromOffSet(basis, bounds.position, facing);
            Vector3 half = rotation * Vector3.right * (bounds.width * 0.5f);
            start = center - half;
            finish = center + half;
            // Example: bounds 4 × 1 with no rotation give start and finish 2 units either side of
            // the centre on X, and a width of 1.
            width = bounds.height;
            return bounds.width > 0 && width > 0
                && IsFinite(start) && IsFinite(finish) && IsFinite(new Vector3(width, 0));
        }

        /// <summary>
        /// Also used for Vector2 values, which convert to Vector3 with z set to 0.
        /// </summary>
        static bool IsFinite(Vector3 value) =>
            !float.IsNaN(value.x) && !float.IsInfinity(value.x)
            && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
            && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
    }
}
