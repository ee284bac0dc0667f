/*
 * Stateless geometry and timing helpers for drawing lightning arcs. LightningArcContactUtility
 * picks where an arc touches a collider and fills short point arrays for contact, relay and
 * emission branches. LightningArcDischargeUtility and LightningArcBodyUtility provide fade curves
 * built from delayed exponential pulses, and fill paths that pierce into or wrap around a body's
 * bounds. The Fill methods write into the caller's array in place; FillContact, FillEmission and
 * FillWrap divide by Length - 1, so they need at least two points.
 */
using UnityEngine;

namespace DALROVO.Projectiles
{
    internal static class LightningArcContactUtility
    {
        /// <summary>更大的目标允许更弯曲的入/出口分支；过大的躯干上限用于防止单节点视觉噪声占满模型。</summary>
        public static float ResolveNodeScale(Vector2 size)
        {
            // Uses the shorter side: size (0.3, 1.2) gives sqrt(0.5), about 0.71, while a short
            // side of 2.4 gives 2, which is clamped to 1.4. Zero, negative, NaN or infinite sizes
            // give 1.
            float smallSpan = Mathf.Min(size.x, size.y);
            if (!(smallSpan > 0f) || float.IsInfinity(smallSpan)) return 1f;
            // 以 0.6 为基准尺寸按平方根缩放，并限制在 [0.65, 1.4]。
            return Mathf.Clamp(Mathf.Sqrt(smallSpan / 0.6f), 0.65f, 1.4f);
        }

        /// <summary>这条二次分支只改变贴点后的第一段；第一条分支保留真实碰撞点。</summary>
        public static void FillRelay(Vector3[] points, Collider2D surface, Vector3 entry, Vector3 exit, int seed)
        {
            Vector3 through = exit - entry;
            Vector3 between = surface ? entry - surface.bounds.center : -through;
            // The branch side depends on which side of the entry-to-exit line the surface centre
            // lies, so relays curl consistently. Without a surface the cross product is zero and
            // strand 0 is used; age 0 gives the full starting amplitude.
            int strand = Vector3.Cross(between, through).z >= 0f ? 0 : 1;
            float scale = surface ? ResolveNodeScale(surface.bounds.size) : 1f;
            FillContact(points, surface, entry, through.normalized, strand, 0f, seed, scale);
        }

        // 目标继续移动时沿用原入射形成方向，只重新投影在当前表面上。
        public static Vector3 ResolveContact(Collider2D surface, Vector3 origin, int seed)
        {
            // Pushes a point out from the centre past the bounds, by the radius plus 1 toward
            // origin, then projects it back onto the collider to get the surface point facing
            // origin. An origin at the centre uses the left side.
            Vector3 center = surface.bounds.center;
            Vector3 outward = origin - center;
            outward.z = 0f;
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.left;
            Vector3 tangent = new(-outward.y, outward.x, 0f);
            float radius = surface.bounds.extents.magnitude;
            Vector3 boundary = surface.ClosestPoint(
                (Vector2)(center + outward * (radius + 1f)));
            // Seed-dependent sideways jitter of at most 0.06, or 12% of the radius if smaller,
            // keeps repeated hits from landing on one point.
            float phase = Mathf.Min(0.06f, radius * 0.12f)
                * Mathf.Sin((seed & 1023) * 2.399963f);

            // 沿切向做小幅偏移后再投影回表面。
            Vector3 contact = surface.ClosestPoint(
                (Vector2)(boundary + outward * 0.08f + tangent * phase));
            // The contact takes the collider's z, so the arc draws at the target's depth.
            contact.z = surface.transform.position.z;
            return contact;
        }

