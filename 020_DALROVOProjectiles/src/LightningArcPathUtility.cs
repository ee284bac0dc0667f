/*
 * Builds point sets and timing curves for a lightning charge effect in the XY plane: jagged bolts
 * between two points, short filaments that bow off a bolt and rejoin it, and a return loop drawn
 * outward from a center. Shapes are written into arrays the caller supplies, so the caller picks
 * the point count and can reuse buffers. Randomness comes from a xorshift state seeded from the
 * caller's integers, so the same inputs redraw the same shape. The phase helpers share the
 * Return*Phase thresholds, so visibility, flow and recoil stay in step.
 */
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Pure path generation for the lightning charge effect.
    /// </summary>
    public static class LightningArcPathUtility
    {
        internal const float ReturnStartPhase = 0.48f;
        internal const float ReturnLandingPhase = 0.72f;
        internal const float ReturnDarkPhase = 0.9f;
        /// <summary>
        /// Full until .26, smooth fade to 0 by .32, hidden until ReturnStartPhase, rising from .85
        /// to 1 while the return lands, then a smooth fade that reaches 0 at ReturnDarkPhase.
        /// InverseLerp clamps, so any later phase gives 0. For phase .6 the landing branch gives
        /// Lerp(.85, 1, .5) = .925.
        /// </summary>
        internal static float ReturnStrikeVisibility(float phase)
        {
            if (phase < .26f) return 1f;
            if (phase < .32f) return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.26f, .32f, phase));
            if (phase < ReturnStartPhase) return 0f;
            if (phase < ReturnLandingPhase)
                return Mathf.Lerp(.85f, 1f, Mathf.InverseLerp(ReturnStartPhase, ReturnLandingPhase, phase));
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(ReturnLandingPhase, ReturnDarkPhase, phase));
        }

        /// <summary>
        /// Traces six straight segments in a local frame where x runs along a seed-chosen outward
        /// direction and y runs sideways. The loop reaches 1.7 units out and comes back on the
        /// other side of center. revealed truncates the walk but still spreads it over the whole
        /// array: with revealed .5, every point lies on the first half of the outline.
        /// </summary>
        internal static void FillGeometricReturnLoop(
            Vector3[] points, Vector3 center, float scale, int directionSeed, int noiseSeed,
            float revealed = 1f)
        {
            if (points == null || points.Length < 2) return;
            scale = Mathf.Clamp(scale, 0.5f, 2f);
            var angle = (uint)directionSeed % 360 * Mathf.Deg2Rad;
            var outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle));
            var side = new Vector3(-outward.y, outward.x);
            var state = (uint)noiseSeed;
            revealed = Mathf.Clamp01(revealed);
            for (int i = 0; i < points.Length; i++)
            {
                var u = revealed * i / (points.Length - 1);
                Vector2 point;
                if (u < .14f) point = Vector2.Lerp(new Vector2(0f, .18f), new Vector2(.38f, .7f), u / .14f);
                else if (u < .34f)
                    point = Vector2.Lerp(new Vector2(.38f, .7f), new Vector2(1.16f, .97f), (u - .14f) / .2f);
                else if (u < .52f)
                    point = Vector2.Lerp(new Vector2(1.16f, .97f), new Vector2(1.7f, .32f), (u - .34f) / .18f);
                else if (u < .7f)
                    point = Vector2.Lerp(new Vector2(1.7f, .32f), new Vector2(1.45f, -.47f), (u - .52f) / .18f);
                else if (u < .87f)
                    point = Vector2.Lerp(new Vector2(1.45f, -.47f), new Vector2(.58f, -.7f), (u - .7f) / .17f);
                else
                    point = Vector2.Lerp(new Vector2(.58f, -.7f), new Vector2(0f, -.18f), (u - .87f) / .13f);
                // The sine envelope keeps this jitter at 0 where u is 0 or 1, so the loop's ends
                // stay on the outline.
                point.y += NextSigned(ref state) * Mathf.Sin(u * Mathf.PI) * .025f;
                points[i] = center + (outward * point.x + side * point.y) * scale;
            }
        }

        /// <summary>
        /// Brightness at a position along the loop is 1 at the moving head and falls linearly to a
        /// floor of .18 at .22 away. For example, with the head at .6 and position .71, the result
        /// is .18 + .82 * .5 = .59.
        /// </summary>
        internal static float GeometricLoopFlow(float position, float phase)
        {
            var flow = GeometricLoopProgress(phase);
            return .18f + .82f * Mathf.Clamp01(1f - Mathf.Abs(position - flow) / .22f);
        }
        /// <summary>
        /// The head moves from .10 to .52 over phase 0–.26, then from .52 to 1 by
        /// ReturnLandingPhase, and stays at 1 afterwards.
        /// </summary>
        internal static float GeometricLoopProgress(float phase)
        {
            return phase < .26f
                ? Mathf.Lerp(.10f, .52f, Mathf.InverseLerp(0f, .26f, phase))
                : Mathf.Lerp(.52f, 1f, Mathf.InverseLerp(.26f, ReturnLandingPhase, phase));
        }

        /// <summary>
        /// Pins both endpoints, shapes the bolt by midpoint displacement along the chord's XY
        /// normal, then adds a smaller per-point jitter. A one-element array receives only start,
        /// and a near-zero chord puts every point at start.
        /// </summary>
        public static void Fill(Vector3[] positions, Vector3 start, Vector3 end, float amplitudeRatio, int seed)
        {
            if (positions == null || positions.Length == 0) return;
            positions[0] = start;
            if (positions.Length == 1) return;
            positions[positions.Length - 1] = end;
            var chord = end - start;
            var length = chord.magnitude;
            if (length <= .0001f)
            {
                for (int i = 1; i < positions.Length - 1; i++) positions[i] = start;
                return;
            }
            var normal = new Vector3(-chord.y / length, chord.x / length, 0f);
            // Offset grows with chord length but is capped: ratio .3 on a 2-unit chord gives .6,
            // clamped to .4. A negative ratio gives a straight line.
            var amplitude = Mathf.Min(.4f, Mathf.Max(0f, amplitudeRatio) * length);
            var state = (uint)(seed + unchecked((int)0x9E3779B9));
            Subdivide(positions, 0, positions.Length - 1, normal, amplitude, ref state);
            // This pass draws from the state left by Subdivide, so any change to the subdivision
            // also changes this jitter. It is shaped by a sine, so points next to the ends move
            // least.
            for (int i = 1; i < positions.Length - 1; i++)
                positions[i] += normal * (NextSigned(ref state) * amplitude * .24f * Mathf.Sin(Mathf.PI * i / (positions.Length - 1)));
        }

        /// <summary>
        /// Places the middle index on the line between the already-set first and last points and
        /// pushes it along normal. It then recurses into both halves with the amplitude scaled by
        /// .55 per level. For first 0 and last 5, middle is 2 and t is .4, so uneven spans still
        /// interpolate at the true fraction.
        /// </summary>
        private static void Subdivide(
            Vector3[] positions, int first, int last, Vector3 normal, float amplitude, ref uint state)
        {
            if (last - first < 2) return;
            var middle = (first + last) / 2;
            var t = (float)(middle - first) / (last - first);
            positions[middle] = Vector3.LerpUnclamped(positions[first], positions[last], t)
                + normal * (NextSigned(ref state) * amplitude);
            Subdivide(positions, first, middle, normal, amplitude * .55f, ref state);
            Subdivide(positions, middle, last, normal, amplitude * .55f, ref state);
        }

        /// <summary>
        /// Advances state in place and maps its low 24 bits to the range -1 to 1. Callers draw
        /// values one after another from a shared state, so the order of calls is part of the
        /// result.
        /// </summary>
        private static float NextSigned(ref uint state)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (state & 0xFFFFFF) / 16777215f * 2f - 1f;
        }

        /// <summary>
        /// Returns a piecewise-linear position along spine for t clamped to 0..1, and needs at
        /// least one point. With 5 points and t .6, scaled is 2.4, giving 40% of the way from
        /// spine[2] to spine[3].
        /// </summary>
        public static Vector3 Sample(Vector3[] spine, float t)
        {
            var scaled = Mathf.Clamp01(t) * (spine.Length - 1);
            var index = Mathf.FloorToInt(scaled);
            return Vector3.LerpUnclamped(
                spine[index], spine[Mathf.Min(index + 1, spine.Length - 1)], scaled - index);
        }

        /// <summary>
        /// Strand 0 is drawn whenever the arrays are valid. Later strands return false without
        /// touching points when their first draw exceeds .5. span receives the normalized spine
        /// range covered; draws of 0 give (.26, .72).
        /// </summary>
        public static bool TryFillLocalFilament(Vector3[] points, Vector3[] spine, int seed, int strand, out Vector2 span)
        {
            span = default;
            if (points == null || points.Length < 2 || spine == null || spine.Length < 2) return false;
            var state = (uint)(seed * 747796405 + (strand + 1) * unchecked((int)0xAC564B05));
            var joinsTrunk = NextSigned(ref state);
            if (strand > 0 && joinsTrunk > .5f) return false;
            var start = .03f + (NextSigned(ref state) + 1f) * .23f;
            var targetSpan = .32f + (NextSigned(ref state) + 1f) * .14f;
            span = new Vector2(start, Mathf.Min(.97f, start + targetSpan));
            var s0 = Sample(spine, span.x);
            var s1 = Sample(spine, span.y);
            var direction = (s1 - s0).normalized;
            var normal = new Vector3(-direction.y, direction.x, 0f);
            var amplitude = Mathf.Min(Vector3.Distance(s0, s1) * .16f, .32f);
            var side = NextSigned(ref state) < 0f ? -1f : 1f;
            for (int i = 0; i < points.Length; i++)
            {
                var u = (float)i / (points.Length - 1);
                var crown = Mathf.Sin(u * Mathf.PI);
                points[i] = Sample(spine, Mathf.Lerp(span.x, span.y, u))
                    + normal * (side * amplitude * crown * (.85f + .15f * NextSigned(ref state)));
            }
            // Pins both ends exactly onto the spine so the filament attaches to it.
            points[0] = s0; points[points.Length - 1] = s1;
            return true;
        }

        /// <summary>
        /// Zero up to .12 of the interval and from ReturnLandingPhase on. Between those, a sine
        /// hump peaks at 1 when elapsed/interval is .42.
        /// </summary>
        public static float RecoilWeight(float elapsed, float interval)
        {
            if (interval <= 0f || elapsed <= interval * .12f || elapsed >= interval * ReturnLandingPhase) return 0f;
            return Mathf.Sin(Mathf.PI * (elapsed / interval - .12f) / .6f);
        }

        /// <summary>
        /// Before ReturnStartPhase, the arc covers the outline from 0 to revealed, which grows from
        /// .42 to .5 over the first .12 of phase. From ReturnStartPhase to ReturnLandingPhase it
        /// covers .5 to 1. After that, the tail retracts from .5 toward .68 by ReturnDarkPhase. For
        /// example, phase .06 draws the outline from 0 to .46.
        /// </summary>
        internal static void FillReturnArc(
            Vector3[] points, Vector3 center, float scale, float phase,
            int directionSeed, int noiseSeed)
        {
            if (points == null || points.Length < 2) return;
            scale = Mathf.Clamp(scale, .5f, 2f);
            var angle = (uint)directionSeed % 360 * Mathf.Deg2Rad;
            var outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle));
            var side = new Vector3(-outward.y, outward.x);
            var revealed = phase < ReturnStartPhase
                ? Mathf.Lerp(.42f, .5f, phase / .12f) : 1f;
            var padStart = phase < ReturnStartPhase ? 0f
                : phase < ReturnLandingPhase ? .5f
                : Mathf.Lerp(.5f, .68f, Mathf.InverseLerp(ReturnLandingPhase, ReturnDarkPhase, phase));
            var state = (uint)noiseSeed;
            for (int i = 0; i < points.Length; i++)
            {
                var u = (float)i / (points.Length - 1);
                var source = Mathf.Lerp(padStart, revealed, u);
                var point = ReturnArcPoint(source);
                // Fray scales with the length of the sub-arc shown and is 0 at both ends.
                var fray = NextSigned(ref state) * Mathf.Sin(u * Mathf.PI) * (.075f * (revealed - padStart));
                points[i] = center + (outward * point.x + side * (point.y + fray)) * scale;
            }
        }

        /// <summary>
        /// At t .5 the outline reaches its far tip at (1.70, .24), where FillReturnArc's two halves
        /// meet. Vector2.Lerp clamps, so any t past 1 stays at the end point.
        /// </summary>
        private static Vector2 ReturnArcPoint(float t)
        {
            // A folded, acute outline built from straight segments. This is
            // deliberately not a sampled sine or a single Bezier arch.
            if (t < .18f)
                return Vector2.Lerp(new Vector2(0f, .18f), new Vector2(.40f, .32f), t / .18f);
            if (t < .35f)
                return Vector2.Lerp(new Vector2(.40f, .32f), new Vector2(.96f, -.16f), (t - .18f) / .17f);
            if (t < .50f)
                return Vector2.Lerp(new Vector2(.96f, -.16f), new Vector2(1.70f, .24f), (t - .35f) / .15f);
            if (t < .70f)
                return Vector2.Lerp(new Vector2(1.70f, .24f), new Vector2(.84f, -.72f), (t - .50f) / .20f);
            return Vector2.Lerp(new Vector2(.84f, -.72f), new Vector2(0f, -.18f), (t - .70f) / .30f);
        }

        /// <summary>
        /// A primary strike stays fully visible for the first part of the
        /// interval, then fades out smoothly.
        /// </summary>
        public static float StrikeVisibility(float elapsed, float interval)
        {
            if (interval <= 0f) return 1f;
            var phase = elapsed / interval;
            if (phase <= .12f) return 1f;
            // The fade runs from 12% to 80% of the interval, and later phases return 0.
            return 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, .80f, phase));
        }
    }
}
