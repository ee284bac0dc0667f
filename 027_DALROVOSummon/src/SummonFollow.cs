/*
 * Makes a ground summon follow its owner when it has no enemy target, while still looking for one.
 * Logic updates run target selection on a timer, and physics updates set horizontal velocity. The
 * physics step checks cases in priority order: stationary or ownerless, navigation command,
 * pending path query, jump-edge walk, then closeness and a hysteresis stop zone. After that it
 * either drops toward a lower owner or walks toward the owner's x. Unlike the chase state,
 * movement here calls TryFlip to turn toward the goal and stops only when the flip does not take
 * effect.
 */
using UnityEngine;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.PlatformNavigation;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤物Follow状态 - 当无敌人目标时跟随命主
    /// 使用生态拓扑系统，根据平台关系决定跟随策略
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SummonFollow : StateComponent<SummonFollowData>
    {
        private SummonComponent summon;
        private float targetUpdateTimer = 0f;
        private bool _isInStopZone = false;

        protected override void SetReference()
        {
            summon = core.GetCoreComponent<SummonComponent>();
            if (summon == null)
            {
                Debug.LogWarning("[SummonFollow] SummonComponent not found!");
            }
        }

        public override void OnEnter()
        {
            targetUpdateTimer = 0f;
            _isInStopZone = false;
        }

        /// <summary>
        /// Shared walker: it adds the soft separation offset, stops inside the dead zone, tries
        /// once to turn, then walks at MoveSpeed times FollowSpeedMultiplier. For example,
        /// MoveSpeed 4 gives 4 units/s at the default multiplier.
        /// </summary>
        private void ExecuteMovement(float deltaX, float deadZone = 0.3f)
        {
            // 对召唤物小范围 X 偏移（维持环形站位）
            if (MonoSingleton<SummonManager>.Instance != null)
            {
                deltaX += MonoSingleton<SummonManager>.Instance.GetSoftSeparationOffsetX(summon);
            }

            if (Mathf.Abs(deltaX) < deadZone)
            {
                movement.SetVelocityX(0f);
                return;
            }

            int targetDirection = deltaX > 0 ? 1 : -1;
            if (movement.FacingDirection != targetDirection)
            {
                summon.TryFlip();

                // TryFlip may leave the facing unchanged; the summon then waits rather than
                // walking backwards.
                if (movement.FacingDirection != targetDirection)
                {
                    movement.SetVelocityX(0f);
                    return;
                }
            }

            float speed = summon.MoveSpeed * data.FollowSpeedMultiplier;
            movement.SetVelocityX(speed * targetDirection);
        }

        public override void OnLogicUpdate()
        {
            if (summon == null) return;

            targetUpdateTimer -= StateDeltaTime;
            if (targetUpdateTimer <= 0f)
            {
                UpdateTarget();
                targetUpdateTimer = data.TargetUpdateInterval;
            }
        }

        public override void OnPhysicsUpdate()
        {
            if (summon == null) return;
            if (summon.IsStationary)
            {
                movement.SetVelocityX(0f);
                return;
            }

            if (!summon.HasOwner)
            {
                movement.SetVelocityX(0f);
                return;
            }

            var commandFrame = summon.CurrentNavigationCommandFrame;

            if (commandFrame.HasCommand)
            {
                switch (commandFrame.CommandType)
                {
                    case PlatformNavigationCommandType.Walk:
                        ExecuteWalkCommand(commandFrame);
                        return;

                    case PlatformNavigationCommandType.DropDown:
                        ExecuteFallCommand(commandFrame);
                        return;

                    case PlatformNavigationCommandType.Jump:
                    // Jump and DropThrough commands get no horizontal motion from this state.
                    case PlatformNavigationCommandType.DropThrough:
                        movement.SetVelocityX(0f);
                        return;
                }
            }

            if (summon.HasPendingPathQuery())
            {
                movement.SetVelocityX(0f);
                return;
            }

            var edgeTarget = summon.GetEdgePositionForJump();
            if (edgeTarget.HasValue)
            {
                ExecuteWalkToEdge(edgeTarget.Value);
                return;
            }

            // IsTooCloseToOwner is checked before the stop-zone hysteresis, so it stops the summon
            // regardless of that zone's state.
            if (summon.IsTooCloseToOwner)
            {
                movement.SetVelocityX(0f);
                return;
            }

            if (UpdateStopZoneAndShouldStop())
            {
                movement.SetVelocityX(0f);
                return;
            }

            float deltaX = summon.OwnerTransform.position.x - core.Position.x;

            float ownerHeightDiff = summon.OwnerTransform.position.y - core.Position.y;
            // ownerIsLower is true when the owner stands more than JumpHeightThreshold below; for
            // example, a threshold of 1 with the owner 1.5 lower.
            bool ownerIsLower = ownerHeightDiff < -summon.JumpHeightThreshold;

            // Being near the owner stops the summon only when the owner is level or above; a lower
            // owner still lets it drop or walk toward them.
            if (summon.IsNearOwner && !ownerIsLower)
            {
                movement.SetVelocityX(0f);
                return;
            }

            if (TryExecuteFallToOwner())
            {
                return;
            }

            // A lower owner narrows the dead zone from 0.5 to 0.1, so the summon keeps closing
            // smaller horizontal gaps.
            float followDeadZone = ownerIsLower ? 0.1f : 0.5f;
            ExecuteMovement(deltaX, followDeadZone);
        }

        private void ExecuteWalkToEdge(Vector2 edgeTarget)
        {
            // Edge walking uses the default 0.3 dead zone.
            ExecuteMovement(edgeTarget.x - core.Position.x);
        }

        private void ExecuteFallCommand(PlatformNavigationCommandFrame frame)
        {
            // Direction comes from the command, or the current facing when that is 0, and is
            // applied with FaceDirection directly, bypassing TryFlip.
            int directionToOwner = frame.FacingDirection != 0 ? frame.FacingDirection : movement.FacingDirection;
            movement.FaceDirection(directionToOwner);

            float speed = summon.MoveSpeed * data.FollowSpeedMultiplier;
            movement.SetVelocityX(speed * directionToOwner);
        }

        private void ExecuteWalkCommand(PlatformNavigationCommandFrame frame)
        {
            if (SummonCommandConditionPolicy.HasReachedOrPassedWalkTarget(frame, core.Position.x))
            {
                movement.SetVelocityX(0f);
                return;
            }

            // IsTooCloseToOwner 终止检查：召唤物已接近 owner，停止跟随
            // 此检查必须高于 Walk/DropDown 逻辑，避免到达 owner 后仍持续移动
                if (summon.IsTooCloseToOwner)
                {
                    movement.SetVelocityX(0f);
                    return;
                }

                // 命主在下方且该方向无地面落脚点时，直接走下平台。
                if (TryExecuteFallToOwner())
                {
                    return;
                }

            // Unlike ExecuteMovement, direction is the command's facing rather than the sign of an
            // x delta, and no dead zone applies.
            int directionToOwner = frame.FacingDirection;
            if (directionToOwner == 0)
            {
                directionToOwner = movement.FacingDirection;
            }

            if (movement.FacingDirection != directionToOwner)
            {
                summon.TryFlip();
                if (movement.FacingDirection != directionToOwner)
                {
                    movement.SetVelocityX(0f);
                    return;
                }
            }

            // 使用配置的移动速度
            float speed = summon.MoveSpeed * data.FollowSpeedMultiplier;
            movement.SetVelocityX(speed * directionToOwner);
        }

        /// <summary>
        /// Fires only when the owner is more than JumpHeightThreshold below and there is no ground
        /// in the owner's direction. It returns true whenever it has taken over velocity, including
        /// when the turn fails and it stops, so the caller does no more movement that step.
        /// </summary>
        private bool TryExecuteFallToOwner()
        {
            if (!summon.HasOwner) return false;

            float deltaX = summon.OwnerTransform.position.x - core.Position.x;
            float heightDiff = summon.OwnerTransform.position.y - core.Position.y;
            if (heightDiff >= -summon.JumpHeightThreshold) return false;

            int directionToOwner = GetDirectionFromDelta(deltaX);
            if (summon.HasGroundInDirection(directionToOwner)) return false;
            if (movement.FacingDirection != directionToOwner)
            {
                summon.TryFlip();
                if (movement.FacingDirection != directionToOwner)
                {
                    movement.SetVelocityX(0f);
                    return true;
                }
            }

            float speed = summon.MoveSpeed * data.FollowSpeedMultiplier;
            movement.SetVelocityX(speed * directionToOwner);
            return true;
        }

        /// <summary>
        /// Deltas within ±0.1 keep the current facing, so an owner straight below does not force a
        /// turn.
        /// </summary>
        private int GetDirectionFromDelta(float deltaX)
        {
            if (deltaX > 0.1f) return 1;
            if (deltaX < -0.1f) return -1;
            return movement.FacingDirection;
        }

        /// <summary>
        /// 更新停止区域状态并判断是否应该停止跟随
        /// 使用滞回机制防止在阈值附近来回切换
        /// </summary>
        /// <returns>true = 应该停止（速度清零）</returns>
        private bool UpdateStopZoneAndShouldStop()
        {
            // The summon enters the stop zone below 1.5 and leaves only at 2.5 or more. At
            // distance 2.0 it stays stopped if it was stopped, and keeps following if it was
            // following.
            float distanceToOwner = summon.DistanceToOwner;

            // 滞回机制：进入近阈值才算"开始停止"，退出远阈值才算"开始跟随"
            if (_isInStopZone)
            {
                _isInStopZone = distanceToOwner < 2.5f;
            }
            else
            {
                _isInStopZone = distanceToOwner < 1.5f;
            }

            return _isInStopZone;
        }

        private void UpdateTarget()
        {
            // Only assigns a found target; a null selection keeps the existing target.
            Transform potentialTarget = summon.SelectTarget();

            if (potentialTarget != null)
            {
                core.SetTarget(potentialTarget);
                CoreSystem.Core targetCore = PhysicUtilities.GetCore(potentialTarget);
                core.SetTargetCore(targetCore);
            }
        }

        public override void OnExit()
        {
            movement.SetVelocityX(0f);
        }
    }
}
