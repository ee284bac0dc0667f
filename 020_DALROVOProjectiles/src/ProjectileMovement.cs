/*
 * Moves a straight-line projectile along its local right axis, scaled by the projectile's
 * effective time scale. StartMove resolves the initial speed, applies the ModProjectileVelocity
 * modifier and sets a starting velocity. In one-shot mode that velocity is only rescaled through
 * the EffectiveTimeScaleChanged event and after a freeze. ApplyContinuously mode instead rewrites
 * the velocity every FixedUpdate, optionally shaped by a curve. A non-positive time scale zeroes
 * the body and stores the base velocity so that the next positive scale can restore it.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileMovement : ProjectileComponent<ProjectileMovementData>
    {
        private float velocity;
        private float _elapsed;

        // 时停状态追踪
        private Vector2 _baseVelocity;
        /// <summary>
        /// This is the scale last multiplied into the body velocity; dividing the body velocity by
        /// it recovers the unscaled base velocity.
        /// </summary>
        private float _lastAppliedTimeScale = 1f;
        private Vector2 _savedVelocity;
        private bool _isFrozen;
        /// <summary>
        /// This stays true from the moment a freeze starts until one-shot mode reapplies its
        /// velocity, so HandleEffectiveTimeScaleChanged ignores scale events in between.
        /// </summary>
        private bool _isRecoveringFromFreeze;

        protected override void HandleBeforeEnable()
        {
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Register(projectile, HandleDetected);
            projectile.EffectiveTimeScaleChanged += HandleEffectiveTimeScaleChanged;
        }

        protected override void HandleDisable()
        {
            SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile, HandleDetected);
            projectile.EffectiveTimeScaleChanged -= HandleEffectiveTimeScaleChanged;
            _isFrozen = false;
            _isRecoveringFromFreeze = false;
            // Clearing the freeze flags and zeroing the velocity means the next enable starts from
            // rest with only StartMove's state.
            SetVelocity(Vector2.zero);
        }

        protected override void HandleEnable()
        {
            StartMove();
        }

        private void StartMove()
        {
            // The modifier result is applied as a fraction of the base speed: a base of 15 with a
            // modifier of 0.2 gives 15 + 0.2*15 = 18, and a null modifier result counts as 0,
            // leaving 15.
            velocity = data.ResolveInitialVelocity();
            _elapsed = 0f;
            // 恢复冻结状态标记
            _isFrozen = false;
            _isRecoveringFromFreeze = false;

            // 计算初始速度
            float modifyVelocity = SubjectFuncEvent<ModProjectileVelocity, Projectile, float>.Trigger(projectile) ?? 0f;
            // 计算最终初速度：IV + M*IV 等效 IV(1+M)
            velocity += (modifyVelocity * velocity);

            // 记录基础速度
            _baseVelocity = transform.right * velocity;

            // 按时间流速应用非持续速度
            ApplyScaledNonContinuousVelocity(GetDomainSpeed(), preserveCurrentVelocity: false);
        }

        /// <summary>
        /// Only the stored speed is zeroed, not the body. Continuous mode multiplies it in on the
        /// next FixedUpdate and stops there, while one-shot mode never reads this field after
        /// StartMove.
        /// </summary>
        private void HandleDetected(ProjectileHitContext context)
        {
            if (data.StopWhenHitline)
                velocity = 0; // 0是安全速度,作为标记来用
        }

        private void FixedUpdate()
        {
            // 可召回返回期由 RecallableProjectile 独占移动。
            if (TryGetComponent<RecallableProjectile>(out var recallable) && recallable.OwnsMovement)
                return;

            // While the projectile can't damage or is stuck, this component leaves the body
            // velocity alone.
            if (!canDamage) return;
            if (isStuck) return;

            float domainSpeed = GetDomainSpeed();
            // The first step with a non-positive scale saves the body velocity and, in one-shot
            // mode, converts it back to the unscaled base: body (6,0) at a last scale of 0.5 gives
            // a base of (12,0).
            if (domainSpeed <= 0f && !_isFrozen) // 时停
            {
                _isFrozen = true;
                _isRecoveringFromFreeze = true;
                // 记录当前速度（已经是缩放后的），存下来用于恢复参考
                _savedVelocity = projectile.RB.velocity;
                // 非持续模式：还原为未缩放的基础速度参考
                if (!data.ApplyContinuously && _lastAppliedTimeScale > 0f)
                    _baseVelocity = _savedVelocity / _lastAppliedTimeScale;
                projectile.RB.velocity = Vector2.zero;
                return;
            }

            // A positive scale ends the freeze on the same step, so the movement code below runs
            // without waiting a further step.
            if (domainSpeed > 0f && _isFrozen)
                _isFrozen = false;

            if (_isFrozen) return;

            // One-shot mode does nothing per step except the single reapply after a freeze.
            if (!data.ApplyContinuously)
            {
                // 非持续模式：从冻结恢复后用当前时流重新应用速度
                if (_isRecoveringFromFreeze)
                {
                    // The current velocity isn't preserved here because the body was zeroed during
                    // the freeze, and dividing that zero would wipe out the saved base.
                    ApplyScaledNonContinuousVelocity(domainSpeed, preserveCurrentVelocity: false);
                    _isRecoveringFromFreeze = false;
                }
                return;
            }

            // Continuous speed is the stored speed times the scale. With a curve, elapsed time
            // over Duration is clamped to 0..1 before evaluation; e.g. speed 15, curve value 0.5
            // and scale 1 give 7.5.
            float currentSpeed = velocity * domainSpeed;
            if (data.UsesVelocityCurve)
            {
                _elapsed += ProjectileFixedDeltaTime;
                float time = data.VelocityCurve.Evaluate(Mathf.Clamp(_elapsed / data.Duration, 0f, 1f));
                currentSpeed = velocity * time * domainSpeed;
            }

            SetVelocity(transform.right * currentSpeed);
        }

        /// <summary>
        /// Scale events are ignored in continuous mode, since FixedUpdate already rescales there.
        /// They are also ignored during a freeze or its recovery, where FixedUpdate handles the
        /// restore, and while the projectile can't move.
        /// </summary>
        private void HandleEffectiveTimeScaleChanged(float speed)
        {
            if (data.ApplyContinuously ||
                speed <= 0f ||
                _isFrozen ||
                _isRecoveringFromFreeze ||
                !canDamage ||
                isStuck)
            {
                return;
            }

            ApplyScaledNonContinuousVelocity(speed);
        }

        /// <summary>
        /// This first recovers the base as body velocity divided by the last applied scale, then
        /// applies the new scale: body (10,0) at scale 1 with a new scale of 0.5 gives a base of
        /// (10,0) and a velocity of (5,0). Any change physics made to the velocity is carried into
        /// the base.
        /// </summary>
        private void ApplyScaledNonContinuousVelocity(float speed, bool preserveCurrentVelocity = true)
        {
            if (preserveCurrentVelocity && _lastAppliedTimeScale > 0f)
                _baseVelocity = projectile.RB.velocity / _lastAppliedTimeScale;

            _lastAppliedTimeScale = speed;
            SetVelocity(_baseVelocity * speed);
        }

        private float GetDomainSpeed()
        {
            // Without a projectile, a neutral scale of 1 is returned so the speed is unchanged.
            if (!projectile)
                return 1f;

            return projectile.EffectiveTimeScale;
        }
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileMovementData : ProjectileComponentData<ProjectileMovement>
    {
        [field: SerializeField]
        public bool Debug { get; private set; }

        [field: SerializeField]
        public float Velocity { get; private set; } = 15f;
        
        [field: SerializeField]
        public bool UseRandomVelocity { get; private set; } = false;
        [field: SerializeField]
        public float RandomVelocityMin { get; private set; } = 10;
        [field: SerializeField]
        public float RandomVelocityMax { get; private set; } = 20;

        [field: SerializeField]
        public bool UseCurve { get; private set; }
        [field: SerializeField]
        public AnimationCurve VelocityCurve { get; private set; } = AnimationCurve.EaseInOut(0, 1, 1, 1);
        [field: SerializeField]
        public float Duration { get; private set; } = 2f;

        [field: SerializeField]
        public bool ApplyContinuously { get; private set; }
        [field: SerializeField]
        public bool StopWhenHitline { get; private set; }

        // 语义别名，仅影响新字段读写，不影响旧资产数值。
        public bool UsesBaseVelocity => !UseRandomVelocity;
        /// <summary>
        /// These read the same serialized flags under the alternative names used by the movement
        /// code.
        /// </summary>
        public bool UsesVelocityCurve => UseCurve;
        public bool UsesRandomVelocity => UseRandomVelocity;

        public float ResolveInitialVelocity()
        {
            if (!UsesRandomVelocity)
                return Velocity;

            // The bounds are ordered first, so swapped values such as 20 and 10 still draw from 10
            // to 20.
            float minimum = Mathf.Min(RandomVelocityMin, RandomVelocityMax);
            float maximum = Mathf.Max(RandomVelocityMin, RandomVelocityMax);
            return Random.Range(minimum, maximum);
        }
    }
}
