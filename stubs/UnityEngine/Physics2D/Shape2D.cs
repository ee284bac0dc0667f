// Stand-in for Unity's engine (UnityEngine): the 2D geometry behind the stand-in's Physics2D queries.
// Not a Unity type. A shape is a core (closed polygon loops, or a point / segment / polyline) grown by a
// radius: circles are a point core, capsules a segment core, boxes and polygons closed loops.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// A shape's core is a point, a segment or closed loops, and queries test the core's edges and
    /// vertices directly. A point is contained if an even-odd test puts it inside the closed loops,
    /// or if it lies within the radius of the core's edges. Distance takes the closest pair of
    /// segments. When a vertex of one shape lies inside the other's loops, it instead reports the
    /// deepest such vertex as a negative overlap, and either result is then reduced by both radii.
    /// Sweep casts each vertex of one shape against the other's edges, widened by the summed radii,
    /// in both directions, and keeps the earliest hit. An overlap at the start gives 0.
    /// </summary>
    internal sealed class Shape2D
    {
        private const float Eps = 1e-6f;
        public readonly List<Vector2[]> Loops = new List<Vector2[]>();
        public bool Closed;
        public float Radius;

        public static Shape2D Circle(Vector2 c, float r) => Make(false, r, c);
        public static Shape2D Capsule(Vector2 a, Vector2 b, float r) => Make(false, r, a, b);
        public static Shape2D Polygon(float r, params Vector2[] points) => Make(true, r, points);

        public static Shape2D Box(Vector2 center, Vector2 size, float angle, float r = 0f)
        {
            float rad = angle * Mathf.Deg2Rad, cs = Mathf.Cos(rad), sn = Mathf.Sin(rad);
            Vector2 ax = new Vector2(cs, sn) * (size.x * 0.5f), ay = new Vector2(-sn, cs) * (size.y * 0.5f);
            return Polygon(r, center - ax - ay, center + ax - ay, center + ax + ay, center - ax + ay);
        }

        /// <summary>A capsule of Unity's query form: its size and direction, rotated by angle.</summary>
        public static Shape2D Capsule(Vector2 center, Vector2 size, CapsuleDirection2D direction, float angle)
        {
            float rad = angle * Mathf.Deg2Rad;
            Vector2 up = new Vector2(-Mathf.Sin(rad), Mathf.Cos(rad)), right = new Vector2(up.y, -up.x);
            bool vertical = direction == CapsuleDirection2D.Vertical;
            float length = vertical ? size.y : size.x, width = vertical ? size.x : size.y;
            Vector2 axis = vertical ? up : right;
            float half = Mathf.Max(0f, length - width) * 0.5f;
            return Capsule(center - axis * half, center + axis * half, Mathf.Abs(width) * 0.5f);
        }

        private static Shape2D Make(bool closed, float r, params Vector2[] points)
        {
            var s = new Shape2D { Closed = closed, Radius = Mathf.Max(0f, r) };
            s.Loops.Add(points);
            return s;
        }

        public IEnumerable<(Vector2 a, Vector2 b)> Edges()
        {
            foreach (var loop in Loops)
            {
                int n = loop.Length;
                if (n == 1) yield return (loop[0], loop[0]);
                else if (Closed && n >= 3) for (int i = 0; i < n; i++) yield return (loop[i], loop[(i + 1) % n]);
                else for (int i = 0; i + 1 < n; i++) yield return (loop[i], loop[i + 1]);
            }
        }

        public IEnumerable<Vector2> Vertices()
        {
            foreach (var loop in Loops) foreach (var p in loop) yield return p;
        }

        public Rect Bounds()
        {
            float x0 = float.MaxValue, y0 = float.MaxValue, x1 = float.MinValue, y1 = float.MinValue;
            foreach (var p in Vertices()) { x0 = Math.Min(x0, p.x); y0 = Math.Min(y0, p.y); x1 = Math.Max(x1, p.x); y1 = Math.Max(y1, p.y); }
            if (x0 > x1) return new Rect(0, 0, 0, 0);
            return Rect.MinMaxRect(x0 - Radius, y0 - Radius, x1 + Radius, y1 + Radius);
        }

        /// <summary>Whether two bounding rectangles touch (edges included, so flat ones count).</summary>
        public static bool Touch(Rect a, Rect b) =>
            a.xMin <= b.xMax + 1e-4f && b.xMin <= a.xMax + 1e-4f && a.yMin <= b.yMax + 1e-4f && b.yMin <= a.yMax + 1e-4f;

        /// <summary>Whether the point lies inside the closed loops (even-odd over all loops).</summary>
        public bool CoreContains(Vector2 p)
        {
            if (!Closed) return false;
            bool inside = false;
            foreach (var loop in Loops)
            {
                if (loop.Length < 3) continue;
                for (int i = 0, j = loop.Length - 1; i < loop.Length; j = i++)
                {
                    Vector2 a = loop[i], b = loop[j];
                    if ((a.y > p.y) != (b.y > p.y) && p.x < (b.x - a.x) * (p.y - a.y) / (b.y - a.y) + a.x) inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>Distance from the point to the core's edges, with the closest point on them.</summary>
        public float EdgeDistance(Vector2 p, out Vector2 closest)
        {
            float best = float.MaxValue;
            closest = p;
            foreach (var (a, b) in Edges())
            {
                Vector2 c = ClosestOnSegment(p, a, b);
                float d = (p - c).magnitude;
                if (d < best) { best = d; closest = c; }
            }
            return best;
        }

        public bool Contains(Vector2 p) => CoreContains(p) || EdgeDistance(p, out _) <= Radius + Eps;

        public Vector2 ClosestPoint(Vector2 p)
        {
            if (Contains(p)) return p;
            float d = EdgeDistance(p, out Vector2 c);
            return d <= Eps ? c : c + (p - c) / d * Radius;
        }

        public static Vector2 ClosestOnSegment(Vector2 p, Vector2 a, Vector2 b)
        {
            Vector2 ab = b - a;
            float len2 = ab.sqrMagnitude;
            if (len2 <= Eps * Eps) return a;
            float t = Mathf.Clamp01(Vector2.Dot(p - a, ab) / len2);
            return a + ab * t;
        }

        private static float Cross(Vector2 a, Vector2 b) => a.x * b.y - a.y * b.x;

        private static bool SegmentsIntersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 at)
        {
            at = a;
            Vector2 r = b - a, s = d - c;
            float den = Cross(r, s);
            if (Mathf.Abs(den) <= Eps) return false;
            float t = Cross(c - a, s) / den, u = Cross(c - a, r) / den;
            if (t < -Eps || t > 1 + Eps || u < -Eps || u > 1 + Eps) return false;
            at = a + r * t;
            return true;
        }

        private static float SegmentDistance(Vector2 a, Vector2 b, Vector2 c, Vector2 d, out Vector2 pa, out Vector2 pb)
        {
            if (SegmentsIntersect(a, b, c, d, out pa)) { pb = pa; return 0f; }
            float best = float.MaxValue;
            pa = a; pb = c;
            void Try(Vector2 x, Vector2 y, ref float bst, ref Vector2 ra, ref Vector2 rb, bool swap)
            {
                float dd = (x - y).magnitude;
                if (dd < bst) { bst = dd; ra = swap ? y : x; rb = swap ? x : y; }
            }
            Try(a, ClosestOnSegment(a, c, d), ref best, ref pa, ref pb, false);
            Try(b, ClosestOnSegment(b, c, d), ref best, ref pa, ref pb, false);
            Try(c, ClosestOnSegment(c, a, b), ref best, ref pa, ref pb, true);
            Try(d, ClosestOnSegment(d, a, b), ref best, ref pa, ref pb, true);
            return best;
        }

        /// <summary>Signed distance between the shapes (negative when they overlap), with the nearest points.</summary>
        public static float Distance(Shape2D s, Shape2D o, out Vector2 pa, out Vector2 pb)
        {
            float best = float.MaxValue;
            pa = pb = default;
            foreach (var (a, b) in s.Edges())
                foreach (var (c, d) in o.Edges())
                {
                    float dd = SegmentDistance(a, b, c, d, out var xa, out var xb);
                    if (dd < best) { best = dd; pa = xa; pb = xb; }
                }
            if (best == float.MaxValue) return best;
            float depth = 0f;
            foreach (var v in o.Vertices()) if (s.CoreContains(v)) depth = Math.Max(depth, s.EdgeDistance(v, out _));
            foreach (var v in s.Vertices()) if (o.CoreContains(v)) depth = Math.Max(depth, o.EdgeDistance(v, out _));
            Vector2 n = pb - pa;
            float m = n.magnitude;
            if (m > Eps) { n /= m; pa += n * s.Radius; pb -= n * o.Radius; }
            return (depth > 0f ? -depth : best) - s.Radius - o.Radius;
        }

        public static bool Overlaps(Shape2D s, Shape2D o)
        {
            foreach (var v in o.Vertices()) if (s.CoreContains(v)) return true;
            foreach (var v in s.Vertices()) if (o.CoreContains(v)) return true;
            float r = s.Radius + o.Radius + Eps;
            foreach (var (a, b) in s.Edges())
                foreach (var (c, d) in o.Edges())
                    if (SegmentDistance(a, b, c, d, out _, out _) <= r) return true;
            return false;
        }

        /// <summary>First t in [0, max] at which the ray p + dir·t comes within r of the segment ab, or -1.</summary>
        private static float RayStadium(Vector2 p, Vector2 dir, float max, Vector2 a, Vector2 b, float r)
        {
            float best = -1f;
            void Take(float t) { if (t >= -Eps && t <= max + Eps && (best < 0 || t < best)) best = Mathf.Max(0f, t); }
            Vector2 ab = b - a;
            float len = ab.magnitude;
            if (r <= Eps)
            {
                if (len <= Eps) return best;
                Vector2 end = p + dir * max;
                if (SegmentsIntersect(p, end, a, b, out var at)) Take(Vector2.Dot(at - p, dir));
                return best;
            }
            // The two end circles.
            foreach (var c in len <= Eps ? new[] { a } : new[] { a, b })
            {
                Vector2 m = p - c;
                float bq = Vector2.Dot(m, dir), cq = m.sqrMagnitude - r * r, disc = bq * bq - cq;
                if (disc >= 0) Take(-bq - Mathf.Sqrt(disc));
            }
            if (len > Eps)
            {
                Vector2 n = new Vector2(-ab.y, ab.x) / len * r, end = p + dir * max;
                if (SegmentsIntersect(p, end, a + n, b + n, out var h1)) Take(Vector2.Dot(h1 - p, dir));
                if (SegmentsIntersect(p, end, a - n, b - n, out var h2)) Take(Vector2.Dot(h2 - p, dir));
            }
            return best;
        }

        /// <summary>
        /// Sweeps the moving shape along dir (unit) up to max against the fixed one. Returns the distance of
        /// first contact (0 when they overlap at the start) or -1, with the contact point and the normal
        /// (pointing from the fixed shape towards the moving one).
        /// </summary>
        public static float Sweep(Shape2D moving, Vector2 dir, float max, Shape2D target, out Vector2 point, out Vector2 normal)
        {
            point = default;
            normal = -dir;
            float r = moving.Radius + target.Radius;
            if (Overlaps(moving, target))
            {
                Vector2 start = moving.Loops[0][0];
                point = target.ClosestPoint(start);
                return 0f;
            }
            float best = -1f;
            Vector2 bestPoint = default, bestNormal = -dir;
            foreach (var v in moving.Vertices())
                foreach (var (a, b) in target.Edges())
                {
                    float t = RayStadium(v, dir, max, a, b, r);
                    if (t < 0 || (best >= 0 && t >= best)) continue;
                    Vector2 hit = v + dir * t, c = ClosestOnSegment(hit, a, b), n = hit - c;
                    n = n.magnitude > 1e-4f ? n.normalized : EdgeNormal(a, b, dir);
                    best = t; bestNormal = n; bestPoint = c + n * target.Radius;
                }
            foreach (var w in target.Vertices())
                foreach (var (a, b) in moving.Edges())
                {
                    float t = RayStadium(w, -dir, max, a, b, r);
                    if (t < 0 || (best >= 0 && t >= best)) continue;
                    Vector2 hit = w - dir * t, c = ClosestOnSegment(hit, a, b), n = c - hit;
                    n = n.magnitude > 1e-4f ? n.normalized : EdgeNormal(a, b, dir);
                    best = t; bestNormal = n; bestPoint = w + n * target.Radius;
                }
            point = bestPoint;
            normal = bestNormal;
            return best;
        }

        private static Vector2 EdgeNormal(Vector2 a, Vector2 b, Vector2 dir)
        {
            Vector2 ab = b - a;
            if (ab.sqrMagnitude <= Eps * Eps) return -dir;
            Vector2 n = new Vector2(-ab.y, ab.x).normalized;
            return Vector2.Dot(n, dir) > 0 ? -n : n;
        }
    }
}
