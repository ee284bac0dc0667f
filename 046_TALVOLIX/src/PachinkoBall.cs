using DALROVO;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// A ball on the board: a dynamic circle body scaled to the drawn ball radius. Slots read it
    /// when it sinks into them.
    /// </summary>
    [DisallowMultipleComponent]
    public class PachinkoBall : MonoBehaviour
    {
        private Rigidbody2D rb;
        private CircleCollider2D circle;

        private void Awake()
        {
            rb = gameObject.GetOrAddComponent<Rigidbody2D>();
            circle = gameObject.GetOrAddComponent<CircleCollider2D>();
        }

        /// <summary>
        /// Resets a pooled ball: scales it so the collider's world radius equals radius, and sets
        /// its material.
        /// </summary>
        public void Init(float radius, PhysicsMaterial2D material)
        {
            if (rb == null) rb = gameObject.GetOrAddComponent<Rigidbody2D>();
            if (circle == null) circle = gameObject.GetOrAddComponent<CircleCollider2D>();

            rb.bodyType = RigidbodyType2D.Dynamic;
            rb.velocity = Vector2.zero;
            rb.angularVelocity = 0f;
            float baseRadius = circle.radius;
            transform.localScale = Vector3.one * (baseRadius > 0f ? radius / baseRadius : radius);
            circle.sharedMaterial = material;
            rb.sharedMaterial = material;
        }

        public void SetInitialVelocity(Vector2 velocity)
        {
            if (rb != null)
                rb.velocity = velocity;
        }
    }
}
