using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Base of the player's states. Entering sets the state's animator bool, records the start
    /// time on the Core's gameplay clock and announces the state type; exiting clears the bool and
    /// drops the dodge and super armor this state granted. The move input is read on entry and every
    /// logic update, the jump press when asked (so the jump state's CanJump, asked from another state,
    /// sees this frame's press), and the collision checks run on entry and every physics update.
    /// Entering puts the body's own gravity scale back, which a state before may have changed.
    /// </summary>
    public class PlayerState
    {
        protected static readonly int JumpExtra = Animator.StringToHash("jumpExtra");
        protected static readonly int Turn = Animator.StringToHash("turn");
        protected static readonly int BackDash = Animator.StringToHash("backDash");

        protected readonly Player player;
        protected readonly PlayerStateMachine stateMachine;
        protected readonly string animBoolName;
        protected readonly StateType stateType;
        private readonly int animBoolHash;

        protected bool isAnimationFinished;
        protected bool isExitingState;
        protected float startTime;

        protected int xInput;
        protected int yInput;
        protected bool jumpInput => POBInputManager.ActionInputs[(int)PlayerInputType.Jump].IsPressed;

        protected PlayerState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType)
        {
            this.player = player;
            this.stateMachine = stateMachine;
            this.animBoolName = animBoolName;
            this.stateType = stateType;
            animBoolHash = Animator.StringToHash(animBoolName);
        }

        protected static PlayerData playerData => ConfigInitSingleton<POBAssetsData>.Current.PlayerData;

        protected Core core => player.Core;
        protected Movement movement => core.GetCoreComponent<Movement>();
        protected CollisionSenses collisionSenses => core.GetCoreComponent<CollisionSenses>();
        protected Stats stats => core.GetCoreComponent<Stats>();
        protected DamageReceiver damageReceiver => core.GetCoreComponent<DamageReceiver>();
        protected KnockBackReceiver knockBackReceiver => core.GetCoreComponent<KnockBackReceiver>();
        protected DamageTrigger damageTrigger => core.DamageTrigger;

        /// <summary>Horizontal move speed, scaled by the movement stat.</summary>
        protected float moveVelocity => playerData.MoveVelocity * stats.MovementVector;

        /// <summary>The Core's time is stopped (time scale zero or below).</summary>
        protected bool IsCoreTimeFrozen => core.EffectiveTimeScale <= 0f;

        protected float StateNow => GameplayClock.For(core).Now;
        protected float StateDeltaTime => GameplayClock.For(core).DeltaTime;
        protected float StateFixedDeltaTime => GameplayClock.For(core).FixedDeltaTime;

        /// <summary>The state type announced on entry; an ability action may enter under its own.</summary>
        protected virtual StateType EffectiveStateType => stateType;

        public virtual void Enter()
        {
            xInput = POBInputManager.NormInputX;
            yInput = POBInputManager.NormInputY;
            movement.SetGravityScaleInitial();
            DoChecks();
            isAnimationFinished = false;
            isExitingState = false;
            startTime = StateNow;
            player.Anim.SetBool(animBoolHash, true);

            var effectiveType = EffectiveStateType;
            core.SetStateType(effectiveType);
            StateEvent.Trigger(core, effectiveType);

            if (player.DebugState)
            {
                Debug.Log($"[PlayerState] Enter {GetType().Name} ({effectiveType})", player);
            }
        }

        public virtual void Exit()
        {
            player.Anim.SetBool(animBoolHash, false);
            damageReceiver?.ClearOwnedDodge(this);
            knockBackReceiver?.ClearOwnedSuperArmor(this);
            isExitingState = true;
        }

        public virtual void LogicUpdate()
        {
            xInput = POBInputManager.NormInputX;
            yInput = POBInputManager.NormInputY;
        }

        public virtual void PhysicsUpdate()
        {
            DoChecks();
        }

        protected virtual void DoChecks()
        {
        }

        public virtual void AnimationFinishTrigger() => isAnimationFinished = true;

        public virtual void AnimationActionTrigger()
        {
        }

        public virtual void AnimationInterruptTrigger()
        {
        }

        public virtual void AnimationFrameEventTrigger(int eventId)
        {
        }

        /// <summary>Makes the player dodge hits while in this state; cleared on exit.</summary>
        protected void SetStateDodge(bool dodge) => damageReceiver?.SetOwnedDodge(this, dodge);

        /// <summary>Gives the player super armor while in this state; cleared on exit.</summary>
        protected void SetStateSuperArmor(SuperArmorLevel level) => knockBackReceiver?.SetOwnedSuperArmor(this, level);

        /// <summary>
        /// Footstep feedback, called from the run and land animations. The project's data holds no
        /// footstep particles or sounds, so there is nothing to play.
        /// </summary>
        protected void StepFeedBacks()
        {
        }
    }
}
