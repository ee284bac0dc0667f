/*
 * Receives hits and turns them into knockback motion and super armor state. KnockBack records the
 * hit data, then filters it through the modifier container, armor level, rigidbody type and break
 * state. If the hit passes, it sets a velocity and starts a timed knockback that FixedUpdate
 * counts down in CheckKnockBack. While knockback runs, gravity is overridden under a private owner
 * token and restored when it ends and on enable or disable. Super armor is held per source token
 * in SuperArmorOwnershipState; each change recomputes the effective level, caches its outline
 * color from config and repaints the root renderer. Shake is separate from motion and only plays
 * the model shake through ShakeMixer.
 */
using System;
using DALROVO.Modifiers;
using DALROVO.Utilities;
using UnityEngine;
using TALVOLIX;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 击退接收：播放击退特效 + 设置击退强度
    /// </summary>
    public class KnockBackReceiver : CoreComponent
    {
        #region Props

        /// <summary>
        /// Written on every hit, even one later filtered out; Death reads it to push the dead body.
        /// </summary>
        public KnockBackData CurrentKnockBackData { get; private set; }
        /// <summary>当前生效护甲等级（所有来源有效值的最高等级）。</summary>
        [field: SerializeField] public SuperArmorLevel CurrentSuperArmorLevel { get; private set; }
        private Renderer entityRenderer => core.RootRenderer;
        public ModifierContainer<KnockbackModifiers, KnockBackData> KnockBackModifiers { get; } =
            new ModifierContainer<KnockbackModifiers, KnockBackData>();

        #endregion

        #region EVENTS

        public event Action OnKnockBack;

        public event Action OnKnockBackFinish;

        #endregion

        #region FIELDS

        #region COMPONENTS

        private Movement movement;
        private CollisionSenses collisionSenses;
        private Stats stats;
        
        #endregion

        #region INSPECTOR FIELDS
        /// <summary>
        /// Scales knockback duration, launch speed and shake strength alike.
        /// </summary>
        [SerializeField] private float knockBackStrengthVector = 1f;
        /// <summary>
        /// Factor by which the chain decay shrinks for each hit that lands on a knockback still
        /// running.
        /// </summary>
        [SerializeField] private float knockBackDecayVector = 0.8f;
        [SerializeField] private ObjectKnockBackTypes objectKnockBackTypes;
        [SerializeField] private SuperArmorLevel startSuperArmor;

        #endregion
       

        #region OTHERS

        /// <summary>
        /// Compared squared, so a speed below 0.1 counts as stalled.
        /// </summary>
        private const float AirborneStallSpeedThreshold = 0.1f;

        /// <summary>
        /// Multiplier for chained hits; it starts at 1 and returns to 1 when a knockback ends.
        /// </summary>
        private float continuousKnockBackDecay = 1;
        /// <summary>
        /// Remaining knockback time; counted down by the fixed gameplay delta and passed to
        /// Movement.Brake.
        /// </summary>
        private float knockBackTime;
        private bool isKnockBackActive;
        
        private float knockBackStartTime;

        /// <summary>当前护甲等级对应的描边色，按等级变化时重算。</summary>
        private Color currentSAColor;

        /// <summary>
        /// Owner key used when setting and restoring gravity scale for knockback.
        /// </summary>
        private readonly object knockBackGravityOwner = new();
        /// <summary>
        /// The single source key behind SetSuperArmor.
        /// </summary>
        private readonly object legacySuperArmorToken = new();
        private SuperArmorOwnershipState superArmorOwnershipState;
        /// <summary>
        /// Refilled to config.AirProtectionCount whenever grounded and decremented for each applied
        /// knockback. While positive, a non-player's airborne knockback can outlast its timer.
        /// </summary>
        private int airProtectCounter;
        /// <summary>
        /// Time spent nearly motionless in the air after the timer has run out.
        /// </summary>
        private float airborneStallTime;

        private ShakeMixer shakeMixer;

        #endregion
        #endregion

        protected override void Awake()
        {
            base.Awake();
            stats = core.GetCoreComponent<Stats>();
            movement = core.GetCoreComponent<Movement>();
            collisionSenses = core.GetCoreComponent<CollisionSenses>();

            // The shake moves the root renderer's transform.
            shakeMixer = gameObject.GetOrAddComponent<ShakeMixer>().Init(entityRenderer.transform);
            // Created here, and rebuilt by ResetOwnedSuperArmorState if it is missing.
            superArmorOwnershipState = new SuperArmorOwnershipState(startSuperArmor);
            superArmorOwnershipState.AttachedSourceInvalidated += HandleAttachedSourceInvalidated;
        }

        private void OnDestroy()
        {
            if (superArmorOwnershipState != null)
            {
                superArmorOwnershipState.AttachedSourceInvalidated -= HandleAttachedSourceInvalidated;
            }
        }

        private void OnEnable()
        {
            // Enable and disable both wipe motion and armor state, so a reused entity starts with
            // no running knockback, no owned armor and no gravity override from this component.
            ResetKnockBackRuntime();
            ResetOwnedSuperArmorState();
        }

        private void OnDisable()
        {
            ResetKnockBackRuntime();
            ResetOwnedSuperArmorState();
        }

        private void ResetKnockBackRuntime()
        {
            if (movement)
            {
                movement.RestoreOwnedGravityScale(knockBackGravityOwner);
            }

            isKnockBackActive = false;
            knockBackTime = 0f;
            continuousKnockBackDecay = 1f;
            airborneStallTime = 0f;
        }

        private void FixedUpdate()
        {
            // 可破坏物不使用击退组件逻辑，跳过所有更新避免冗余运算
            if (core.EntityType == EntityType.Destructible || core.EffectiveTimeScale <= 0f)
            {
                return;
            }

            CheckKnockBack();
        }

        /// <summary>
        /// 击退方法
        /// </summary>
        /// <param name="data"></param>
        public void KnockBack(KnockBackData data)
        {
            // Recorded before any filter, so blocked, armored or paused hits still update
            // CurrentKnockBackData.
            RecordKnockBackData(data);
            if (core.EffectiveTimeScale <= 0f)
            {
                return;
            }

            // 如果击退强度小于等于0，或者处于不可阻挡霸体则不执行击退
            if (data.Strength <= 0 || CurrentSuperArmorLevel == SuperArmorLevel.UnStopable) return;
            // 刚体类型为kinematic时不执行 如冰冻
            if (movement.RB != null && movement.RB.bodyType == RigidbodyType2D.Kinematic) return;

            KnockBackData modifiedData = KnockBackModifiers.ApplyModifiers(data);

            // Giant objects need the modified hit's armor level to be at least III.
            if ((objectKnockBackTypes == ObjectKnockBackTypes.Giant) &&
                modifiedData.SuperArmorLevel < SuperArmorLevel.III)
                return;

            if (modifiedData.SuperArmorLevel < CurrentSuperArmorLevel) return;

            //破防时
            if (stats.IsBreak) return;

            // Blocked hits still move the entity but do not raise OnKnockBack.
            if (!modifiedData.IsBlock)
            {
                OnKnockBack?.Invoke();
            }

            ApplyKnockBackVelocity(modifiedData);
        }

        /// <summary>
        /// 记录击退数据但不执行击退
        /// Record KnockBack Data But Not Execute KnockBack
        /// </summary>
        /// <param name="data"></param>
        public void RecordKnockBackData(KnockBackData data)
        {
            CurrentKnockBackData = data;
        }

        private void ApplyKnockBackVelocity(KnockBackData modifiedData)
        {
            isKnockBackActive = true;
            airborneStallTime = 0f;
            float knockBackDuration = Mathf.Max(config.MinKnockBackDuration, modifiedData.Duration) * knockBackStrengthVector;

            // With MinKnockBackDuration 0.1, data duration 0.5, strength 1 and
            // knockBackDecayVector 0.8, a first hit lasts 0.5. A hit with 0.3 left also lasts 0.5
            // and drops the decay to 0.8; the next one while over 0.1 remains lasts 0.4, and the
            // decay becomes 0.64.
            if (knockBackTime > config.MinKnockBackDuration)
            {
                knockBackDuration *= continuousKnockBackDecay;
                continuousKnockBackDecay *= knockBackDecayVector;
            }

            // The new duration replaces whatever was left rather than adding to it.
            knockBackTime = knockBackDuration;
            knockBackStartTime = CoreGameplayClock.Now;

            airProtectCounter--;

            // In the air, the full angled velocity is set and gravity is swapped for
            // AerialGravity. On the ground, only the horizontal part of the angle applies and
            // vertical speed is zeroed, so the target slides instead of lifting.
            if (modifiedData.IsAerial || !collisionSenses.Ground)
            {
                movement.SetVelocity(modifiedData.Strength * knockBackStrengthVector, modifiedData.Angle,
                    modifiedData.Direction);
                movement.SetOwnedGravityScale(knockBackGravityOwner, modifiedData.AerialGravity);
            }
            else
            {
                movement.SetVelocityX(modifiedData.Strength * knockBackStrengthVector * modifiedData.Direction *
                    modifiedData.Angle.x);
                movement.SetVelocityY(0f);
            }
        }

        public void Shake(
            float strength,
            ModelShakePreset infoShakePreset,
            Vector2 knockBackAngle,
            int dir, bool isAerial)
        {
            // The angle's x is flipped by the direction before the shake.
            knockBackAngle.x *= dir;
            if (core.EntityType == EntityType.Destructible && collisionSenses)
            {
                // Ground is read next, so destructibles refresh their rays first.
                collisionSenses.RefreshRayRanges();
            }
            // Without CollisionSenses, only the isAerial argument decides.
            bool shakeAerial = isAerial || (collisionSenses && !collisionSenses.Ground);
            shakeMixer.Play(infoShakePreset, shakeAerial,  strength * knockBackStrengthVector,
                           knockBackAngle, CombatImpactProfile.Current.Model);
        }

        /// <summary>
        /// 检查击退状态并在需要时解除
        /// Check KnockBack State if needed Release KnockBack
        /// </summary>
        private void CheckKnockBack()
        {
            bool groundedForKnockBack = collisionSenses.Ground;
            if (groundedForKnockBack)
            {
                // Touching ground refills air protection and clears the stall timer, even when no
                // knockback is running.
                airProtectCounter = config.AirProtectionCount;
                airborneStallTime = 0f;
            }

            if (!isKnockBackActive) return;

            // 着地且不再上升时减速
            if (movement.CurrentVelocity.y <= 0.01f & groundedForKnockBack)
            {
                // Brake runs each fixed step while grounded and not rising, given the start time
                // and the time remaining.
                movement.Brake(knockBackStartTime, knockBackTime);
            }

            knockBackTime -= CoreGameplayClock.FixedDeltaTime;
            // Past this point the timer has run out.
            if (knockBackTime > 0) return;

            // 非玩家在空中(被击退位移期间未接触地面)时不立即结束击退
            // 需要延长直到落地或速度为 0
            // 玩家保持原先行为(击退结束时即恢复可控位移，由外部系统接管)
            if (!core.IsPlayer && !groundedForKnockBack && airProtectCounter > 0)
            {
                // A non-player still airborne with protection left keeps its knockback while
                // moving faster than 0.1, and then until it has stalled for MinKnockBackDuration.
                // Players end on the timer.
                const float velocityEpsilon = AirborneStallSpeedThreshold * AirborneStallSpeedThreshold;
                if (movement.CurrentVelocity.sqrMagnitude > velocityEpsilon)
                {
                    // 仍有速度则视为空中, 不停止
                    airborneStallTime = 0f;
                    return;
                }

                airborneStallTime += CoreGameplayClock.FixedDeltaTime;
                if (airborneStallTime < config.MinKnockBackDuration)
                {
                    return;
                }
            }

            // Ending restores gravity and zeroes horizontal speed, but leaves vertical speed as it
            // is.
            movement.RestoreOwnedGravityScale(knockBackGravityOwner);
            movement.SetVelocityX(0f);

            isKnockBackActive = false;
            // The chain decay resets only here, so rapid hits keep shortening until one knockback
            // fully ends.
            continuousKnockBackDecay = 1;
            airborneStallTime = 0f;

            OnKnockBackFinish?.Invoke();
        }
        
        /// <summary>
        /// 以指定且互相独立的归属来源设置护甲。
        /// </summary>
        public void SetOwnedSuperArmor(object sourceToken, SuperArmorLevel level)
        {
            superArmorOwnershipState.SetSource(sourceToken, level);
            ApplyEffectiveSuperArmor();
        }

        /// <summary>
        /// 设置附着于当前周期的护甲来源；该来源失效时重算护甲并通知。
        /// </summary>
        public void SetOwnedSuperArmorAttachedToCurrentCycle(object sourceToken, SuperArmorLevel level)
        {
            superArmorOwnershipState
                .SetAttachedToCurrentCycle(sourceToken, level);
            ApplyEffectiveSuperArmor();
        }

        /// <summary>清除一个归属来源；其它来源的等级不受影响。</summary>
        public void ClearOwnedSuperArmor(object sourceToken)
        {
            superArmorOwnershipState.ClearSource(sourceToken);
            ApplyEffectiveSuperArmor();
        }

        /// <summary>
        /// 清除全部归属来源，回到组件起始护甲。
        /// </summary>
        public void ClearAllOwnedSuperArmor()
        {
            superArmorOwnershipState.ClearAllSources();
            ApplyEffectiveSuperArmor();
        }

        /// <summary>
        /// 兼容旧调用方：使用组件私有的唯一来源设置护甲。
        /// </summary>
        public void SetSuperArmor(SuperArmorLevel level)
        {
            // All callers of this method share one token, so they overwrite one another but not
            // other owners.
            SetOwnedSuperArmor(legacySuperArmorToken, level);
        }

        private void ResetOwnedSuperArmorState()
        {
            if (superArmorOwnershipState == null)
            {
                superArmorOwnershipState = new SuperArmorOwnershipState(startSuperArmor);
            }

            // Removing before adding keeps exactly one subscription, since Awake has already
            // subscribed.
            superArmorOwnershipState.AttachedSourceInvalidated -=
                HandleAttachedSourceInvalidated;
            superArmorOwnershipState.AttachedSourceInvalidated +=
                HandleAttachedSourceInvalidated;
            // Puts the baseline back to startSuperArmor and drops all sources. force repaints the
            // outline even when the level is unchanged.
            superArmorOwnershipState.SetBaseline(startSuperArmor);
            superArmorOwnershipState.ClearAllSources();
            ApplyEffectiveSuperArmor(force: true);
        }

        private void ApplyEffectiveSuperArmor(bool force = false)
        {
            SuperArmorLevel effectiveLevel =
                superArmorOwnershipState.EffectiveLevel;
            // An unchanged level skips the config lookup and the renderer update.
            if (!force && CurrentSuperArmorLevel == effectiveLevel)
            {
                return;
            }

            CurrentSuperArmorLevel = effectiveLevel;
            // A level with no SuperArmorColor entry keeps the default color, whose components are
            // all zero.
            currentSAColor = default;
            if (config.SuperArmorColor
                    .TryGetValue(effectiveLevel, out SuperArmorColor color))
            {
                currentSAColor = color.Color;
            }

            RefreshCurrentSuperArmorVisual();
        }

        private void HandleAttachedSourceInvalidated(object invalidatedToken)
        {
            ApplyEffectiveSuperArmor();
            // Recalculates first, so listeners see the new level.
            OwnedSuperArmorTokenInvalidated?.Invoke(invalidatedToken);
        }

        public event Action<object> OwnedSuperArmorTokenInvalidated;

        /// <summary>
        /// Reapply the current armor color to the root renderer.
        /// </summary>
        public void RefreshCurrentSuperArmorVisual()
        {
            if (!core.RootRenderer) return;

            // Outline setup runs before the color is written into the root property block.
            core.InitOutline(core.RootRenderer);
            MaterialUtilities.UpdateColorProperty(
                core.RootRenderer, core.RootPropBlock, ShaderID.OutlineColor, currentSAColor);
        }
    }
}
