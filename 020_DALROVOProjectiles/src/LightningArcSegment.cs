/*
 * Draws one lightning arc between two anchors from a set of LineRenderers: a glow and core main
 * path, branches, filaments and cross-links off that path, impact and body lines at the target,
 * and emission lines at the source. Play takes a lease from the owning visual, and each Tick
 * advances age on a gameplay clock and steps the playback state machine. Tick then sets one alpha
 * and width for the frame and rebuilds or remaps the geometry. Between noise refreshes the noisy
 * shape is remapped onto the moved endpoints, and contact and body points are kept in the
 * surface's local space so they follow a moving collider. Pulse and SetRelayExit restart parts of
 * the animation on a segment that is already playing. Completion or ForceReturn notifies the
 * owner, resets every field to idle and hands the GameObject back to the pool.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Lets Unity's serializer resolve references recorded under the DALROVO.Runtime namespace to
    /// this type.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public sealed class LightningArcSegment : MonoBehaviour
    {
        /// <summary>
        /// Used when Play receives no owner clock, and again once the owner clock is dropped on
        /// release or when the arc leaves the Active phase.
        /// </summary>
        static readonly IGameplayClock ProjectileDomainClock = GameplayClock.For(TimeDomain.Projectile);
        /// <summary>
        /// Set to .65 on every body line after the first, through a property block in
        /// CacheAuthoredColors.
        /// </summary>
        static readonly int JunctionOpacityId = Shader.PropertyToID("_JunctionOpacity");
        /// <summary>
        /// Written on the glow and core lines by ApplyMainJunctions to show or hide the junction at
        /// the start of the path.
        /// </summary>
        static readonly int StartJunctionOpacityId = Shader.PropertyToID("_StartJunctionOpacity");
        static readonly int EndJunctionOpacityId = Shader.PropertyToID("_EndJunctionOpacity");
        [SerializeField]
        LineRenderer glowLine;
        [SerializeField]
        LineRenderer coreLine;
        [SerializeField]
        LineRenderer[] branchLines = new LineRenderer[0];
        [SerializeField]
        LineRenderer[] impactLines = new LineRenderer[0];
        [SerializeField]
        LineRenderer[] filamentLines = new LineRenderer[0];
        [SerializeField]
        LineRenderer[] crossLines = new LineRenderer[0];
        [SerializeField]
        LineRenderer[] sourceLines = new LineRenderer[0];
        [SerializeField]
        LineRenderer[] bodyLines = new LineRenderer[0];
        /// <summary>
        /// Start and end anchors are resolved on every geometry update; the end anchor's Surface
        /// collider decides whether contact and body lines follow a surface.
        /// </summary>
        readonly LightningArcAnchor startAnchor = new LightningArcAnchor();
        readonly LightningArcAnchor endAnchor = new LightningArcAnchor();
        /// <summary>
        /// Read only while IsRelay is set; it gives the point where the relayed strike leaves the
        /// surface.
        /// </summary>
        readonly LightningArcAnchor relayExitAnchor = new LightningArcAnchor();
        /// <summary>
        /// Holds the clamped alpha from the last ApplyAlpha call; SetRelayExit reapplies it and the
        /// loop gradient multiplies its keys by it.
        /// </summary>
        float lastAlpha = 1f;
        /// <summary>
        /// These key arrays are preallocated and refilled on each loop-gradient frame, so the
        /// geometric loop allocates no new keys per frame.
        /// </summary>
        readonly GradientColorKey[] loopGlowColors = new GradientColorKey[2];
        readonly GradientColorKey[] loopCoreColors = new GradientColorKey[2];
        readonly GradientAlphaKey[] loopGlowAlphas = new GradientAlphaKey[8];
        readonly GradientAlphaKey[] loopCoreAlphas = new GradientAlphaKey[8];

        LightningArcVisual owner;
        LightningArcPlaybackState playback;
        LightningArcVisualData data;
        /// <summary>
        /// The main path is shared by the glow and core lines, and filaments, cross-links and
        /// branch starts are all derived from it.
        /// </summary>
        Vector3[] positions;
        Color glowStartColor;
        Color glowEndColor;
        Color coreStartColor;
        Color coreEndColor;
        float refreshElapsed;
        /// <summary>
        /// Incremented on every noise refresh and shifted on every pulse; every sub-line seeds from
        /// it, so a change re-randomizes the whole arc.
        /// </summary>
        int noiseSeed;
        /// <summary>
        /// Compared together with LeaseId in MatchesLease and passed back to the owner, so a pooled
        /// segment reused by another play is not mistaken for the old one.
        /// </summary>
        int generation;
        bool playing;
        bool returning;
        Vector3[][] branchPositions;
        Color[] branchColors;
        Color[] impactColors;
        float age;
        float glowWidth;
        float coreWidth;
        bool colorsCached;
        Vector3[][] filamentPositions;
        Vector3[][] crossPositions;
        Color[] filamentColors;
        Color[] crossColors;
        Vector2[] filamentSpans;
        /// <summary>
        /// A value of zero means no repeat pulses; in that case ReturnPhase is fixed at 1 and the
        /// impact fade uses the slower rate.
        /// </summary>
        float pulseInterval;
        /// <summary>
        /// Set only by Play with a positive interval; it makes SetRelayExit ignore the call.
        /// </summary>
        bool repeatTether;
        /// <summary>
        /// Holds +1 or -1 and is flipped on every pulse, so the recoil bend alternates sides.
        /// </summary>
        float pulseSide;
        IGameplayClock activeClock;
        Projectile clockOwner;
        /// <summary>
        /// The projectile's SpawnGeneration captured at Play; a different value later means the
        /// pooled projectile was respawned for another use.
        /// </summary>
        int projectileGeneration;
        /// <summary>
        /// These are the endpoints the current positions were built for; RemapGeometry needs them
        /// to carry the noisy shape onto new endpoints.
        /// </summary>
        Vector3 geometryStart;
        Vector3 geometryEnd;
        bool geometryValid;
        bool linesVisible;
        Vector3[][] impactPositions;
        Vector3[][] impactLocalPositions;
        Vector3[][] sourcePositions;
        Vector3[][] sourceLocalPositions;
        Color[] sourceColors;
        bool showEmission;
        /// <summary>
        /// The contact fields cache the surface, its matrix and the target used for the last impact
        /// and body build, so later frames can reuse the local-space points.
        /// </summary>
        bool contactGeometryValid;
        Collider2D contactSurface;
        Matrix4x4 contactMatrix;
        Vector3 contactOrigin;
        Vector3 contactJunctionLocalPoint;
        /// <summary>
        /// Set once the surface is gone; from then on impact and body points are only translated
        /// with the target and are not rebuilt.
        /// </summary>
        bool contactFrozen;
        Vector3 emissionOrigin;
        Vector3 emissionDirection;
        int emissionSeed;
        bool emissionGeometryValid;
        float emissionScale;
        float relayAge;
        float[] impactWidths;
        float[] sourceWidths;
        Vector3[][] bodyPositions;
        Vector3[][] bodyLocalPositions;
        Color[] bodyColors;
        float[] bodyWidths;
        float bodyAge;
        bool showBody;
        /// <summary>
        /// Set after a body pass in which the body was out of time or not shown; ApplyBodyAlpha
        /// then leaves the body lines untouched until Play, Pulse, SetRelayExit or a return landing
        /// clears it.
        /// </summary>
        bool bodyDormant;
        bool returnToTarget;
        int returnDirectionSeed;
        /// <summary>
        /// Becomes true when ReturnPhase reaches .72 on a return arc; the body animation restarts
        /// from that moment.
        /// </summary>
        bool returnLanded;
        bool geometricReturnLoop;
        bool loopGradientApplied;
        Gradient authoredGlowGradient;
        Gradient authoredCoreGradient;
        Gradient loopGlowGradient;
        Gradient loopCoreGradient;
        MaterialPropertyBlock lineProperties;
        float appliedSourceScale;
        float appliedTargetScale;
        /// <summary>
        /// The sortedLines, authoredLayers and authoredOrders arrays share one index: glow, core,
        /// then the branch, impact, filament, cross, source and body arrays in that order.
        /// </summary>
        LineRenderer[] sortedLines;
        int[] authoredLayers;
        int[] authoredOrders;
        int lowestAuthoredOrder;
        bool sortingApplied;
        int appliedLayer;
        int appliedOrder;

        public int LeaseId { get; private set; }
        internal bool IsRelay { get; private set; }
        /// <summary>
        /// Falls back to the projectile-domain clock whenever no owner clock is held.
        /// </summary>
        internal IGameplayClock Clock => activeClock ?? ProjectileDomainClock;
        /// <summary>
        /// Recoil pulls the path end back only during the Active phase; in every other phase the
        /// main path reaches the target junction.
        /// </summary>
        float CurrentRecoil => playback.Phase == LightningArcPlaybackPhase.Active ? LightningArcPathUtility.RecoilWeight(age, pulseInterval) : 0f;
        /// <summary>
        /// The fraction of the repeat interval that has passed; for example, age .36 with interval
        /// .5 gives .72, the landing point for return arcs.
        /// </summary>
        float ReturnPhase => pulseInterval > 0f ? age / pulseInterval : 1f;

        /// <summary>
        /// The authored values are captured before any script can change colors or widths.
        /// </summary>
        void Awake() { CacheAuthoredColors(); }

        void OnEnable()
        {
            // A pooled object that is enabled while idle shows no points left from its previous
            // use.
            if (!playing) ClearLines();
        }

        void Update() { Tick(); }

        internal void Tick()
        {
            if (!playing || data == null) return;
            // The cast to object skips Unity's overloaded null check, so a projectile that was set
            // and then destroyed is still noticed; the !clockOwner test below then catches the
            // destruction.
            if ((object)clockOwner != null)
            {
                // The arc starts releasing when its projectile is destroyed, disabled, inactive or
                // respawned; BeginRelease clears clockOwner, so this check fires once.
                if (!clockOwner || clockOwner.isDisable || !clockOwner.gameObject.activeInHierarchy || clockOwner.SpawnGeneration != projectileGeneration)
                {
                    BeginRelease();
                }
            }
            // The clock is read after a possible release, so a released arc already runs on the
            // projectile-domain clock this frame.
            float delta = Clock.DeltaTime;
            // A zero or negative delta, as in a pause, freezes age, fade and geometry alike.
            if (delta <= 0f) return;
            age += delta;
            bodyAge += delta;
            // A return arc lands once at 72% of its phase; landing restarts the body animation and
            // forces contact to be rebuilt.
            if (returnToTarget && !returnLanded && ReturnPhase >= .72f)
            {
                returnLanded = true;
                bodyAge = 0f;
                bodyDormant = false;
                contactGeometryValid = false;
            }
            if (IsRelay) relayAge += delta;
            // Advance moves the playback phase and returns the release weight that scales alpha
            // and width below.
            float release = playback.Advance(delta, data.ResolvedMaxActiveDuration, data.ResolvedPostReleaseHoldDuration, data.ResolvedFadeDuration);
            if (playback.Phase == LightningArcPlaybackPhase.Complete)
            {
                // ReturnToPool resets all state, so nothing after it may run this frame.
                ReturnToPool();
                return;
            }
            // Outside the Active phase the fade runs on the projectile-domain clock, not the
            // owner's clock.
            if (playback.Phase != LightningArcPlaybackPhase.Active)
            {
                activeClock = null;
                clockOwner = null;
            }
            // Flicker swings between .7 and 1.0; adding generation offsets the phase between
            // segments.
            float flicker = 0.85f + 0.15f * Mathf.Sin(age * 83f + generation);
            float dischargeFlicker = playback.Phase == LightningArcPlaybackPhase.Fade ? LightningArcDischargeUtility.ReleaseFlicker(release) : 1f;
            // A geometric loop stays fully visible until phase .64 and then fades smoothly to zero
            // at .9; return arcs and plain strikes use their own visibility curves.
            float strikeVisibility = geometricReturnLoop
                ? 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.64f, .9f, ReturnPhase))
                : returnToTarget
                ? LightningArcPathUtility.ReturnStrikeVisibility(ReturnPhase)
                : LightningArcPathUtility.StrikeVisibility(age, pulseInterval);
            // When the frame is too faint, lines are disabled and geometry is not updated, so
            // refreshElapsed does not advance either.
            float alpha = release * dischargeFlicker * flicker * strikeVisibility;
            SetLinesVisible(alpha > .0001f);
            if (!linesVisible) return;
            ApplyAlpha(alpha);
            // The width runs from 65% at zero release to full width, and a discharge flicker can
            // narrow it to 45%; for example, release .5 with no flicker gives .825.
            float width = Mathf.Lerp(.65f, 1f, release) * Mathf.Lerp(.45f, 1f, dischargeFlicker);
            // Return arcs are .82 wide before phase .48 and 1.12 after it, while geometric loops
            // stay at .95.
            if (returnToTarget) width *= geometricReturnLoop ? .95f : ReturnPhase < .48f ? .82f : 1.12f;
            glowLine.widthMultiplier = glowWidth * width;
            coreLine.widthMultiplier = coreWidth * width;

            float interval = data.ResolvedNoiseRefreshInterval;
            refreshElapsed += delta;
            // A refresh happens when the geometry is invalid, when the interval is zero or less
            // (every frame), or when the interval has elapsed.
            bool refresh = !geometryValid || interval <= 0f || refreshElapsed >= interval;
            if (refresh)
            {
                // The remainder is carried over: with interval .05 and elapsed .07, .02 carries
                // into the next period.
                refreshElapsed = interval > 0f ? refreshElapsed % interval : 0f;
                noiseSeed++;
            }
            UpdateGeometry(refresh);
        }

        void OnDisable()
        {
            // If the segment is disabled from outside while still playing, the owner is still
            // notified so it can release the lease; during ReturnToPool the returning flag blocks
            // a second notification.
            if (playing && !returning)
            {
                owner?.HandleSegmentCompleted(this, generation, LeaseId);
                ResetState();
                return;
            }
            ResetState();
        }

        /// <summary>
        /// CacheAuthoredColors must run first, because the filament buffers resized below are
        /// allocated there; loop gradients left by a previous use are restored next.
        /// </summary>
        internal void Play(LightningArcVisual visualOwner, int visualGeneration, int leaseId, LightningArcEndpoint start, LightningArcEndpoint end, LightningArcVisualData visualData, float repeatInterval = 0, IGameplayClock ownerClock = null, Projectile sourceProjectile = null, bool targetReturnArc = false)
        {
            CacheAuthoredColors();
            RestoreLoopGradients();
            owner = visualOwner;
            generation = visualGeneration;
            LeaseId = leaseId;
            returnToTarget = targetReturnArc;
            // A geometric loop requires both a return arc and the visual data's loop flag.
            geometricReturnLoop = targetReturnArc && visualData.GeometricReturnLoop;
            startAnchor.Set(start);
            endAnchor.Set(end);
            // The body lines are shown only when the end anchor sits on a surface collider.
            showBody = endAnchor.Surface;
            bodyAge = 0f;
            bodyDormant = false;
            relayExitAnchor.Clear();
            IsRelay = false;
            // ApplyMainJunctions runs after returnToTarget, geometricReturnLoop and IsRelay are
            // set, because it reads all three.
            ApplyMainJunctions();
            relayAge = 0f;
            showEmission = start.IsEmission;
            contactGeometryValid = false;
            contactFrozen = false;
            emissionGeometryValid = false;
            data = visualData;
            activeClock = ownerClock;
            clockOwner = sourceProjectile;
            projectileGeneration = sourceProjectile ? sourceProjectile.SpawnGeneration : 0;
            pulseInterval = repeatInterval;
            repeatTether = repeatInterval > 0f;
            age = 0f;
            refreshElapsed = 0f;
            // The seed mixes the visual generation, the lease and the instance id, so concurrent
            // segments and successive plays get different noise.
            noiseSeed = visualGeneration * 486187739 + leaseId * 16777619 + GetInstanceID();
            returnDirectionSeed = noiseSeed;
            returnLanded = false;
            // The low bit of the seed picks the side of the first recoil bend.
            pulseSide = (noiseSeed & 1) == 0 ? 1f : -1f;
            playing = true;
            returning = false;
            playback.Reset();
            int count = visualData.ResolvedPointCount;
            // Main and filament buffers are reallocated only when the point count changes;
            // filament buffers must match the main path length because filament lines use
            // positions.Length as their point count.
            if (positions == null || positions.Length != count) positions = new Vector3[count];
            for (int i = 0; i < filamentPositions.Length; i++)
                if (filamentPositions[i] == null || filamentPositions[i].Length != count) filamentPositions[i] = new Vector3[count];
            // SetLinesVisible returns early when lines are already visible, so source lines are
            // set explicitly right after it to match showEmission.
            SetLinesVisible(true);
            foreach (LineRenderer line in sourceLines)
                if (line) line.enabled = showEmission;
            ApplyAlpha(1f);
            // Geometry is built immediately, so the first rendered frame is not empty before the
            // next Tick.
            UpdateGeometry(true);
        }

        internal void BeginRelease() { BeginReleaseWithHold(0f); }

        /// <summary>
        /// This does nothing when idle; the extra hold goes to the playback state, and the owner
        /// clock is dropped so the release runs on the projectile-domain clock.
        /// </summary>
        internal void BeginReleaseWithHold(float additionalHoldDuration)
        {
            if (!playing) return;
            playback.BeginReleaseWithHold(additionalHoldDuration);
            activeClock = null;
            clockOwner = null;
        }

        /// <summary>
        /// Lets the owner confirm that a cached segment reference still serves the same lease after
        /// pooling may have reused it.
        /// </summary>
        internal bool MatchesLease(LightningArcVisual expectedOwner, int expectedGeneration, int expectedLease)
            => playing && owner == expectedOwner && generation == expectedGeneration && LeaseId == expectedLease;

        /// <summary>
        /// Repeat tethers ignore relay exits; a segment that was only pulsing stops pulsing and
        /// restarts its age, so the strike is shown steadily.
        /// </summary>
        internal void SetRelayExit(LightningArcEndpoint exit)
        {
            if (!playing || repeatTether) return;
            if (pulseInterval > 0f)
            {
                pulseInterval = 0f;
                age = 0f;
                SetLinesVisible(true);
                ApplyAlpha(1f);
            }
            relayExitAnchor.Set(exit);
            IsRelay = true;
            ApplyMainJunctions();
            relayAge = 0f;
            contactGeometryValid = false;
            contactFrozen = false;
            // The body animation restarts only when the end anchor sits on a surface that the
            // relay passes through.
            if (endAnchor.Surface)
            {
                bodyAge = 0f;
                bodyDormant = false;
            }
            // Reapplying the last alpha switches impact lines to the relay release formula at
            // once.
            ApplyAlpha(lastAlpha);
            // Passing false keeps the current noise; contactGeometryValid was cleared above, so
            // contact is still rebuilt toward the new exit.
            UpdateGeometry(false);
        }

        /// <summary>
        /// Re-pulses toward the end anchor's current endpoint.
        /// </summary>
        internal void Pulse() { Pulse(endAnchor.Capture()); }

        internal void Pulse(float repeatInterval)
        {
            // Negative intervals are clamped to zero, which turns repeat pulsing off.
            pulseInterval = Mathf.Max(0f, repeatInterval);
            Pulse();
        }

        /// <summary>
        /// Each pulse restarts the strike: a new end anchor, fresh contact and body, age zero, a
        /// seed shifted by 113 for a new shape, a linear congruential step of the return seed, and
        /// the opposite recoil side.
        /// </summary>
        internal void Pulse(LightningArcEndpoint endpoint)
        {
            if (!playing) return;
            endAnchor.Set(endpoint);
            ApplyMainJunctions();
            showBody = endAnchor.Surface;
            bodyAge = 0f;
            bodyDormant = false;
            contactGeometryValid = false;
            contactFrozen = false;
            age = 0f;
            refreshElapsed = 0f;
            noiseSeed += 113;
            returnDirectionSeed = returnDirectionSeed * 1664525 + 1013904223;
            returnLanded = false;
            pulseSide = -pulseSide;
            SetLinesVisible(true);
            ApplyAlpha(1f);
            UpdateGeometry(true);
        }

        internal void ForceReturn()
        {
            if (playing) ReturnToPool();
        }

        /// <summary>
        /// Without both main lines or the path buffer no arc can be drawn, so the segment returns
        /// itself to the pool.
        /// </summary>
        void UpdateGeometry(bool refresh)
        {
            if (!glowLine || !coreLine || positions == null)
            {
                ReturnToPool();
                return;
            }

            // Both anchors are resolved before their JunctionPosition and Style are read; the end
            // anchor's result is the contact target.
            startAnchor.Resolve();
            Vector3 target = endAnchor.Resolve();
            Vector3 start = startAnchor.JunctionPosition;
            Vector3 end = endAnchor.JunctionPosition;
            UpdateActorStyle();
            // Return arcs are built around the end point only; branches are cleared, and the
            // contact direction points from the end toward the middle of the path.
            if (returnToTarget)
            {
                if (geometricReturnLoop)
                {
                    LightningArcPathUtility.FillGeometricReturnLoop(positions, end, endAnchor.Style.Scale, returnDirectionSeed, noiseSeed, LightningArcPathUtility.GeometricLoopProgress(ReturnPhase));
                }
                else
                {
                    LightningArcPathUtility.FillReturnArc(positions, end, endAnchor.Style.Scale, ReturnPhase, returnDirectionSeed, noiseSeed);
                }
                glowLine.positionCount = positions.Length;
                coreLine.positionCount = positions.Length;
                glowLine.SetPositions(positions);
                coreLine.SetPositions(positions);
                RebuildNetwork();
                foreach (LineRenderer line in branchLines)
                    if (line) line.positionCount = 0;
                UpdateContact(target, (positions[positions.Length / 2] - end).normalized, refresh);
                // The loop gradient is written after ApplyAlpha earlier in the same Tick, so it
                // uses this frame's lastAlpha.
                if (geometricReturnLoop) ApplyLoopGradients();
                return;
            }
            // The drawn path ends at middle, which recoil pulls back from the end and out to one
            // side; at distance 2 with full recoil, middle sits .7 back and .315 sideways.
            Vector3 direction = (end - start).normalized;
            Vector3 normal = new Vector3(-direction.y, direction.x, 0f);
            Vector3 middle = end + (-direction + normal * (pulseSide * .45f))
                * (Mathf.Min(Vector3.Distance(start, end) * .35f, .9f) * CurrentRecoil);
            // A refresh rebuilds the path; otherwise movement of more than .001 in either endpoint
            // remaps it, unless a near-zero length makes remapping undefined.
            if (refresh || !geometryValid)
            {
                RebuildGeometry(start, middle);
            }
            else if ((start - geometryStart).sqrMagnitude > .000001f || (middle - geometryEnd).sqrMagnitude > .000001f)
            {
                Vector3 oldDelta = geometryEnd - geometryStart;
                Vector3 newDelta = middle - start;
                if (oldDelta.sqrMagnitude > .000001f && newDelta.sqrMagnitude > .000001f)
                {
                    RemapGeometry(start, middle);
                }
                else
                {
                    RebuildGeometry(start, middle);
                }
            }
            // Contact uses the real target and the arc direction, not the recoiled path end.
            UpdateContact(target, direction, refresh);
            UpdateEmission(start, direction);
        }

        /// <summary>
        /// Stores the endpoints so later frames can remap; noiseSeed / 3 keeps the main path seed
        /// for three refresh steps (6, 7 and 8 all give 2), while the sub-lines change on every
        /// step.
        /// </summary>
        void RebuildGeometry(Vector3 start, Vector3 end)
        {
            geometryStart = start;
            geometryEnd = end;
            geometryValid = true;
            LightningArcPathUtility.Fill(positions, start, end, data.ResolvedNoiseAmplitudeRatio, noiseSeed / 3);
            glowLine.positionCount = positions.Length;
            coreLine.positionCount = positions.Length;
            glowLine.SetPositions(positions);
            coreLine.SetPositions(positions);

            Vector3 direction = (end - start).normalized;
            Vector3 normal = new Vector3(-direction.y, direction.x, 0f);
            // Branch length is 12% of the path length, capped at .5.
            float length = Mathf.Min((end - start).magnitude * .12f, .5f);
            RebuildNetwork();
            for (int i = 0; i < branchLines.Length; i++)
            {
                LineRenderer line = branchLines[i];
                if (!line) continue;
                // A per-branch hash decides everything below; branch 0 is kept whenever the path
                // has at least 3 points, and the other branches are dropped when the hash's low
                // two bits are zero.
                uint hash = (uint)(noiseSeed * 747796405 + i * 12345);
                if (positions.Length < 3 || (i > 0 && (hash & 3) == 0))
                {
                    line.positionCount = 0;
                    continue;
                }
                // The fork point excludes both path endpoints; with 24 points, the index is 1 +
                // hash % 22, which falls in 1..22.
                int index = 1 + (int)(hash % (uint)(positions.Length - 2));
                Vector3 branchStart = positions[index];
                // Branch 2 forks from 55% along branch 0, which was filled earlier in this same
                // loop.
                if (i == 2 && branchLines[0] && branchLines[0].positionCount > 0)
                    branchStart = LightningArcPathUtility.Sample(branchPositions[0], .55f);
                // The branch spread runs from 45% to 94.5% of the branch length, since hash % 100
                // gives 0..99; the branch leans mostly sideways with a slight forward slant.
                float side = (hash & 32) == 0 ? 1f : -1f;
                float spread = length * (.45f + (hash % 100) * .005f);
                Vector3 branchEnd = branchStart + (normal * side + direction * .35f) * spread;
                LightningArcPathUtility.Fill(branchPositions[i], branchStart, branchEnd, .22f, noiseSeed + i * 733);
                line.positionCount = branchPositions[i].Length;
                line.SetPositions(branchPositions[i]);
            }
        }

        /// <summary>
        /// The caller ensures the old span is longer than .001, so the division below is safe; the
        /// fallback direction only keeps the normal defined.
        /// </summary>
        void RemapGeometry(Vector3 start, Vector3 end)
        {
            Vector3 oldDelta = geometryEnd - geometryStart;
            float oldLength = oldDelta.magnitude;
            Vector3 oldDirection = oldDelta / oldLength;
            Vector3 oldNormal = new Vector3(-oldDirection.y, oldDirection.x, 0f);
            Vector3 newDelta = end - start;
            Vector3 direction = newDelta.sqrMagnitude > .000001f ? newDelta.normalized : oldDirection;
            Vector3 normal = new Vector3(-direction.y, direction.x, 0f);

            void RemapLines(LineRenderer[] lines, Vector3[][] points)
            {
                for (int i = 0; i < lines.Length; i++)
                {
                    // Lines with no points are skipped, since their buffers may hold a stale
                    // shape.
                    if (!lines[i] || lines[i].positionCount == 0) continue;
                    Remap(points[i], geometryStart, oldDirection, oldNormal, oldLength, start, newDelta, normal);
                    lines[i].SetPositions(points[i]);
                }
            }

            // Branch, filament and cross points lie in the same old frame as the main path, so all
            // of them use the same mapping.
            Remap(positions, geometryStart, oldDirection, oldNormal, oldLength, start, newDelta, normal);
            glowLine.SetPositions(positions);
            coreLine.SetPositions(positions);
            RemapLines(branchLines, branchPositions);
            RemapLines(filamentLines, filamentPositions);
            RemapLines(crossLines, crossPositions);
            geometryStart = start;
            geometryEnd = end;
        }

        /// <summary>
        /// Each point becomes a fraction along the old axis plus an absolute sideways offset, and
        /// is rebuilt on the new axis; old (0,0)→(2,0) with point (1,.2) onto new (0,0)→(0,4) gives
        /// (-.2,2).
        /// </summary>
        static void Remap(Vector3[] points, Vector3 oldStart, Vector3 oldDirection, Vector3 oldNormal, float oldLength, Vector3 start, Vector3 delta, Vector3 normal)
        {
            for (int i = 0; i < points.Length; i++)
            {
                Vector3 local = points[i] - oldStart;
                points[i] = start + delta * (Vector3.Dot(local, oldDirection) / oldLength)
                    + normal * Vector3.Dot(local, oldNormal);
            }
        }

        /// <summary>
        /// Impact and body points are stored in the surface's local space, so when the collider
        /// moves or rotates they follow it without new noise.
        /// </summary>
        void UpdateContact(Vector3 target, Vector3 direction, bool refresh)
        {
            Collider2D hit = endAnchor.Surface;
            // Relays place their splash at the exit point; other arcs place it at the target.
            Vector3 exit = IsRelay ? relayExitAnchor.Resolve() : target;
            // If the surface is gone after contact was built on one (a destroyed collider still
            // passes the reference test), or contact is already frozen, the existing points are
            // only moved with the target, even on refresh.
            if (!hit && contactGeometryValid && (contactFrozen || (object)contactSurface != null))
            {
                Vector3 offset = target - contactOrigin;
                for (int i = 0; i < impactLines.Length; i++)
                {
                    LineRenderer line = impactLines[i];
                    if (!line || !line.enabled) continue;
                    if (offset != Vector3.zero)
                        for (int j = 0; j < impactPositions[i].Length; j++)
                            impactPositions[i][j] += offset;
                    line.SetPositions(impactPositions[i]);
                }
                contactOrigin = target;
                contactSurface = null;
                contactFrozen = true;
                UpdateFrozenBody(offset);
                return;
            }
            // Without a surface, the local space is a translation to the target, so the points
            // follow the target's movement.
            Matrix4x4 matrix = hit ? hit.transform.localToWorldMatrix : Matrix4x4.Translate(target);
            // A change in surface scale counts as movement, because stored local points would
            // stretch; pure translation and rotation reuse the local points.
            bool moved = hit && contactGeometryValid && (
                Mathf.Abs(matrix.GetColumn(0).sqrMagnitude - contactMatrix.GetColumn(0).sqrMagnitude) > .0001f ||
                Mathf.Abs(matrix.GetColumn(1).sqrMagnitude - contactMatrix.GetColumn(1).sqrMagnitude) > .0001f);
            // The contact is rebuilt when the end junction has drifted from its stored position
            // relative to the surface.
            bool jointChanged = contactGeometryValid && (endAnchor.JunctionPosition - matrix.MultiplyPoint3x4(contactJunctionLocalPoint)).sqrMagnitude > .000001f;
            bool rebuild = refresh || moved || jointChanged || !contactGeometryValid || !ReferenceEquals(contactSurface, hit);
            // With no rebuild and an unchanged matrix, every impact and body point is already in
            // place.
            if (!rebuild && matrix == contactMatrix) return;
            Matrix4x4 inverse = rebuild ? matrix.inverse : default;
            for (int i = 0; i < impactLines.Length; i++)
            {
                LineRenderer line = impactLines[i];
                if (!line || !line.enabled) continue;
                if (rebuild)
                {
                    if (IsRelay && i == 0)
                        LightningArcContactUtility.FillRelay(impactPositions[i], hit, target, exit, noiseSeed);
                    else
                        LightningArcContactUtility.FillContact(impactPositions[i], hit, IsRelay ? exit : target, direction,
                            i, IsRelay ? relayAge : age, noiseSeed, endAnchor.Style.Scale);
                    for (int j = 0; j < impactPositions[i].Length; j++) impactLocalPositions[i][j] = inverse.MultiplyPoint3x4(impactPositions[i][j]);
                }
                else
                {
                    // Without a rebuild, the stored local points are carried into world space by
                    // the surface's current transform.
                    for (int j = 0; j < impactPositions[i].Length; j++) impactPositions[i][j] = matrix.MultiplyPoint3x4(impactLocalPositions[i][j]);
                }
                line.positionCount = impactPositions[i].Length;
                line.SetPositions(impactPositions[i]);
            }
            UpdateBody(hit, matrix, inverse, rebuild, target, exit);
            // The junction's local point is stored only when the inverse was computed, that is, on
            // a rebuild.
            if (rebuild) contactJunctionLocalPoint = inverse.MultiplyPoint3x4(endAnchor.JunctionPosition);
            contactSurface = hit;
            contactMatrix = matrix;
            contactOrigin = target;
            contactGeometryValid = true;
        }

        void UpdateBody(Collider2D surface, Matrix4x4 matrix, Matrix4x4 inverse, bool rebuild, Vector3 target, Vector3 exit)
        {
            // The body shows only during the first .38 of bodyAge on the arc's clock.
            if (!showBody || bodyAge >= .38f) return;
            if (!surface)
            {
                UpdateFrozenBody(target - contactOrigin);
                return;
            }
            // Surface bounds are read only when the body is being rebuilt.
            Bounds bounds = rebuild ? surface.bounds : default;
            for (int i = 0; i < bodyLines.Length; i++)
            {
                LineRenderer line = bodyLines[i];
                if (!line || !line.enabled) continue;
                if (rebuild)
                {
                    if (i == 0) LightningArcBodyUtility.FillPierce(bodyPositions[i], bounds, target, exit, IsRelay, noiseSeed);
                    else LightningArcBodyUtility.FillWrap(bodyPositions[i], bounds, endAnchor.JunctionPosition, i - 1, bodyAge, noiseSeed);
                    for (int j = 0; j < bodyPositions[i].Length; j++)
                        bodyLocalPositions[i][j] = inverse.MultiplyPoint3x4(bodyPositions[i][j]);
                }
                else
                {
                    for (int j = 0; j < bodyPositions[i].Length; j++)
                        bodyPositions[i][j] = matrix.MultiplyPoint3x4(bodyLocalPositions[i][j]);
                }
                line.positionCount = bodyPositions[i].Length;
                line.SetPositions(bodyPositions[i]);
            }
        }

        void UpdateFrozenBody(Vector3 offset)
        {
            if (!showBody || bodyAge >= .38f) return;
            for (int i = 0; i < bodyLines.Length; i++)
            {
                LineRenderer line = bodyLines[i];
                if (!line || !line.enabled) continue;
                if (offset != Vector3.zero)
                    for (int j = 0; j < bodyPositions[i].Length; j++)
                        bodyPositions[i][j] += offset;
                line.SetPositions(bodyPositions[i]);
            }
        }

        /// <summary>
        /// The emission shape is built once per seed in a unit frame (origin zero, facing +X), then
        /// rotated onto the arc direction and scaled by the source style.
        /// </summary>
        void UpdateEmission(Vector3 source, Vector3 direction)
        {
            if (!showEmission) return;
            float scale = startAnchor.Style.Scale;
            bool rebuild = !emissionGeometryValid || emissionSeed != noiseSeed;
            // Exact comparisons skip the work when the source, direction and scale all match the
            // last placement.
            if (!rebuild && emissionOrigin == source && emissionDirection == direction && emissionScale == scale) return;
            Vector3 normal = new Vector3(-direction.y, direction.x, 0f);
            for (int i = 0; i < sourceLines.Length; i++)
            {
                LineRenderer line = sourceLines[i];
                if (!line || !line.enabled) continue;
                if (rebuild)
                    LightningArcContactUtility.FillEmission(sourceLocalPositions[i], Vector3.zero, Vector3.right, i, noiseSeed);
                for (int j = 0; j < sourcePositions[i].Length; j++)
                {
                    Vector3 local = sourceLocalPositions[i][j];
                    // For example, local point (1,.5) with direction (0,1), normal (-1,0) and
                    // scale 2 is placed at source plus (-1,2).
                    sourcePositions[i][j] = source + (direction * local.x + normal * local.y) * scale;
                }
                line.positionCount = sourcePositions[i].Length;
                line.SetPositions(sourcePositions[i]);
            }
            emissionOrigin = source;
            emissionDirection = direction;
            emissionSeed = noiseSeed;
            emissionScale = scale;
            emissionGeometryValid = true;
        }

        void UpdateActorStyle()
        {
            LightningArcActorStyle source = startAnchor.Style;
            LightningArcActorStyle target = endAnchor.Style;
            // Widths are reapplied only when a scale changes; ResetState sets both cached scales
            // back to zero.
            if (appliedSourceScale != source.Scale)
            {
                appliedSourceScale = source.Scale;
                for (int i = 0; i < sourceLines.Length; i++)
                    if (sourceLines[i]) sourceLines[i].widthMultiplier = sourceWidths[i] * source.Scale;
            }
            if (appliedTargetScale != target.Scale)
            {
                appliedTargetScale = target.Scale;
                for (int i = 0; i < impactLines.Length; i++)
                    if (impactLines[i]) impactLines[i].widthMultiplier = impactWidths[i] * target.Scale;
                for (int i = 0; i < bodyLines.Length; i++)
                    if (bodyLines[i]) bodyLines[i].widthMultiplier = bodyWidths[i] * target.Scale;
            }

            // The target's sorting wins if only the target has sorting, if its layer is later in
            // the sorting-layer order, or if it shares the layer with a higher order.
            LightningArcActorStyle selected = source;
            if (target.HasSorting && (!source.HasSorting
                || SortingLayer.GetLayerValueFromID(target.Layer) > SortingLayer.GetLayerValueFromID(source.Layer)
                || (target.Layer == source.Layer && target.Order > source.Order)))
                selected = target;
            if (!selected.HasSorting)
            {
                RestoreSorting();
                return;
            }
            if (sortingApplied && appliedLayer == selected.Layer && appliedOrder == selected.Order) return;
            sortingApplied = true;
            appliedLayer = selected.Layer;
            appliedOrder = selected.Order;
            int layer = SortingLayer.GetLayerValueFromID(selected.Layer);
            for (int i = 0; i < sortedLines.Length; i++)
            {
                LineRenderer line = sortedLines[i];
                if (!line) continue;
                int authoredLayer = SortingLayer.GetLayerValueFromID(authoredLayers[i]);
                // Lines authored on a later layer than the chosen actor keep their authored
                // sorting.
                if (layer < authoredLayer)
                {
                    line.sortingLayerID = authoredLayers[i];
                    line.sortingOrder = authoredOrders[i];
                    continue;
                }
                line.sortingLayerID = selected.Layer;
                // Other lines go just above the actor while keeping their relative authored order;
                // for example, actor order 10, lowest authored 3 and authored 5 give 13.
                int order = selected.Order + 1 + authoredOrders[i] - lowestAuthoredOrder;
                if (selected.Layer == authoredLayers[i]) order = Mathf.Max(authoredOrders[i], order);
                // The order is clamped to the 16-bit range Unity accepts for sortingOrder.
                line.sortingOrder = Mathf.Clamp(order, short.MinValue, short.MaxValue);
            }
        }

        /// <summary>
        /// Writes the authored layer and order back onto every line, and does nothing unless
        /// UpdateActorStyle changed them.
        /// </summary>
        void RestoreSorting()
        {
            if (!sortingApplied) return;
            for (int i = 0; i < sortedLines.Length; i++)
                if (sortedLines[i])
                {
                    sortedLines[i].sortingLayerID = authoredLayers[i];
                    sortedLines[i].sortingOrder = authoredOrders[i];
                }
            sortingApplied = false;
        }

        void RebuildNetwork()
        {
            for (int i = 0; i < filamentLines.Length; i++)
            {
                if (!filamentLines[i]) continue;
                // A filament that cannot be placed is hidden; on success, filamentSpans records
                // the part of the main path it covers as a 0–1 range.
                if (!LightningArcPathUtility.TryFillLocalFilament(filamentPositions[i], positions, noiseSeed, i, out filamentSpans[i]))
                {
                    filamentLines[i].positionCount = 0;
                    continue;
                }
                filamentLines[i].positionCount = positions.Length;
                filamentLines[i].SetPositions(filamentPositions[i]);
            }
            for (int i = 0; i < crossLines.Length; i++)
            {
                if (!crossLines[i]) continue;
                // Cross-links need at least one filament and a main path of 5 or more points.
                if (filamentPositions.Length == 0 || positions.Length < 5)
                {
                    crossLines[i].positionCount = 0;
                    continue;
                }
                uint hash = (uint)(noiseSeed * 1103515245 + i * 12345);
                // Each cross-link attaches to filament i modulo the filament count; every link
                // after the first is dropped when hash bit 512 is set.
                int filament = i % filamentPositions.Length;
                if (!filamentLines[filament] || filamentLines[filament].positionCount == 0 || (i > 0 && (hash & 512) != 0))
                {
                    crossLines[i].positionCount = 0;
                    continue;
                }
                // Because hash % 701 gives 0..700, junctionT runs from .15 to .85; the core end
                // sits that far through the filament's span, and the filament end sits .08 further
                // along.
                float junctionT = .15f + (hash % 701u) * .001f;
                Vector2 span = filamentSpans[filament];
                Vector3 coreJunction = LightningArcPathUtility.Sample(positions, Mathf.Lerp(span.x, span.y, junctionT));
                Vector3 filamentJunction = LightningArcPathUtility.Sample(filamentPositions[filament], Mathf.Clamp01(junctionT + .08f));
                LightningArcPathUtility.Fill(crossPositions[i], coreJunction, filamentJunction, .18f, noiseSeed + i * 977);
                crossLines[i].positionCount = crossPositions[i].Length;
                crossLines[i].SetPositions(crossPositions[i]);
            }
        }

        /// <summary>
        /// Runs once per instance: it captures the authored colors, widths and gradients and
        /// allocates fixed-size point buffers; filament buffers are sized later in Play to match
        /// the main path.
        /// </summary>
        void CacheAuthoredColors()
        {
            if (colorsCached) return;
            colorsCached = true;
            if (glowLine)
            {
                glowStartColor = glowLine.startColor;
                glowEndColor = glowLine.endColor;
                glowWidth = glowLine.widthMultiplier;
                authoredGlowGradient = glowLine.colorGradient;
            }
            if (coreLine)
            {
                coreStartColor = coreLine.startColor;
                coreEndColor = coreLine.endColor;
                coreWidth = coreLine.widthMultiplier;
                authoredCoreGradient = coreLine.colorGradient;
            }
            branchPositions = new Vector3[branchLines.Length][];
            branchColors = new Color[branchLines.Length];
            for (int i = 0; i < branchLines.Length; i++)
            {
                branchPositions[i] = new Vector3[9];
                branchColors[i] = branchLines[i] ? branchLines[i].startColor : Color.white;
            }
            impactColors = new Color[impactLines.Length];
            impactPositions = new Vector3[impactLines.Length][];
            impactLocalPositions = new Vector3[impactLines.Length][];
            impactWidths = new float[impactLines.Length];
            for (int i = 0; i < impactLines.Length; i++)
            {
                impactColors[i] = impactLines[i] ? impactLines[i].startColor : Color.white;
                impactWidths[i] = impactLines[i] ? impactLines[i].widthMultiplier : 1f;
                impactPositions[i] = new Vector3[9];
                impactLocalPositions[i] = new Vector3[9];
            }
            filamentPositions = new Vector3[filamentLines.Length][];
            filamentSpans = new Vector2[filamentLines.Length];
            filamentColors = new Color[filamentLines.Length];
            for (int i = 0; i < filamentLines.Length; i++)
                filamentColors[i] = filamentLines[i] ? filamentLines[i].startColor : Color.white;
            crossPositions = new Vector3[crossLines.Length][];
            crossColors = new Color[crossLines.Length];
            for (int i = 0; i < crossLines.Length; i++)
            {
                crossPositions[i] = new Vector3[5];
                crossColors[i] = crossLines[i] ? crossLines[i].startColor : Color.white;
            }
            sourcePositions = new Vector3[sourceLines.Length][];
            sourceLocalPositions = new Vector3[sourceLines.Length][];
            sourceColors = new Color[sourceLines.Length];
            sourceWidths = new float[sourceLines.Length];
            for (int i = 0; i < sourceLines.Length; i++)
            {
                sourcePositions[i] = new Vector3[i == 0 ? 5 : 9];
                sourceLocalPositions[i] = new Vector3[sourcePositions[i].Length];
                sourceColors[i] = sourceLines[i] ? sourceLines[i].startColor : Color.white;
                sourceWidths[i] = sourceLines[i] ? sourceLines[i].widthMultiplier : 1f;
            }
            bodyPositions = new Vector3[bodyLines.Length][];
            bodyLocalPositions = new Vector3[bodyLines.Length][];
            bodyColors = new Color[bodyLines.Length];
            bodyWidths = new float[bodyLines.Length];
            // The shared property block is created only when a line that uses it exists.
            if (bodyLines.Length > 1 || glowLine || coreLine) lineProperties ??= new MaterialPropertyBlock();
            for (int i = 0; i < bodyLines.Length; i++)
            {
                bodyPositions[i] = new Vector3[i == 0 ? 17 : 13];
                bodyLocalPositions[i] = new Vector3[bodyPositions[i].Length];
                bodyColors[i] = bodyLines[i] ? bodyLines[i].startColor : Color.white;
                bodyWidths[i] = bodyLines[i] ? bodyLines[i].widthMultiplier : 1f;
                // Every body line after the first gets a junction opacity of .65.
                if (i > 0 && bodyLines[i])
                {
                    bodyLines[i].GetPropertyBlock(lineProperties);
                    lineProperties.SetFloat(JunctionOpacityId, .65f);
                    bodyLines[i].SetPropertyBlock(lineProperties);
                }
            }

            // Sorting arrays are sized for every slot, null or not; lowestAuthoredOrder is taken
            // only from lines that exist.
            sortedLines = new LineRenderer[2 + branchLines.Length + impactLines.Length + filamentLines.Length + crossLines.Length + sourceLines.Length + bodyLines.Length];
            int index = 0;
            void AddLines(LineRenderer[] lines)
            {
                for (int i = 0; i < lines.Length; i++)
                    sortedLines[index++] = lines[i];
            }
            sortedLines[index++] = glowLine;
            sortedLines[index++] = coreLine;
            AddLines(branchLines);
            AddLines(impactLines);
            AddLines(filamentLines);
            AddLines(crossLines);
            AddLines(sourceLines);
            AddLines(bodyLines);
            authoredLayers = new int[sortedLines.Length];
            authoredOrders = new int[sortedLines.Length];
            lowestAuthoredOrder = int.MaxValue;
            for (int i = 0; i < sortedLines.Length; i++)
            {
                if (!sortedLines[i]) continue;
                authoredLayers[i] = sortedLines[i].sortingLayerID;
                authoredOrders[i] = sortedLines[i].sortingOrder;
                lowestAuthoredOrder = Mathf.Min(lowestAuthoredOrder, authoredOrders[i]);
            }
        }

        /// <summary>
        /// Builds eight alpha keys at 0, 1/7 … 1; each key is the authored alpha lerped along the
        /// line, times the loop flow at that point, times lastAlpha.
        /// </summary>
        void ApplyLoopGradients()
        {
            loopGlowGradient ??= new Gradient();
            loopCoreGradient ??= new Gradient();
            loopGlowColors[0] = new GradientColorKey(glowStartColor, 0f);
            loopGlowColors[1] = new GradientColorKey(glowEndColor, 1f);
            loopCoreColors[0] = new GradientColorKey(coreStartColor, 0f);
            loopCoreColors[1] = new GradientColorKey(coreEndColor, 1f);
            for (int i = 0; i < loopGlowAlphas.Length; i++)
            {
                float normalized = i / (float)(loopGlowAlphas.Length - 1);
                float flow = LightningArcPathUtility.GeometricLoopFlow(normalized * LightningArcPathUtility.GeometricLoopProgress(ReturnPhase), ReturnPhase) * lastAlpha;
                loopGlowAlphas[i] = new GradientAlphaKey(Mathf.Lerp(glowStartColor.a, glowEndColor.a, normalized) * flow, normalized);
                loopCoreAlphas[i] = new GradientAlphaKey(Mathf.Lerp(coreStartColor.a, coreEndColor.a, normalized) * flow, normalized);
            }
            loopGlowGradient.SetKeys(loopGlowColors, loopGlowAlphas);
            loopCoreGradient.SetKeys(loopCoreColors, loopCoreAlphas);
            glowLine.colorGradient = loopGlowGradient;
            coreLine.colorGradient = loopCoreGradient;
            loopGradientApplied = true;
        }

        /// <summary>
        /// Puts the authored gradients back, and does nothing unless a loop gradient was applied.
        /// </summary>
        void RestoreLoopGradients()
        {
            if (!loopGradientApplied) return;
            if (glowLine && authoredGlowGradient != null) glowLine.colorGradient = authoredGlowGradient;
            if (coreLine && authoredCoreGradient != null) coreLine.colorGradient = authoredCoreGradient;
            loopGradientApplied = false;
        }

        void ApplyAlpha(float alpha)
        {
            alpha = Mathf.Clamp01(alpha);
            lastAlpha = alpha;
            // Secondary lines fade faster during the Fade phase (alpha .5 gives .25); they are
            // dimmed to .55 on return arcs and further to .1375 on loops.
            float pulseAlpha = playback.Phase == LightningArcPlaybackPhase.Fade ? alpha * alpha : alpha;
            if (returnToTarget) pulseAlpha *= .55f;
            if (geometricReturnLoop) pulseAlpha *= .25f;
            if (glowLine)
            {
                glowLine.startColor = WithAlpha(glowStartColor, glowStartColor.a * alpha);
                glowLine.endColor = WithAlpha(glowEndColor, glowEndColor.a * alpha);
            }
            if (coreLine)
            {
                coreLine.startColor = WithAlpha(coreStartColor, coreStartColor.a * alpha);
                coreLine.endColor = WithAlpha(coreEndColor, coreEndColor.a * alpha);
            }
            for (int i = 0; i < branchLines.Length; i++)
            {
                if (!branchLines[i]) continue;
                float irregular = .8f + .2f * Mathf.Sin(age * (61f + i * 7f) + i * 2.1f);
                branchLines[i].startColor = WithAlpha(branchColors[i], branchColors[i].a * pulseAlpha * irregular);
                // Branch lines taper to zero alpha at their tip.
                branchLines[i].endColor = WithAlpha(branchColors[i], 0f);
            }
            for (int i = 0; i < impactLines.Length; i++)
            {
                if (!impactLines[i]) continue;
                // Relay impacts start at .71 and settle at .16; other impacts decay with rate 14,
                // or 40 when pulsing, plus 18% per index; for example, age .05 with no pulsing at
                // index 0 gives about .50.
                float release = IsRelay ? .16f + .55f * Mathf.Exp(-relayAge * 20f)
                    : Mathf.Exp(-age * (pulseInterval > 0f ? 40f : 14f) * (1f + i * .18f));
                if (returnToTarget)
                    release = Mathf.Max(release, LightningArcDischargeUtility.Pulse(ReturnPhase, .72f, .12f));
                Color color = WithAlpha(impactColors[i], impactColors[i].a * alpha * release);
                // Impact lines that are nearly transparent are disabled outright.
                impactLines[i].enabled = color.a > .001f;
                impactLines[i].startColor = color;
                impactLines[i].endColor = color;
            }
            for (int i = 0; i < filamentLines.Length; i++)
            {
                if (!filamentLines[i]) continue;
                float irregular = .8f + .2f * Mathf.Sin(age * (47f + i * 13f) + i * 2.3f);
                Color color = WithAlpha(filamentColors[i], filamentColors[i].a * pulseAlpha * irregular);
                filamentLines[i].startColor = color;
                filamentLines[i].endColor = color;
            }
            for (int i = 0; i < crossLines.Length; i++)
            {
                if (!crossLines[i]) continue;
                float irregular = .6f + .4f * Mathf.Sin(age * (73f + i * 9f) + i);
                Color color = WithAlpha(crossColors[i], crossColors[i].a * pulseAlpha * irregular);
                crossLines[i].startColor = color;
                crossLines[i].endColor = color;
            }
            // The emission keeps a 25% floor under a flash that fades quickly with age; source
            // lines are untouched when emission is off.
            for (int i = 0; showEmission && i < sourceLines.Length; i++)
            {
                if (!sourceLines[i]) continue;
                sourceLines[i].enabled = showEmission && alpha > .001f;
                Color color = WithAlpha(sourceColors[i], sourceColors[i].a * alpha * (.25f + .75f * Mathf.Exp(-age * 24f)));
                sourceLines[i].startColor = color;
                sourceLines[i].endColor = color;
            }
            ApplyBodyAlpha(alpha);
        }

        void ApplyMainJunctions()
        {
            ApplyMainJunctions(glowLine);
            ApplyMainJunctions(coreLine);
        }

        void ApplyMainJunctions(LineRenderer line)
        {
            if (!line) return;
            line.GetPropertyBlock(lineProperties);
            // The start junction shows unless the arc is a plain return arc; the end junction
            // shows only for relays and loops; both also need the anchor's target junction.
            lineProperties.SetFloat(StartJunctionOpacityId, (!returnToTarget || geometricReturnLoop) && startAnchor.HasTargetJunction ? 1f : 0f);
            lineProperties.SetFloat(EndJunctionOpacityId, (IsRelay || geometricReturnLoop) && endAnchor.HasTargetJunction ? 1f : 0f);
            line.SetPropertyBlock(lineProperties);
        }

        void ApplyBodyAlpha(float alpha)
        {
            if (bodyDormant) return;
            bool target = showBody && bodyAge < .38f;
            for (int i = 0; i < bodyLines.Length; i++)
            {
                LineRenderer line = bodyLines[i];
                if (!line) continue;
                float visibility = target ? LightningArcBodyUtility.Visibility(bodyAge, i) : 0f;
                // Before a return arc lands, the body is drawn at only 20% visibility.
                if (returnToTarget && !returnLanded) visibility *= .2f;
                line.enabled = alpha * visibility > .001f;
                if (!line.enabled) continue;
                Color color = WithAlpha(bodyColors[i], bodyColors[i].a * alpha * visibility);
                line.startColor = color;
                line.endColor = color;
            }
            // The final pass sets visibility to zero, so every body line is disabled before the
            // body goes dormant.
            if (!target) bodyDormant = true;
        }

        void ReturnToPool()
        {
            // The returning flag blocks re-entry while the owner is being notified and while the
            // object goes back to the pool.
            if (!playing || returning) return;
            returning = true;
            owner?.HandleSegmentCompleted(this, generation, LeaseId);
            ResetState();
            AssetsSystem.AssetsManager.ReturnObjectToPool(gameObject);
            returning = false;
        }

        /// <summary>
        /// Returns the segment to idle; ApplyAlpha(1) runs only after the caches exist and restores
        /// authored colors, and bodyDormant keeps the body lines untouched until the next Play.
        /// </summary>
        void ResetState()
        {
            RestoreLoopGradients();
            startAnchor.Clear();
            endAnchor.Clear();
            relayExitAnchor.Clear();
            IsRelay = false;
            relayAge = 0f;
            RestoreSorting();
            appliedSourceScale = 0f;
            appliedTargetScale = 0f;
            activeClock = null;
            clockOwner = null;
            projectileGeneration = 0;
            geometryValid = false;
            contactGeometryValid = false;
            contactSurface = null;
            showEmission = false;
            showBody = false;
            returnToTarget = false;
            geometricReturnLoop = false;
            returnDirectionSeed = 0;
            returnLanded = false;
            bodyAge = 0f;
            bodyDormant = true;
            emissionGeometryValid = false;
            playing = false;
            owner = null;
            data = null;
            generation = 0;
            LeaseId = 0;
            refreshElapsed = 0f;
            noiseSeed = 0;
            age = 0f;
            pulseInterval = 0f;
            repeatTether = false;
            pulseSide = 0f;
            playback.Reset();
            if (colorsCached) ApplyAlpha(1f);
            if (glowLine) glowLine.widthMultiplier = glowWidth;
            if (coreLine) coreLine.widthMultiplier = coreWidth;
            ClearLines();
        }

        void SetLinesVisible(bool visible)
        {
            // The early return keeps this cheap each frame; source and body lines are additionally
            // gated by their own show flags.
            if (linesVisible == visible) return;
            linesVisible = visible;
            if (glowLine) glowLine.enabled = visible;
            if (coreLine) coreLine.enabled = visible;
            foreach (LineRenderer line in branchLines)
                if (line) line.enabled = visible;
            foreach (LineRenderer line in impactLines)
                if (line) line.enabled = visible;
            foreach (LineRenderer line in filamentLines)
                if (line) line.enabled = visible;
            foreach (LineRenderer line in crossLines)
                if (line) line.enabled = visible;
            foreach (LineRenderer line in sourceLines)
                if (line) line.enabled = visible && showEmission;
            foreach (LineRenderer line in bodyLines)
                if (line) line.enabled = visible && showBody;
        }

        /// <summary>
        /// Source and body lines are also disabled here, since other methods enable them
        /// individually.
        /// </summary>
        void ClearLines()
        {
            if (glowLine) glowLine.positionCount = 0;
            if (coreLine) coreLine.positionCount = 0;
            foreach (LineRenderer line in branchLines)
                if (line) line.positionCount = 0;
            foreach (LineRenderer line in impactLines)
                if (line) line.positionCount = 0;
            foreach (LineRenderer line in filamentLines)
                if (line) line.positionCount = 0;
            foreach (LineRenderer line in crossLines)
                if (line) line.positionCount = 0;
            foreach (LineRenderer line in sourceLines)
                if (line)
                {
                    line.positionCount = 0;
                    line.enabled = false;
                }
            foreach (LineRenderer line in bodyLines)
                if (line)
                {
                    line.positionCount = 0;
                    line.enabled = false;
                }
        }

        /// <summary>
        /// Color is a struct, so only the local copy is changed before it is returned.
        /// </summary>
        static Color WithAlpha(Color color, float alpha)
        {
            color.a = alpha;
            return color;
        }
    }
}
