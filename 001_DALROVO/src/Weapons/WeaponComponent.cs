/*
 * Base for weapon behaviours added beside a Weapon on the same GameObject. Awake caches the
 * Weapon; while enabled, the component subscribes to the weapon's OnEnter and OnExit and forwards
 * them to the overridable Handle hooks. The protected properties read the weapon's live state on
 * each access, so core-dependent ones only work after SetCore. PlayFeedback plays a feedback set's
 * sound, particle and camera shake.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Weapons
{
    public abstract class WeaponComponent : MonoBehaviour
    {
        protected static readonly string ChargeActionAnim = WeaponBoolAnimParameters.chargeAction.ToString();
        protected static readonly string AccurateAnim = WeaponBoolAnimParameters.accurate.ToString();
        protected static readonly string HoldAnim = WeaponBoolAnimParameters.hold.ToString();
        protected Weapon weapon;
        protected float attackStartTime;
        protected Core core => this.weapon.Core;
        protected IGameplayClock weaponClock => this.weapon.OwnerClock;
        protected float weaponNow => this.weapon.OwnerTime;
        protected float weaponDeltaTime => this.weaponClock.DeltaTime;

        protected int actionIndex => this.weapon.ActionIndex;
        protected WeaponDataSO weaponData => this.weapon.WeaponData;
        protected int currentAttackCounter => this.weapon.CurrentAttackCounter;
        protected WeaponStateType currentState => this.weapon.CurrentState;
        protected float attackCounterResetCooldown => this.weapon.AttackCounterResetCooldown;
        protected float attackExitTime => this.weapon.AttackExitTime;
        protected int xInput => POBInputManager.NormInputX;
        protected WeaponAnimationEventHandler animationEventHandler => this.weapon.AnimationEventHandler;
        protected DamageReceiver damageReceiver => this.weapon.DamageReceiver;
        protected KnockBackReceiver knockBackReceiver => this.weapon.KnockBackReceiver;
        protected Stats stats => this.weapon.Stats;
        protected Movement movement => this.weapon.Movement;
        protected PoiseDamageReceiver poiseDamageReceiver => this.weapon.PoiseDamageReceiver;
        protected CollisionSenses collisionSenses => this.weapon.CollisionSenses;
        protected Light weaponLight => this.weapon.WeaponLight;
        protected SpriteRenderer baseRenderer => this.weapon.BaseSpriteRenderer;
        protected SpriteRenderer weaponRender => this.weapon.WeaponSpriteRenderer;
        protected bool isActive => this.weapon.IsActive;

        private void Awake()
        {
            // Requires a Weapon on the same GameObject; Awake runs before OnEnable, so the
            // subscriptions below have a weapon to use.
            this.weapon = this.GetComponent<Weapon>();
        }

        private void OnEnable()
        {
            // Subscriptions are tied to the enabled state, so a disabled component receives no
            // Enter or Exit calls.
            this.weapon.OnEnter += this.Enter;
            this.weapon.OnExit += this.Exit;
            this.HandleEnable();
        }

        private void OnDisable()
        {
            this.weapon.OnEnter -= this.Enter;
            this.weapon.OnExit -= this.Exit;
            this.HandleDisable();
        }

        private void Enter()
        {
            // Stamped in the owner clock before HandleEnter, so subclasses can measure the
            // attack's elapsed time from it.
            this.attackStartTime = this.weaponNow;
            this.HandleEnter();
        }

        private void Exit() => this.HandleExit();

        protected virtual void HandleEnable()
        {
        }

        protected virtual void HandleDisable()
        {
        }

        protected virtual void HandleEnter()
        {
        }

        protected virtual void HandleExit()
        {
        }

        protected void PlayFeedback(FeedBacks feedBacks)
        {
            if (feedBacks.AudioInfo.AudioClip)
                BaseEvent<SFXEvent, AudioInfo>.Trigger(feedBacks.AudioInfo);

            // Spawn point is the component's position moved 0.1 along negative z.
            Vector3 randomPos = base.transform.position + Vector3.back * 0.1f;
            Vector2 particleOffset = feedBacks.ParticlesOffset;
            int direction = this.movement.FacingDirection;

            // Particle placement priority: attach to the core, else a facing-mirrored spawn, else
            // an unrotated spawn, else a randomised spawn.
            if (feedBacks.Particle)
            {
                if (feedBacks.AsChild)
                {
                    AssetsManager.Spawn(feedBacks.Particle, this.core.transform);
                }
                else if (feedBacks.FlipByDirection)
                {
                    var particleObj = AssetsManager.Spawn(feedBacks.Particle, randomPos, particleOffset, direction, PoolType.WeaponParticles);
                    // Starts from the prefab's scale, not the spawned object's, so a reused pooled
                    // instance does not flip twice; any direction other than 1 mirrors x.
                    var localScale = feedBacks.Particle.transform.localScale;
                    localScale.x *= direction == 1 ? 1 : -1;
                    particleObj.transform.localScale = localScale;
                }
                else if (feedBacks.NoRotation)
                {
                    AssetsManager.Spawn(feedBacks.Particle, randomPos, particleOffset, direction, PoolType.WeaponParticles);
                }
                else
                {
                    AssetsManager.SpawnRandom(feedBacks.Particle, randomPos, particleOffset, direction, PoolType.WeaponParticles);
                }
            }

            if (feedBacks.ShakeConfig)
            {
                // Shake is oriented along the owner's facing direction.
                EffectManager.Shake(feedBacks.ShakeConfig, this.core.transform.position, Vector3.right * direction, true, false);
            }
        }
    }
}
