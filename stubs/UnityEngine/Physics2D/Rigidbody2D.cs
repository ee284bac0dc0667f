// Stand-in for Unity's engine (UnityEngine): a 2D body that the stand-in's Physics2D moves at each step by
// its velocity, gravity and the forces added to it. Bodies pass through each other: no collision response.
namespace UnityEngine
{
    /// <summary>
    /// Each body registers with Physics2D when it is constructed. Step(dt) advances the body by one
    /// step. A static body only drops its motion. An awake dynamic body adds gravity times
    /// gravityScale, plus the summed force over mass, to its velocity. Force and torque are cleared
    /// every step. Frozen axes zero their velocity. A MoveRotation target sets the angle for one
    /// step instead of the spin. Sleep zeroes velocity, and setting velocity or adding force wakes
    /// the body.
    /// </summary>
    public class Rigidbody2D : Component
    {
        private Vector2 velocityValue, force;
        private float angularVelocityValue, torque;
        private float? targetRotation;
        private bool sleeping;

        public Rigidbody2D() { Physics2D.Register(this); }

        public RigidbodyType2D bodyType { get; set; }
        public bool isKinematic { get => bodyType == RigidbodyType2D.Kinematic; set => bodyType = value ? RigidbodyType2D.Kinematic : RigidbodyType2D.Dynamic; }
        public bool simulated { get; set; } = true;
        public float gravityScale { get; set; } = 1f;
        public float mass { get; set; } = 1f;
        public RigidbodyConstraints2D constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints2D.FreezeRotation) != 0;
            set => constraints = value ? constraints | RigidbodyConstraints2D.FreezeRotation : constraints & ~RigidbodyConstraints2D.FreezeRotation;
        }
        public RigidbodyInterpolation2D interpolation { get; set; }
        public CollisionDetectionMode2D collisionDetectionMode { get; set; }
        public PhysicsMaterial2D sharedMaterial { get; set; }

        public Vector2 velocity { get => velocityValue; set { velocityValue = value; sleeping = false; } }
        public float angularVelocity { get => angularVelocityValue; set { angularVelocityValue = value; sleeping = false; } }

        public Vector2 position
        {
            get => transform.position;
            set => transform.position = new Vector3(value.x, value.y, transform.position.z);
        }

        public float rotation
        {
            get => transform.eulerAngles.z;
            set => transform.rotation = Quaternion.Euler(0f, 0f, value);
        }

        public void AddForce(Vector2 force, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            if (mode == ForceMode2D.Impulse) velocityValue += force / mass;
            else this.force += force;
            sleeping = false;
        }

        public void AddTorque(float torque, ForceMode2D mode = ForceMode2D.Force)
        {
            if (bodyType != RigidbodyType2D.Dynamic) return;
            // A unit disc's inertia stands in for the shape's: impulse changes the spin at once (degrees/s).
            if (mode == ForceMode2D.Impulse) angularVelocityValue += torque / mass * Mathf.Rad2Deg;
            else this.torque += torque;
            sleeping = false;
        }

        public void MoveRotation(float angle) { targetRotation = angle; sleeping = false; }
        public void MoveRotation(Quaternion rotation) => MoveRotation(rotation.eulerAngles.z);

        public void Sleep() { sleeping = true; velocityValue = Vector2.zero; angularVelocityValue = 0f; }
        public bool IsSleeping() => sleeping;

        /// <summary>One step of the stand-in's simulation: integrate velocity and move the transform.</summary>
        internal void Step(float dt)
        {
            if (bodyType == RigidbodyType2D.Static)
            {
                velocityValue = Vector2.zero; angularVelocityValue = 0f; force = Vector2.zero; torque = 0f;
                targetRotation = null;
                return;
            }
            if (bodyType == RigidbodyType2D.Dynamic && !sleeping)
            {
                velocityValue += (Physics2D.gravity * gravityScale + force / mass) * dt;
                angularVelocityValue += torque / mass * Mathf.Rad2Deg * dt;
            }
            force = Vector2.zero; torque = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionX) != 0) velocityValue.x = 0f;
            if ((constraints & RigidbodyConstraints2D.FreezePositionY) != 0) velocityValue.y = 0f;
            if (freezeRotation) angularVelocityValue = 0f;

            if (!sleeping && velocityValue != Vector2.zero) position += velocityValue * dt;
            if (targetRotation.HasValue) { rotation = targetRotation.Value; targetRotation = null; }
            else if (!sleeping && angularVelocityValue != 0f) rotation += angularVelocityValue * dt;
        }
    }
}
