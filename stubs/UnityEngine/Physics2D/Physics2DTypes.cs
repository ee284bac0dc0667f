// Stand-in for Unity's engine (UnityEngine): the value types and settings of 2D physics (hits, filters,
// contact reports, materials and the enums that the game sets on bodies and colliders).
using System;

namespace UnityEngine
{
    public enum RigidbodyType2D { Dynamic = 0, Kinematic = 1, Static = 2 }
    public enum ForceMode2D { Force = 0, Impulse = 1 }
    public enum CollisionDetectionMode2D { Discrete = 0, Continuous = 1 }
    public enum RigidbodyInterpolation2D { None = 0, Interpolate = 1, Extrapolate = 2 }
    public enum CapsuleDirection2D { Vertical = 0, Horizontal = 1 }
    public enum SimulationMode2D { FixedUpdate = 0, Update = 1, Script = 2 }
    public enum SimulationMode { FixedUpdate = 0, Update = 1, Script = 2 }

    [Flags]
    public enum RigidbodyConstraints2D
    {
        None = 0, FreezePositionX = 1, FreezePositionY = 2, FreezeRotation = 4,
        FreezePosition = FreezePositionX | FreezePositionY, FreezeAll = FreezePosition | FreezeRotation
    }

    /// <summary>3D physics is not simulated by the stand-in; the game only saves and restores its mode.</summary>
    public static class Physics
    {
        public static SimulationMode simulationMode { get; set; } = SimulationMode.FixedUpdate;
    }

    /// <summary>
    /// Unlike Unity's PhysicsMaterial2D, this one has no friction or bounciness.
    /// </summary>
    public class PhysicsMaterial2D : Object
    {
        public PhysicsMaterial2D() { }
    }

    public struct RaycastHit2D
    {
        private Collider2D m_Collider;

        internal RaycastHit2D(Collider2D collider, Vector2 centroid, Vector2 point, Vector2 normal, float distance, float fraction)
        {
            m_Collider = collider;
            this.centroid = centroid;
            this.point = point;
            this.normal = normal;
            this.distance = distance;
            this.fraction = fraction;
        }

        public Vector2 centroid { get; set; }
        public Vector2 point { get; set; }
        public Vector2 normal { get; set; }
        public float distance { get; set; }
        public float fraction { get; set; }
        public Collider2D collider => m_Collider;
        public Rigidbody2D rigidbody => m_Collider != null ? m_Collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : m_Collider != null ? m_Collider.transform : null;

        public static implicit operator bool(RaycastHit2D hit) => hit.m_Collider != null;
    }

    public struct ContactFilter2D
    {
        public bool useTriggers;
        public bool useLayerMask;
        public LayerMask layerMask;

        public ContactFilter2D NoFilter()
        {
            useTriggers = true;
            useLayerMask = false;
            layerMask = -1;
            return this;
        }

        public void SetLayerMask(LayerMask mask)
        {
            layerMask = mask;
            useLayerMask = true;
        }

        internal bool Accepts(Collider2D collider) =>
            (useTriggers || !collider.isTrigger) && (!useLayerMask || (layerMask.value & (1 << collider.gameObject.layer)) != 0);
    }

    public struct ColliderDistance2D
    {
        public Vector2 pointA { get; set; }
        public Vector2 pointB { get; set; }
        public Vector2 normal { get; internal set; }
        public float distance { get; set; }
        public bool isOverlapped => distance < 0f;
        public bool isValid { get; set; }
    }

    /// <summary>What OnCollision…2D receives: the other collider and body, as seen from the receiver.</summary>
    public class Collision2D
    {
        /// <summary>
        /// Unlike Unity's Collision2D, this one has no contact points and no relative velocity.
        /// </summary>
        internal Collision2D(Collider2D collider, Collider2D otherCollider)
        {
            this.collider = collider;
            this.otherCollider = otherCollider;
        }

        public Collider2D collider { get; }
        public Collider2D otherCollider { get; }
        public Rigidbody2D rigidbody => collider != null ? collider.attachedRigidbody : null;
        public Transform transform => rigidbody != null ? rigidbody.transform : collider.transform;
        public GameObject gameObject => collider.gameObject;
    }
}