        /// <summary>从接触点沿表面切向展开分支，幅度上限为 0.28 × 视觉缩放，并随时间衰减。</summary>
        public static void FillContact(Vector3[] points, Collider2D surface, Vector3 contact, Vector3 incoming, int strand, float age, int seed, float visualScale = 1f)
        {
            // Without a surface, the branch spreads sideways from the incoming direction and is
            // not projected.
            Bounds bounds = surface ? surface.bounds : default;
            Vector3 outward = surface ? contact - bounds.center : -incoming;
            outward.z = 0f;
            outward = outward.sqrMagnitude > 0.0001f ? outward.normalized : Vector3.left;
            Vector3 tangent = new(-outward.y, outward.x, 0f);
            // Amplitude is the smaller of 0.28 × scale and 30% of the short side (at least 0.06),
            // times a factor that falls from 1 toward 0.7 with age. For example, a short side of
            // 0.5 at scale 1 gives min(0.28, 0.15) = 0.15 at age 0 and about 0.105 later.
            float smallSpan = surface ? Mathf.Min(bounds.size.x, bounds.size.y) : 1f;
            // 分支宽度受表面尺寸与视觉缩放共同约束。
            float amplitude = Mathf.Min(0.28f * visualScale, Mathf.Max(0.06f, smallSpan * 0.3f))
                * (0.7f + 0.3f * Mathf.Exp(-age * 18f));
            float side = (strand & 1) == 0 ? 1f : -1f;
            float phase = (seed & 1023) * 0.0137f;

            for (int i = 0; i < points.Length; i++)
            {
                // The offset grows with t squared, so the branch hugs the contact and bends away
                // near its end; each point is nudged 0.12 outward, then pulled back onto the
                // surface.
                float t = (float)i / (points.Length - 1);
                float along = t * t * amplitude;
                Vector3 desired = contact + tangent * (side * along) + outward * 0.12f;
                Vector3 target = surface
                    ? surface.ClosestPoint((Vector2)desired)
                    : contact + tangent * (side * along);
                target.z = contact.z;

                float wave = (0.01f + 0.025f * Mathf.Abs(Mathf.Sin(phase + i * 2.4f + strand)))
                    * Mathf.Sin(t * Mathf.PI);
                points[i] = target + outward * wave;
            }
            // The first point is pinned to the exact contact, whatever the projection returned.
            points[0] = contact;
        }

        /// <summary>发射点处的短分支：主股沿方向小幅前伸，其余股在发射点后方弯出。</summary>
        public static void FillEmission(Vector3[] points, Vector3 source, Vector3 direction, int strand, int seed)
        {
            Vector3 normal = new(-direction.y, direction.x, 0f);
            // The seed's low bit decides which side the strands bend toward.
            float side = (seed & 1) == 0 ? 1f : -1f;

            if (strand == 0)
            {
                // 主股：沿发射方向从略后方延伸到略前方，带一次完整正弦摆动。
                for (int i = 0; i < points.Length; i++)
                {
                    float t = (float)i / (points.Length - 1);
                    points[i] = source + direction * Mathf.Lerp(-0.04f, 0.07f, t)
                        + normal * (Mathf.Sin(t * Mathf.PI * 2f) * 0.035f * side);
                }
                return;
            }

            // 其余股：向发射点后方弯出，两端固定。
            for (int i = 0; i < points.Length; i++)
            {
                float t = (float)i / (points.Length - 1);
                float envelope = Mathf.Sin(t * Mathf.PI);
                points[i] = source - direction * (envelope * 0.12f)
                    + normal * (Mathf.Sin(t * Mathf.PI * 3f) * envelope * 0.17f * side);
            }
            // The ends of the other strands are pinned: one 0.13 behind the source and offset
            // sideways, the other 0.07 ahead along the direction.
            points[0] = source - direction * 0.13f - normal * (side * 0.06f);
            points[^1] = source + direction * 0.07f;
        }
    }

    internal static class LightningArcDischargeUtility
    {
        /// <summary>自 onset 起按指数衰减的脉冲；onset 之前为 0。</summary>
        public static float Pulse(float elapsed, float onset, float decay)
        {
            float local = elapsed - onset;
            // For example, with decay 0.1, at 0.1 after onset the pulse is about 0.37.
            return local < 0f ? 0f : Mathf.Exp(-local / decay);
        }

        /// <summary>终止瞬态时的放电闪烁；亮度下限 0.15，由多段衰减脉冲叠加。</summary>
        public static float ReleaseFlicker(float remaining)
        {
            // remaining runs from 1 down to 0, and bursts start at elapsed 0, 0.24 and 0.57. The
            // result stays at or above 0.15 until remaining reaches 0.
            remaining = Mathf.Clamp01(remaining);
            if (remaining <= 0f) return 0f;
            float elapsed = 1f - remaining;
            float burst = Pulse(elapsed, 0f, 0.075f)
                + 0.75f * Pulse(elapsed, 0.24f, 0.055f)
                + 0.38f * Pulse(elapsed, 0.57f, 0.03f);
            return Mathf.Clamp01(0.15f + burst * 0.85f);
        }
    }

    internal static class LightningArcBodyUtility
    {
        /// <summary>缠绕分支的持续时间。</summary>
        public const float WrapDuration = 0.38f;

