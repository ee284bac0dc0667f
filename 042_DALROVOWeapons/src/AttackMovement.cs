/*
 * Drives the owner's velocity and gravity during attack animations from a list of MovementInfo
 * entries. Animation movement events open and close movement windows. Opening a window applies the
 * current entry's velocity, direction, gravity and facing; closing it applies the stop settings
 * and moves on to the next entry. Between windows, FixedUpdate brakes the owner or halts it near a
 * ledge or target. Inside a window it steers by horizontal input when the entry asks for that, and
 * adjusts speed to keep a target between the fix distances. An empty-magazine event stops movement
 * for the rest of the attack.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;
using System;
using DALROVO.Utilities;

namespace DALROVO.Weapons
{
    public class AttackMovement : WeaponComponent<AttackMovementData, MovementData>
    {
        /// <summary>
        /// Number of movement windows closed since attack entry; reset in HandleEnter.
        /// </summary>
        int moveIndex;

        /// <summary>
        /// True inside a movement window; selects which FixedUpdate branch runs.
        /// </summary>
        bool startMove;
        /// <summary>
        /// Set when the magazine runs empty, and blocks new windows until the next attack entry.
        /// </summary>
        bool stopMove;
        Vector2 direction;
        Vector2 lastAIPos;
        float brakeElapsed;

        float gravityScale;

        float velocity;
        /// <summary>
        /// Speed used to close in on a target that lies between fixDistMin and fixDistMax.
        /// </summary>
        float fixVelocity;

        float fixDistMin;
        float fixDistMax;

        /// <summary>
        /// Clamps to the last entry, so with 2 entries a third window reuses entry 1. With no
        /// entries it yields 0, and callers check the length before reading info.
        /// </summary>
        int index => Mathf.Min(moveIndex, Mathf.Max(currentAttackData.MovementInfos.Length - 1, 0));
        MovementInfo info => currentAttackData.MovementInfos[index];

        /// <summary>
        /// True when grounded, LedgeVertical is false and there is no horizontal input. Used to
        /// halt instead of braking or drifting.
        /// </summary>
        bool checkLedge => !collisionSenses.LedgeVertical && collisionSenses.Ground && xInput == 0;

        protected override void HandleEnable()
        {
            animationEventHandler.OnMovement += Movement;
            animationEventHandler.OnFlip += Flip;

            SubjectEvent<WeaponMagazineEmptyEvent, Weapon>.Register(weapon, StopMove);
        }
        protected override void HandleDisable()
        {
            animationEventHandler.OnMovement -= Movement;
            animationEventHandler.OnFlip -= Flip;

            SubjectEvent<WeaponMagazineEmptyEvent, Weapon>.Unregister(weapon, StopMove);
        }

        protected override void HandleEnter()
        {
            moveIndex = 0;
            brakeElapsed = 0;
            startMove = false;
            stopMove = false;
        }
        protected override void HandleExit()
        {
            // Restores the normal gravity scale, which movement entries may have changed.
            movement.SetGravityScaleInitial();
        }

        /// <summary>
        /// Uses the resolver only while the weapon accepts facing input; otherwise keeps the
        /// current facing.
        /// </summary>
        private int ResolveAttackFacing()
        {
            if (!weapon.FacingInputActive)
                return movement.FacingDirection;

            return AttackFacingResolver.Resolve(
                xInput,
                movement.FacingDirection,
                core.transform.position);
        }

        /// <summary>
        /// Unlike ResolveAttackFacing, this always asks the resolver, because it runs for an
        /// explicit flip event.
        /// </summary>
        private int ResolveExplicitFlipFacing()
        {
            return AttackFacingResolver.Resolve(
                xInput,
                movement.FacingDirection,
                core.transform.position);
        }

        private void Flip()
        {
            if (!AttackFacingResolver.IsMouseFacingEnabled())
            {
                movement.Flip();
                return;
            }

            movement.CheckIfShouldFlip(ResolveExplicitFlipFacing());
        }

        /// <summary>
        /// Cancels any open window and zeros horizontal speed; stopMove keeps StartMovement from
        /// starting it again.
        /// </summary>
        private void StopMove()
        {
            stopMove = true;
            startMove = false;
            movement.SetVelocityX(0);
        }

        private void Movement(bool value)
        {
            if (currentAttackData.MovementInfos.Length == 0) return;

            if (value)
                StartMovement();
            else
            {
                StopMovement();
                // Advancing on close makes the next window read the next entry.
                moveIndex++;
            }
        }

        private void StartMovement()
        {
            // A wall ahead or an empty magazine skips the window entirely. startMove stays false,
            // so FixedUpdate keeps braking.
            if (collisionSenses.FrontWall || stopMove) return;


            // KeepCurrentSpeed carries over the magnitude of the current horizontal speed instead
            // of using the configured one.
            velocity = info.KeepCurrentSpeed ? Mathf.Abs(movement.CurrentVelocity.x) : info.Velocity;
            fixVelocity = velocity + info.FixVelocity;
            direction = info.Direction;
            fixDistMin = info.FixDistMin;
            fixDistMax = info.FixDistMax;
            gravityScale = info.GravityScale;

            movement.SetGravityScale(gravityScale);

            startMove = true;

            // Facing is settled before any velocity is set, because the velocity calls below read
            // FacingDirection.
            movement.CheckIfShouldFlip(ResolveAttackFacing());

            // With MoveWhenXInput and no input, the window starts stationary and FixedUpdate then
            // applies input-driven speed.
            if (info.MoveWhenXInput && xInput == 0)
            {
                movement.SetVelocityZero();
                return;
            }

            if (direction.y == 0)
            {
                // Horizontal-only case: velocity 5, facing -1 and direction.x 1 give an x velocity
                // of -5.
                movement.SetVelocityX(velocity * movement.FacingDirection * direction.x);
                return;
            }

            movement.SetVelocity(velocity, direction, movement.FacingDirection);
        }

        private void StopMovement()
        {
            // SetStopVelocity applies the entry's stop gravity and optionally zeros velocity;
            // otherwise gravity returns to its initial scale.
            if (info.SetStopVelocity)
            {
                if (info.StopToZero)
                    movement.SetVelocityZero();

                movement.SetGravityScale(info.StopGravity);
            }
            else
                movement.SetGravityScaleInitial();

            brakeElapsed = 0;
            startMove = false;
        }

        void FixedUpdate()
        {
            if (!isActive || currentAttackData.MovementInfos.Length == 0)
                return;

            if (!startMove)
            {
                CheckStopMove();
                return;
            }

            CheckDistanceFix();
        }

        /// <summary>
        /// Order matters here: a close target or a ledge halts at once, and otherwise speed decays
        /// by the accumulated brake time.
        /// </summary>
        void CheckStopMove()
        {
            if (info.AttackDistanceFix && collisionSenses.MeleeAttackFix(fixDistMin))
            {
                movement.SetVelocityX(0);
                return;
            }

            if (checkLedge)
            {
                movement.SetVelocityX(0);
                return;
            }

            brakeElapsed += weaponClock.FixedDeltaTime;
            movement.BrakeByElapsed(brakeElapsed, 0.5f);
        }

        void CheckDistanceFix()
        {
            // Input-driven steering multiplies by xInput instead of facing, so no input means no
            // horizontal speed.
            if (info.MoveWhenXInput)
            {

                if (info.FlipWhenXInput)
                    movement.CheckIfShouldFlip(ResolveAttackFacing());

                if (direction.y == 0)
                {

                    movement.SetVelocityX(velocity * xInput * direction.x);
                }
                else
                {

                    movement.SetVelocity(velocity, direction, xInput);
                }
            }
            else if (checkLedge)
                movement.SetVelocityX(0);

            if (!info.AttackDistanceFix)
                return;

            // Within the minimum distance with no input: stop, so the owner does not push into the
            // target.
            if (collisionSenses.MeleeAttackFix(fixDistMin) && xInput == 0)
            {

                movement.SetVelocityX(0);
                return;
            }

            // Between the minimum and maximum distance: approach at fixVelocity in the facing
            // direction.
            if (collisionSenses.MeleeAttackFix(fixDistMax) && !collisionSenses.MeleeAttackFix(fixDistMin))
            {

                movement.SetVelocityX(fixVelocity * movement.FacingDirection);
                return;
            }

            if (!collisionSenses.MeleeAttackFix(fixDistMax, fixDistMin) &&
                collisionSenses.MeleeAttackFix(fixDistMin) &&
                xInput != 0)
            {
                movement.SetVelocityX(0);
            }
        }

    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AttackMovementData : WeaponComponentData<MovementData>
    {
        public override Type GetDependencyType() => typeof(AttackMovement);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class MovementData : AttackData
    {
        [field: SerializeField] public MovementInfo[] MovementInfos { get; private set; } = new MovementInfo[0];
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public struct MovementInfo
    {
        [field: SerializeField] public bool KeepCurrentSpeed { get; private set; }
        [field: SerializeField] public float Velocity { get; private set; }
        [field: SerializeField] public Vector2 Direction { get; private set; }
        [field: SerializeField] public float GravityScale { get; private set; }
        [field: SerializeField] public bool MoveWhenXInput { get; private set; }
        [field: SerializeField] public bool FlipWhenXInput { get; private set; }
        [field: SerializeField] public bool AttackDistanceFix { get; private set; }
        [field: SerializeField] public float FixDistMin { get; private set; }
        [field: SerializeField] public float FixDistMax { get; private set; }
        [field: SerializeField] public float FixVelocity { get; private set; }
        [field: SerializeField] public bool SetStopVelocity { get; private set; }
        [field: SerializeField] public bool StopToZero { get; private set; }
        [field: SerializeField] public float StopGravity { get; private set; }
    }
}
