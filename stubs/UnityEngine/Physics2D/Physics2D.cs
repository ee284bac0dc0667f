// Stand-in for Unity's engine (UnityEngine): 2D physics. Queries test the shapes of the colliders that are
// enabled on active objects; at each fixed step of the player loop the bodies move by velocity and gravity
// (no collision response) and OnTrigger…2D / OnCollision…2D messages are sent from the overlaps found.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class Physics2D
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        private const float FarAway = 100000f;

        private static readonly List<Collider2D> colliders = new List<Collider2D>();
        private static readonly List<Rigidbody2D> bodies = new List<Rigidbody2D>();
        private static readonly HashSet<(Collider2D, Collider2D)> ignoredPairs = new HashSet<(Collider2D, Collider2D)>(PairComparer.Instance);
        private static Dictionary<(Collider2D, Collider2D), bool> contacts = new Dictionary<(Collider2D, Collider2D), bool>(PairComparer.Instance);

        static Physics2D()
        {
            EngineLoop.FixedStep += () =>
            {
                // This handler steps the simulation only in FixedUpdate mode. In Unity, Update
                // mode also simulates, once per frame.
                if (simulationMode == SimulationMode2D.FixedUpdate) Step(Time.fixedDeltaTime);
            };
        }

        public static Vector2 gravity { get; set; } = new Vector2(0f, -9.81f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static SimulationMode2D simulationMode { get; set; } = SimulationMode2D.FixedUpdate;
        public static float defaultContactOffset { get; set; } = 0.01f;

        internal static void Register(Collider2D collider) => colliders.Add(collider);
        internal static void Register(Rigidbody2D body) => bodies.Add(body);

        /// <summary>Shapes are read from the transforms at each query, so there is nothing to push.</summary>
        public static void SyncTransforms() { }

        public static void IgnoreCollision(Collider2D collider1, Collider2D collider2, bool ignore = true)
        {
            if (ignore) ignoredPairs.Add((collider1, collider2));
            else ignoredPairs.Remove((collider1, collider2));
        }

        public static bool GetIgnoreCollision(Collider2D collider1, Collider2D collider2) => ignoredPairs.Contains((collider1, collider2));

        // ---- Queries -------------------------------------------------------------------------------

        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            First(Cast(Shape2D.Circle(origin, 0f), direction, distance, MaskFilter(layerMask)));

        public static int RaycastNonAlloc(Vector2 origin, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Fill(Cast(Shape2D.Circle(origin, 0f), direction, distance, MaskFilter(layerMask)), results);

        public static RaycastHit2D Linecast(Vector2 start, Vector2 end, int layerMask = DefaultRaycastLayers) =>
            Raycast(start, end - start, (end - start).magnitude, layerMask);

        public static int LinecastNonAlloc(Vector2 start, Vector2 end, RaycastHit2D[] results, int layerMask = DefaultRaycastLayers) =>
            RaycastNonAlloc(start, end - start, results, (end - start).magnitude, layerMask);

        public static RaycastHit2D CircleCast(Vector2 origin, float radius, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            First(Cast(Shape2D.Circle(origin, radius), direction, distance, MaskFilter(layerMask)));

        public static int CircleCast(Vector2 origin, float radius, Vector2 direction, ContactFilter2D contactFilter, List<RaycastHit2D> results, float distance = float.PositiveInfinity)
        {
            List<RaycastHit2D> hits = Cast(Shape2D.Circle(origin, radius), direction, distance, contactFilter);
            results.Clear();
            results.AddRange(hits);
            return hits.Count;
        }

        public static int CircleCastNonAlloc(Vector2 origin, float radius, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Fill(Cast(Shape2D.Circle(origin, radius), direction, distance, MaskFilter(layerMask)), results);

        public static RaycastHit2D BoxCast(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            First(Cast(Shape2D.Box(origin, size, angle), direction, distance, MaskFilter(layerMask)));

        public static RaycastHit2D[] BoxCastAll(Vector2 origin, Vector2 size, float angle, Vector2 direction, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Cast(Shape2D.Box(origin, size, angle), direction, distance, MaskFilter(layerMask)).ToArray();

        public static int BoxCastNonAlloc(Vector2 origin, Vector2 size, float angle, Vector2 direction, RaycastHit2D[] results, float distance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers) =>
            Fill(Cast(Shape2D.Box(origin, size, angle), direction, distance, MaskFilter(layerMask)), results);

        /// <summary>
        /// When several colliders hold the point, this stub returns the first one in registration
        /// order. Unity's OverlapPoint and OverlapCircle return the one with the lowest z
        /// coordinate.
        /// </summary>
        public static Collider2D OverlapPoint(Vector2 point, int layerMask = DefaultRaycastLayers) =>
            Overlap(Shape2D.Circle(point, 0f), MaskFilter(layerMask)).FirstOrDefault();

        public static Collider2D OverlapCircle(Vector2 point, float radius, int layerMask = DefaultRaycastLayers) =>
            Overlap(Shape2D.Circle(point, radius), MaskFilter(layerMask)).FirstOrDefault();

        public static int OverlapCircleNonAlloc(Vector2 point, float radius, Collider2D[] results, int layerMask = DefaultRaycastLayers) =>
            Fill(Overlap(Shape2D.Circle(point, radius), MaskFilter(layerMask)), results);

        public static Collider2D[] OverlapBoxAll(Vector2 point, Vector2 size, float angle, int layerMask = DefaultRaycastLayers) =>
            Overlap(Shape2D.Box(point, size, angle), MaskFilter(layerMask)).ToArray();

        public static int OverlapBoxNonAlloc(Vector2 point, Vector2 size, float angle, Collider2D[] results, int layerMask = DefaultRaycastLayers) =>
            Fill(Overlap(Shape2D.Box(point, size, angle), MaskFilter(layerMask)), results);

        internal static int OverlapShape(Collider2D collider, ContactFilter2D filter, List<Collider2D> results)
        {
            results.Clear();
            if (collider.Simulated) results.AddRange(Overlap(collider.WorldShape(), filter).Where(c => !ReferenceEquals(c, collider)));
            return results.Count;
        }

        private static ContactFilter2D MaskFilter(int layerMask) =>
            new ContactFilter2D { useTriggers = queriesHitTriggers, useLayerMask = true, layerMask = layerMask };

        private static T First<T>(List<T> items) => items.Count > 0 ? items[0] : default;

        private static int Fill<T>(List<T> items, T[] results)
        {
            int n = Math.Min(items.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = items[i];
            return n;
        }

        private static IEnumerable<Collider2D> Candidates(ContactFilter2D filter)
        {
            colliders.RemoveAll(c => c == null);
            return colliders.Where(c => c.Simulated && filter.Accepts(c)).ToList();
        }

        private static List<Collider2D> Overlap(Shape2D query, ContactFilter2D filter)
        {
            Rect area = query.Bounds();
            var found = new List<Collider2D>();
            foreach (var c in Candidates(filter))
            {
                Shape2D shape = c.WorldShape();
                if (Shape2D.Touch(shape.Bounds(), area) && Shape2D.Overlaps(shape, query)) found.Add(c);
            }
            return found;
        }

        /// <summary>Sweeps the shape along the direction; the hits sorted by distance (0 for those it starts in).</summary>
        private static List<RaycastHit2D> Cast(Shape2D moving, Vector2 direction, float distance, ContactFilter2D filter)
        {
            var hits = new List<RaycastHit2D>();
            Vector2 dir = direction.normalized;
            // An infinite distance, or one beyond 100000 units, is capped at that value in this
            // stub. Colliders farther away are missed, and each hit's fraction is measured against
            // the cap. Unity casts the full distance given.
            float max = float.IsInfinity(distance) || distance > FarAway ? FarAway : Mathf.Max(0f, distance);
            Rect from = moving.Bounds();
            Vector2 shift = dir * max;
            Rect swept = Rect.MinMaxRect(Mathf.Min(from.xMin, from.xMin + shift.x), Mathf.Min(from.yMin, from.yMin + shift.y),
                Mathf.Max(from.xMax, from.xMax + shift.x), Mathf.Max(from.yMax, from.yMax + shift.y));
            Vector2 start = moving.Loops[0][0];
            Vector2 centroid0 = from.center;
            foreach (var c in Candidates(filter))
            {
                Shape2D shape = c.WorldShape();
                if (!Shape2D.Touch(shape.Bounds(), swept)) continue;
                float t;
                Vector2 point, normal;
                if (dir != Vector2.zero) t = Shape2D.Sweep(moving, dir, max, shape, out point, out normal);
                else { t = Shape2D.Overlaps(moving, shape) ? 0f : -1f; point = shape.ClosestPoint(start); normal = Vector2.zero; }
                if (t < 0f) continue;
                hits.Add(new RaycastHit2D(c, centroid0 + dir * t, point, normal, t, max > 0f ? t / max : 0f));
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        // ---- Simulation ----------------------------------------------------------------------------

        private static void Step(float dt)
        {
            bodies.RemoveAll(b => b == null);
            foreach (var body in bodies.ToArray())
                if (body != null && body.simulated && body.gameObject.activeInHierarchy) body.Step(dt);
            UpdateContacts();
        }

        private static void UpdateContacts()
        {
            colliders.RemoveAll(c => c == null);
            ignoredPairs.RemoveWhere(p => p.Item1 == null || p.Item2 == null);
            var active = colliders.Where(c => c.Simulated).ToList();
            var shapes = active.Select(c => c.WorldShape()).ToList();
            var rects = shapes.Select(s => s.Bounds()).ToList();
            var bodyOf = active.Select(c => c.attachedRigidbody).ToList();
            var now = new Dictionary<(Collider2D, Collider2D), bool>(PairComparer.Instance);
            // Sweep along x: only boxes whose x ranges meet are tested further.
            var order = Enumerable.Range(0, active.Count).OrderBy(k => rects[k].xMin).ToArray();
            for (int oi = 0; oi < order.Length; oi++)
                for (int oj = oi + 1; oj < order.Length && rects[order[oj]].xMin <= rects[order[oi]].xMax + 1e-4f; oj++)
                {
                    int i = order[oi], j = order[oj];
                    Rigidbody2D ra = bodyOf[i], rb = bodyOf[j];
                    if ((ra == null && rb == null) || (ra != null && ReferenceEquals(ra, rb))) continue;
                    Collider2D a = active[i], b = active[j];
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && !(ra != null && ra.bodyType == RigidbodyType2D.Dynamic || rb != null && rb.bodyType == RigidbodyType2D.Dynamic)) continue;
                    // A contact here needs the two shapes to actually overlap, and
                    // defaultContactOffset plays no part. Unity counts colliders as touching once
                    // they come within their contact offset.
                    if (ignoredPairs.Contains((a, b)) || !Shape2D.Touch(rects[i], rects[j]) || !Shape2D.Overlaps(shapes[i], shapes[j])) continue;
                    now[(a, b)] = trigger;
                }

            var before = contacts;
            contacts = now;
            foreach (var pair in now.ToList())
            {
                string phase = before.ContainsKey(pair.Key) ? "Stay" : "Enter";
                // A collider switched off or destroyed by an earlier message of this step is told nothing more: an Enter
                // not sent leaves no contact, a Stay not sent keeps it for the Exit that the next step sends.
                if (!pair.Key.Item1.Simulated || !pair.Key.Item2.Simulated) { if (phase == "Enter") now.Remove(pair.Key); continue; }
                Report(pair.Key, pair.Value, phase);
            }
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key)) Report(pair.Key, pair.Value, "Exit");
        }

        private static void Report((Collider2D a, Collider2D b) pair, bool trigger, string phase)
        {
            string message = (trigger ? "OnTrigger" : "OnCollision") + phase + "2D";
            Send(pair.a, pair.b, message, trigger);
            Send(pair.b, pair.a, message, trigger);
        }

        private static void Send(Collider2D self, Collider2D other, string message, bool trigger)
        {
            if (self == null) return;
            object argument = trigger ? other : new Collision2D(other, self);
            GameObject own = self.gameObject;
            own.SendMessage(message, argument, SendMessageOptions.DontRequireReceiver);
            Rigidbody2D body = self.attachedRigidbody;
            if (body != null && body.gameObject != own) body.gameObject.SendMessage(message, argument, SendMessageOptions.DontRequireReceiver);
        }

        /// <summary>Compares collider pairs by reference and regardless of order.</summary>
        private sealed class PairComparer : IEqualityComparer<(Collider2D, Collider2D)>
        {
            public static readonly PairComparer Instance = new PairComparer();

            public bool Equals((Collider2D, Collider2D) x, (Collider2D, Collider2D) y) =>
                ReferenceEquals(x.Item1, y.Item1) && ReferenceEquals(x.Item2, y.Item2) ||
                ReferenceEquals(x.Item1, y.Item2) && ReferenceEquals(x.Item2, y.Item1);

            public int GetHashCode((Collider2D, Collider2D) pair) =>
                RuntimeHelpers.GetHashCode(pair.Item1) ^ RuntimeHelpers.GetHashCode(pair.Item2);
        }
    }
}
