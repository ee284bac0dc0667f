/*
 * Moves the entity through a sequence of MoveInfo steps driven by animation events. MoveStart
 * launches the current step's velocity; MoveFinish stops horizontal motion and advances to the
 * next step, clamped to the last one. Between the two, the physics update either reapplies a
 * continuous velocity or brakes and stops the move. OnExit resets the step counter and the
 * gravity.
 */
using UnityEngine;

namespace DALROVO.FSMSystem
{
	public class EntityMovement : StateComponent<EntityMovementData>
	{
		private bool canMove;
		private float brakeElapsed;
		private int count;
		
		// 数组越界: Min 保证不会越界
		private int moveInfoIndex => Mathf.Min(count, data.MoveInfos.Length - 1);
		
		public override void OnAnimationEvent(AnimationEventType animationEventType)
		{
			MoveInfo currentMoveInfo = GetCurrentMoveInfo();

			switch (animationEventType)
			{
				case AnimationEventType.MoveStart:
					
					Vector2 direction = GetMovementDirection(currentMoveInfo);
					
					// The launch speed is scaled by stats.MovementVector, while the continuous
					// path in OnPhysicsUpdate uses the raw Velocity.
					movement.SetVelocity(currentMoveInfo.Velocity * stats.MovementVector, direction,
					                             movement.FacingDirection);
					canMove = true;
					brakeElapsed = 0;

					if (data.SetAnimSpeed)
					{
						core.SetAnimSpeed(stats.MovementVector);
					}
					if (currentMoveInfo.SetGravity)
					{
						movement.SetGravityScale(currentMoveInfo.Gravity);
					}
					break;
				
				case AnimationEventType.MoveFinish:
					movement.SetVelocityX(0);
					canMove = false;
					// Example: with three MoveInfos, the fourth and every later move keep using
					// index 2.
					count++;
					movement.SetGravityScaleInitial();
					break;
			}
		}
		
		public override void OnExit()
		{
			canMove = false;
			movement.SetVelocityX(0);
			movement.SetGravityScaleInitial();
			count = 0;
		}

		public override void OnPhysicsUpdate()
		{
			MoveInfo currentMoveInfo = GetCurrentMoveInfo();
			
			Vector2 direction = GetMovementDirection(currentMoveInfo);

			// Continuous steps ignore canMove, so they set the velocity on every physics step,
			// even before MoveStart or after MoveFinish.
			if (currentMoveInfo.ApplyContinuously)
			{
				movement.SetVelocity(currentMoveInfo.Velocity, direction, movement.FacingDirection);
				
				return;
			}
			
			CheckMovement(currentMoveInfo);
		}
		
		private void CheckMovement(MoveInfo currentMoveInfo)
		{
			if (!canMove)
			{
				return;
			}
			
			if (currentMoveInfo.Friction)
			{
				brakeElapsed += StateFixedDeltaTime;

				movement.BrakeByElapsed(brakeElapsed, currentMoveInfo.FrictionTime, currentMoveInfo.FrictionCurve);
				
				// Only an X velocity of exactly zero ends a braked move.
				if (Mathf.Abs(movement.CurrentVelocity.x) <= 0f)
				{
					canMove = false;
				}
				
				return;
			}

			if (currentMoveInfo.FixDistance)
			{
				if (collisionSenses.MeleeAttackFix(currentMoveInfo.MinDistance))
				{
					movement.SetVelocityX(0f);
					canMove = false;
				}
			}
		}
		
		private MoveInfo GetCurrentMoveInfo()
		{
			if (data.MoveInfos.Length == 0)
			{
				Debug.LogWarning($"no info at {stateData.name}");
				return null;
			}

			return data.MoveInfos[moveInfoIndex];
		}

		private Vector2 GetMovementDirection(MoveInfo currentMoveInfo)
		{
			if (currentMoveInfo.UseTargetDirection && core.CurrentTarget)
			{
				Vector2 entityPos = core.CurrentTarget.transform.position;
				Vector2 corePos = core.transform.position;
				
				Vector2 toTarget = entityPos - corePos;
				// X is made relative to facing: a target 3 units to the left while facing -1 gives
				// x = 3.
				toTarget.x *= movement.FacingDirection;
				
				return toTarget;
			}
			
			return currentMoveInfo.Angle;
		}
	}
}
