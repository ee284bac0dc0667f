// Stand-in for Unity's engine (UnityEngine): 2D colliders. Each gives its world shape (from its transform,
// offset and size) to the stand-in's Physics2D, which tests queries and trigger overlaps against it.
using System.Collections.Generic;

namespace UnityEngine
{
    public abstract class Collider2D : Behaviour
    {
        protected Collider2D() { Physics2D.Register(this); }

        public bool isTrigger { get; set; }
        public Vector2 offset { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }
        public Rigidbody2D attachedRigidbody => GetComponentInParent<Rigidbody2D>();

        public Bounds bounds
        {
            get
            {
                Rect r = WorldShape().Bounds();
                return new Bounds(new Vector3(r.center.x, r.center.y, transform.position.z), new Vector3(r.width, r.height, 0f));
            }
        }

        /// <summary>Enabled, on an active object, not destroyed, its body simulated: the collider takes part in physics.</summary>
        internal bool Simulated
        {
            get
            {
                if (this == null || !enabled || !gameObject.activeInHierarchy) return false;
                Rigidbody2D body = attachedRigidbody;
                return body == null || body.simulated;
            }
        }

        internal abstract Shape2D WorldShape();

        internal Vector2 ToWorld(Vector2 local) => transform.TransformPoint(new Vector3(local.x, local.y, 0f));

        internal float ScaleRadius(float r)
        {
            Vector3 s = transform.lossyScale;
            return r * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y));
        }

        public bool OverlapPoint(Vector2 point) => WorldShape().Contains(point);

        public Vector2 ClosestPoint(Vector2 position) => WorldShape().ClosestPoint(position);

        /// <summary>The other colliders that overlap this one and pass the filter, into results; their count.</summary>
        public int OverlapCollider(ContactFilter2D contactFilter, List<Collider2D> results) => Physics2D.OverlapShape(this, contactFilter, results);

        public ColliderDistance2D Distance(Collider2D collider)
        {
            if (collider == null || !Simulated || !collider.Simulated) return default;
            float d = Shape2D.Distance(WorldShape(), collider.WorldShape(), out Vector2 a, out Vector2 b);
            Vector2 n = (b - a).normalized;
            return new ColliderDistance2D { distance = d, pointA = a, pointB = b, normal = d < 0 ? -n : n, isValid = true };
        }
    }

    public class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public float edgeRadius { get; set; }

        internal override Shape2D WorldShape()
        {
            Vector2 h = size * 0.5f, o = offset;
            return Shape2D.Polygon(ScaleRadius(edgeRadius), ToWorld(o + new Vector2(-h.x, -h.y)), ToWorld(o + new Vector2(h.x, -h.y)),
                ToWorld(o + new Vector2(h.x, h.y)), ToWorld(o + new Vector2(-h.x, h.y)));
        }
    }

    public class CircleCollider2D : Collider2D
    {
        public float radius { get; set; } = 0.5f;

        internal override Shape2D WorldShape() => Shape2D.Circle(ToWorld(offset), ScaleRadius(radius));
    }

    public class CapsuleCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = new Vector2(0.5f, 1f);
        public CapsuleDirection2D direction { get; set; }

        internal override Shape2D WorldShape()
        {
            Shape2D local = Shape2D.Capsule(offset, size, direction, 0f);
            Vector2[] ends = local.Loops[0];
            return Shape2D.Capsule(ToWorld(ends[0]), ToWorld(ends[1]), ScaleRadius(local.Radius));
        }
    }

    public class PolygonCollider2D : Collider2D
    {
        private readonly List<Vector2[]> paths = new List<Vector2[]>();

        public int pathCount
        {
            get => paths.Count;
            set
            {
                while (paths.Count > value) paths.RemoveAt(paths.Count - 1);
                while (paths.Count < value) paths.Add(new Vector2[0]);
            }
        }

        public Vector2[] points
        {
            get => paths.Count > 0 ? (Vector2[])paths[0].Clone() : new Vector2[0];
            set { pathCount = 1; paths[0] = (Vector2[])value.Clone(); }
        }

        public Vector2[] GetPath(int index) => (Vector2[])paths[index].Clone();

        public int GetPath(int index, List<Vector2> points)
        {
            points.Clear();
            points.AddRange(paths[index]);
            return points.Count;
        }

        public void SetPath(int index, Vector2[] points) => SetPath(index, (IList<Vector2>)points);

        public void SetPath(int index, List<Vector2> points) => SetPath(index, (IList<Vector2>)points);

        private void SetPath(int index, IList<Vector2> points)
        {
            if (index >= paths.Count) pathCount = index + 1;
            var copy = new Vector2[points.Count];
            points.CopyTo(copy, 0);
            paths[index] = copy;
        }

        internal override Shape2D WorldShape()
        {
            var shape = new Shape2D { Closed = true };
            foreach (var path in paths)
            {
                var world = new Vector2[path.Length];
                for (int i = 0; i < path.Length; i++) world[i] = ToWorld(path[i] + offset);
                shape.Loops.Add(world);
            }
            return shape;
        }
    }
}