        /// <summary>主干快速衰减；分叉经过带延迟的多段爆发后再消失。</summary>
        public static float Visibility(float elapsed, int strand)
        {
            // Strand 0 fades over 0.065 and returns its squared fade. Each later strand lasts
            // 0.025 less than the one before, starting at WrapDuration, so strand 3 fades over
            // 0.33.
            float fade = strand == 0 ? 0.065f
                : WrapDuration - (strand - 1) * 0.025f;
            float decay = Mathf.Clamp01(1f - elapsed / fade);
            if (strand == 0 || decay <= 0f) return decay * decay;

            // popped is the share of the fade already spent, and higher strands start each burst
            // slightly later. The last factor ramps the result to zero over the final 5% of the
            // fade.
            float popped = 1f - decay;
            float delay = strand - 1f;
            float overload = LightningArcDischargeUtility.Pulse(popped, 0f, 0.1f)
                + 0.9f * LightningArcDischargeUtility.Pulse(popped, 0.16f + delay * 0.025f, 0.06f)
                + 0.65f * LightningArcDischargeUtility.Pulse(popped, 0.45f + delay * 0.04f, 0.065f)
                + 0.4f * LightningArcDischargeUtility.Pulse(popped, 0.77f + delay * 0.025f, 0.04f);
            return Mathf.Clamp01(0.3f * Mathf.Sqrt(decay) + overload)
                * Mathf.Clamp01(decay / 0.05f);
        }

        /// <summary>从入射点连向汇合点并限制在身体包围盒内；relay 时汇合点即出射点。</summary>
        public static void FillPierce(Vector3[] points, Bounds body, Vector3 entry, Vector3 outlet, bool relay, int seed)
        {
            Vector3 junction = ResolveJunction(body, entry, outlet, relay);
            LightningArcPathUtility.Fill(points, entry, junction, 0.06f, seed);
            // Only interior points are clamped, so the entry and junction ends stay put even if
            // they lie outside the bounds.
            for (int i = 1; i < points.Length - 1; i++)
            {
                points[i].x = Mathf.Clamp(points[i].x, body.min.x, body.max.x);
                points[i].y = Mathf.Clamp(points[i].y, body.min.y, body.max.y);
            }
        }

        /// <summary>围绕汇合点绕身体一圈的弧段；两端固定在汇合点，幅度随时间收缩到 0.7。</summary>
        public static void FillWrap(Vector3[] points, Bounds body, Vector3 junction, int strand, float elapsed, int seed)
        {
            // The ellipse radii come from the body extents, clamped to [0.1, 1.35] and [0.12,
            // 1.8], then shrink to 70% over WrapDuration.
            float strength = Mathf.Lerp(1f, 0.7f, Mathf.Clamp01(elapsed / WrapDuration));
            float a = Mathf.Clamp(body.extents.x * 1.1f, 0.1f, 1.35f) * strength;
            float b = Mathf.Clamp(body.extents.y * 0.9f, 0.12f, 1.8f) * strength;
            float phase = (seed & 1023) * 0.137f + strand * Mathf.PI;
            // 两股分支的绕行方向与跨度略有差异。
            float direction = strand == 0 ? 2f * Mathf.PI * 0.8f : -2f * Mathf.PI * 0.725f;
            // sin(t·π) scales the radius so both ends return to the junction; strand 0 sweeps 0.8
            // of a turn one way and other strands sweep 0.725 the other way.
            for (int i = 0; i < points.Length; i++)
            {
                float t = (float)i / (points.Length - 1);
                float edge = Mathf.Sin(t * Mathf.PI);
                float angle = phase + direction * t;
                Vector3 radial = new Vector3(
                    (Mathf.Cos(angle) + Mathf.Sin(phase * 3f + i * 2.4f) * 0.17f) * a,
                    (Mathf.Sin(angle) + Mathf.Sin(phase * 3f + i * 2.4f) * 0.1f) * b, 0f);
                points[i] = junction + radial * edge;
            }
            points[0] = junction;
            points[^1] = junction;
        }

        static Vector3 ResolveJunction(Bounds body, Vector3 entry, Vector3 outlet, bool relay)
        {
            // Without relay, the junction lies past the centre, away from the entry, by 20% of the
            // smaller half-extent, and takes the entry's z.
            Vector3 inward = body.center - entry;
            inward.z = 0f;
            Vector3 junction = relay ? outlet
                : body.center + inward.normalized * (Mathf.Min(body.extents.x, body.extents.y) * 0.2f);
            junction.z = entry.z;
            return junction;
        }
    }
}
