using UnityEngine;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Moves the Rigidbody2D of the Core's root: sets velocities, faces left or right by mirroring
    /// the Core's scale, owns the gravity scale, brakes and accelerates along curves, and lets one
    /// owner at a time override the velocity. <see cref="CurrentVelocity"/> is its own copy of the
    /// body's velocity, read back every logic update or through <see cref="SyncVelocityFromRB"/>.
    /// </summary>
    public class Movement : CoreComponent
    {
        public Rigidbody2D RB { get; private set; }
        /// <summary>1 facing right, -1 facing left.</summary>
        public int FacingDirection { get; private set; } = 1;
        public Vector2 CurrentVelocity { get; private set; }

        private Vector2 workspace;
        private float initialGravityScale = 1f;
        private float requestedGravityScale = 1f;
        private bool gravityLocked;
        private float lockedGravityScale;
        private object gravityOwner;
        private float ownedGravityScale;

        private object velocityOverrideOwner;
        private Vector2 velocityOverride;
        private object horizontalOverrideOwner;
        private float horizontalOverride;

        // The velocity a brake started from, keyed by the brake's start; the brake starts over
        // when something else has changed the x velocity since its last step.
        private float brakeStartKey = float.NaN;
        private float brakeStartVelocityX;
        private float lastBrakeElapsed = float.PositiveInfinity;
        private float lastBrakeOutputX = float.NaN;

        protected override void Awake()
        {
            base.Awake();
            RB = core && core.Root ? core.Root.GetComponent<Rigidbody2D>() : null;
            if (!RB)
            {
                RB = GetComponentInParent<Rigidbody2D>();
            }

            if (RB)
            {
                initialGravityScale = RB.gravityScale;
                requestedGravityScale = initialGravityScale;
            }
        }

        public override void LogicUpdate()
        {
            SyncVelocityFromRB();
        }

        public void SyncVelocityFromRB()
        {
            if (RB)
            {
                CurrentVelocity = RB.velocity;
            }
        }

        #region Velocity

        public void SetVelocityZero()
        {
            workspace = Vector2.zero;
            SetFinalVelocity();
        }

        /// <summary>Speed along the normalised angle, its x mirrored by direction (1 or -1).</summary>
        public void SetVelocity(float velocity, Vector2 angle, int direction)
        {
            angle.Normalize();
            workspace.Set(angle.x * velocity * direction, angle.y * velocity);
            SetFinalVelocity();
        }

        public void SetVelocityX(float velocity)
        {
            workspace.Set(velocity, CurrentVelocity.y);
            SetFinalVelocity();
        }

        public void SetVelocityY(float velocity)
        {
            workspace.Set(CurrentVelocity.x, velocity);
            SetFinalVelocity();
        }

        /// <summary>An active override wins over the axes it holds.</summary>
        private void SetFinalVelocity()
        {
            if (velocityOverrideOwner != null)
            {
                workspace = velocityOverride;
            }
            else if (horizontalOverrideOwner != null)
            {
                workspace.x = horizontalOverride;
            }

            if (RB)
            {
                RB.velocity = workspace;
            }

            CurrentVelocity = workspace;
        }

        /// <summary>
        /// Takes the whole velocity for <paramref name="owner"/>; refused while another owner holds
        /// a velocity or horizontal override.
        /// </summary>
        public bool TrySetVelocityOverride(object owner, Vector2 velocity)
        {
            if (owner == null || IsHeldByOther(velocityOverrideOwner, owner) || IsHeldByOther(horizontalOverrideOwner, owner))
            {
                return false;
            }

            velocityOverrideOwner = owner;
            velocityOverride = velocity;
            workspace = velocity;
            SetFinalVelocity();
            return true;
        }

        /// <summary>
        /// Takes the horizontal velocity for <paramref name="owner"/>; vertical movement stays
        /// free. Refused while another owner holds an override.
        /// </summary>
        public bool TrySetHorizontalVelocityOverride(object owner, float velocityX)
        {
            if (owner == null || IsHeldByOther(velocityOverrideOwner, owner) || IsHeldByOther(horizontalOverrideOwner, owner))
            {
                return false;
            }

            horizontalOverrideOwner = owner;
            horizontalOverride = velocityX;
            workspace.Set(velocityX, CurrentVelocity.y);
            SetFinalVelocity();
            return true;
        }

        /// <summary>Releases the owner's velocity override; with stop the body is halted.</summary>
        public void ClearVelocityOverride(object owner, bool stop)
        {
            if (owner == null || velocityOverrideOwner != owner)
            {
                return;
            }

            velocityOverrideOwner = null;
            if (stop)
            {
                SetVelocityZero();
            }
        }

        /// <summary>Releases the owner's horizontal override; with stop the x velocity is zeroed.</summary>
        public void ClearHorizontalVelocityOverride(object owner, bool stop)
        {
            if (owner == null || horizontalOverrideOwner != owner)
            {
                return;
            }

            horizontalOverrideOwner = null;
            if (stop)
            {
                SetVelocityX(0f);
            }
        }

        private static bool IsHeldByOther(object holder, object owner) => holder != null && holder != owner;

        /// <summary>
        /// Scales the x velocity a brake started with by the curve (default: linear 1 to 0) at the
        /// time passed since <paramref name="startTime"/> over <paramref name="duration"/>.
        /// </summary>
        public void Brake(float startTime, float duration, AnimationCurve curve = null)
        {
            if (!Mathf.Approximately(brakeStartKey, startTime) || VelocityChangedSinceBrake())
            {
                brakeStartKey = startTime;
                brakeStartVelocityX = CurrentVelocity.x;
            }

            ApplyBrake(CoreGameplayClock.Now - startTime, duration, curve);
        }

        /// <summary>
        /// As Brake, with the elapsed time given; a brake starts again when the elapsed time goes
        /// back.
        /// </summary>
        public void BrakeByElapsed(float elapsed, float duration, AnimationCurve curve = null)
        {
            if (elapsed < lastBrakeElapsed || VelocityChangedSinceBrake())
            {
                brakeStartKey = float.NaN;
                brakeStartVelocityX = CurrentVelocity.x;
            }

            lastBrakeElapsed = elapsed;
            ApplyBrake(elapsed, duration, curve);
        }

        private bool VelocityChangedSinceBrake() =>
            float.IsNaN(lastBrakeOutputX) || Mathf.Abs(CurrentVelocity.x - lastBrakeOutputX) > 0.001f;

        private void ApplyBrake(float elapsed, float duration, AnimationCurve curve)
        {
            float t = duration > 0f ? Mathf.Clamp01(elapsed / duration) : 1f;
            float factor = curve != null ? curve.Evaluate(t) : 1f - t;
            SetVelocityX(brakeStartVelocityX * factor);
            lastBrakeOutputX = CurrentVelocity.x;
        }

        /// <summary>The curve's value at the time since startTime over duration (0 to 1).</summary>
        public float Accelerate(float startTime, float duration, AnimationCurve curve)
        {
            float t = duration > 0f ? Mathf.Clamp01((CoreGameplayClock.Now - startTime) / duration) : 1f;
            return curve != null ? curve.Evaluate(t) : t;
        }

        /// <summary>
        /// Shortens the x velocity so that one fixed step cannot carry the collider into a
        /// platform: the collider is swept ahead, and a hit closer than the step's travel stops
        /// the body at it.
        /// </summary>
        public void ClampHorizontalVelocityBySweep(BoxCollider2D collider, LayerMask layerMask)
        {
            if (!collider || Mathf.Approximately(CurrentVelocity.x, 0f))
            {
                return;
            }

            float dt = CoreGameplayClock.FixedDeltaTime;
            float travel = Mathf.Abs(CurrentVelocity.x) * dt;
            if (travel <= 0f)
            {
                return;
            }

            var direction = new Vector2(Mathf.Sign(CurrentVelocity.x), 0f);
            var size = collider.size * (Vector2)collider.transform.lossyScale;
            size = new Vector2(Mathf.Abs(size.x), Mathf.Abs(size.y) * 0.9f);
            var origin = (Vector2)collider.transform.TransformPoint(collider.offset);
            var hit = Physics2D.BoxCast(origin, size, 0f, direction, travel, layerMask);
            if (!hit || hit.distance >= travel)
            {
                return;
            }

            SetVelocityX(direction.x * hit.distance / dt);
        }

        #endregion

        #region Facing

        public void CheckIfShouldFlip(int xInput)
        {
            if (xInput != 0 && xInput != FacingDirection)
            {
                Flip();
            }
        }

        /// <summary>Turns to face the given direction; 0 keeps the current facing.</summary>
        public void FaceDirection(int direction) => CheckIfShouldFlip(direction > 0 ? 1 : direction < 0 ? -1 : 0);

        /// <summary>Turns around by mirroring the Core's x scale, which holds the sprite.</summary>
        public void Flip()
        {
            FacingDirection = -FacingDirection;
            var target = core ? core.transform : transform;
            var scale = target.localScale;
            scale.x = Mathf.Abs(scale.x) * FacingDirection;
            target.localScale = scale;
        }

        /// <summary>The Core's position plus the offset, its x mirrored by the facing.</summary>
        public Vector3 FindRelativePoint(Vector2 offset)
        {
            var origin = core ? core.transform.position : transform.position;
            return origin + new Vector3(offset.x * FacingDirection, offset.y, 0f);
        }

        #endregion

        #region Body and gravity

        public void SetBodyType(RigidbodyType2D bodyType)
        {
            if (RB)
            {
                RB.bodyType = bodyType;
            }
        }

        /// <summary>Holds the body in place: kinematic, still and without gravity.</summary>
        public void ConfigureAnchoredBody()
        {
            if (!RB)
            {
                return;
            }

            RB.bodyType = RigidbodyType2D.Kinematic;
            RB.velocity = Vector2.zero;
            RB.angularVelocity = 0f;
            CurrentVelocity = Vector2.zero;
            LockGravity(0f);
        }

        public void SetGravityScale(float gravityScale)
        {
            requestedGravityScale = gravityScale;
            ApplyGravity();
        }

        /// <summary>Back to the body's gravity scale from when it was set up.</summary>
        public void SetGravityScaleInitial() => SetGravityScale(initialGravityScale);

        /// <summary>
        /// Fixes the gravity scale for good; later requests are kept but not applied.
        /// </summary>
        public void LockGravity(float gravityScale)
        {
            gravityLocked = true;
            lockedGravityScale = gravityScale;
            ApplyGravity();
        }

        /// <summary>
        /// Gives <paramref name="owner"/> the gravity scale until it restores it; a later owner
        /// takes over from an earlier one.
        /// </summary>
        public void SetOwnedGravityScale(object owner, float gravityScale)
        {
            if (owner == null)
            {
                return;
            }

            gravityOwner = owner;
            ownedGravityScale = gravityScale;
            ApplyGravity();
        }

        /// <summary>Ends the owner's hold; the last requested gravity scale applies again.</summary>
        public void RestoreOwnedGravityScale(object owner)
        {
            if (owner == null || gravityOwner != owner)
            {
                return;
            }

            gravityOwner = null;
            ApplyGravity();
        }

        private void ApplyGravity()
        {
            if (!RB)
            {
                return;
            }

            // While the Core is paused, Core keeps the body's gravity at zero and restores it.
            if (core && core.EffectiveTimeScale <= 0f)
            {
                return;
            }

            RB.gravityScale = gravityLocked ? lockedGravityScale
                : gravityOwner != null ? ownedGravityScale
                : requestedGravityScale;
        }

        #endregion
    }
}
