/*
 * Moves a ground summon toward its enemy target on the physics step, while logic updates only pick
 * a target when none is held. Each physics step takes the first case that applies: a stationary or
 * targetless summon stops, a current navigation command is executed, a pending path query holds
 * still, a jump-edge position is walked to, and otherwise the summon walks straight at the target.
 * Every horizontal goal is shifted by the manager's soft separation offset before the 0.3 unit
 * dead zone applies. Walking never turns the summon: facing away from the goal means standing
 * still.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.PlatformNavigation;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤物Chase状态 - 主动接近地面敌人目标
    /// 使用平台拓扑过滤 + 简单路径检查
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SummonChase : StateComponent<SummonChaseData>
    {
        private SummonComponent summon;

        protected override void SetReference()
        {
            summon = core.GetCoreComponent<SummonComponent>();
            if (summon == null)
            {
                Debug.LogWarning("[SummonChase] SummonComponent not found!");
            }
        }

        public override void OnEnter()
        {

        }

        public override void OnLogicUpdate()
        {
            if (summon == null) return;

            if (!summon.HasTarget)
            {
                Transform newTarget = summon.SelectTarget();
                if (newTarget != null)
                {
                    core.SetTarget(newTarget);
                    CoreSystem.Core targetCore = PhysicUtilities.GetCore(newTarget);
                    core.SetTargetCore(targetCore);
                }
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

            // 如果没有缓存的目标，立即清零速度防止原地螃蟹步
            if (!summon.HasTarget)
            {
                movement.SetVelocityX(0f);
                return;
            }

            var commandFrame = summon.CurrentNavigationCommandFrame;

            // 统一导航命令执行
            if (commandFrame.HasCommand)
            {
                // Command types not handled here fall through to the path-query and fallback cases
                // below.
                switch (commandFrame.CommandType)
                {
                    case PlatformNavigationCommandType.Walk:
                        ExecuteWalkCommand(commandFrame);
                        return;

                    case PlatformNavigationCommandType.DropDown:
                        ExecuteFallCommand(commandFrame);
                        return;

                    case PlatformNavigationCommandType.Jump:
                        // 跳跃由 SummonJump 状态处理
                        movement.SetVelocityX(0f);
                        return;

                    case PlatformNavigationCommandType.DropThrough:
                        // 穿透由 SummonJump 状态处理
                        movement.SetVelocityX(0f);
                        return;
                }
            }

            if (summon.HasPendingPathQuery())
            {
                movement.SetVelocityX(0f);
                return;
            }

            // 备用路径：直接 Walk 到跳跃边缘
            var edgeTarget = summon.GetEdgePositionForJump(core.CurrentTarget);
            if (edgeTarget.HasValue)
            {
                ExecuteWalkToEdge(edgeTarget.Value);
                return;
            }

            // Example: a target 0.2 ahead plus a separation offset of 0.2 gives 0.4, past the 0.3
            // dead zone, so the summon still walks.
            float deltaX = ResolveSeparatedDeltaX(core.CurrentTarget.position.x - core.Position.x);

            if (Mathf.Abs(deltaX) < 0.3f)
            {
                movement.SetVelocityX(0f);
                return;
            }

            int directionToTarget = deltaX > 0 ? 1 : -1;

            if (movement.FacingDirection != directionToTarget)
            {
                movement.SetVelocityX(0f);
                return;
            }

            // 使用配置的移动速度
            float speed = summon.MoveSpeed * data.ChaseSpeedMultiplier;
            movement.SetVelocityX(speed * movement.FacingDirection);
        }

        /// <summary>
        /// 导航网关：执行 Navigation Walk 命令。
        /// Walk command contract requires facing direction to match movement direction.
        /// </summary>
        private void ExecuteWalkCommand(PlatformNavigationCommandFrame frame)
        {
            // Stops once the policy reports the command's x target reached or passed, before any
            // distance or facing check.
            if (SummonCommandConditionPolicy.HasReachedOrPassedWalkTarget(frame, core.Position.x))
            {
                movement.SetVelocityX(0f);
                return;
            }

            float deltaX = ResolveSeparatedDeltaX(frame.Target.x - core.Position.x);
            if (Mathf.Abs(deltaX) < 0.3f)
            {
                movement.SetVelocityX(0f);
                return;
            }

            int directionToTarget = deltaX > 0 ? 1 : -1;

            // Walk command contract: facing direction must match movement direction.
            // When wrongly facing, stop without flipping.
            if (movement.FacingDirection != directionToTarget)
            {
                movement.SetVelocityX(0f);
                return;
            }

            float speed = summon.MoveSpeed * data.ChaseSpeedMultiplier;
            movement.SetVelocityX(speed * directionToTarget);
        }

        /// <summary>
        /// 导航网关：执行 DropDown 命令。
        /// 横向速度来自命令 FacingDirection，这是路径出口拓扑给出的边缘方向。
        /// </summary>
        private void ExecuteFallCommand(PlatformNavigationCommandFrame frame)
        {
            // A zero command facing falls back to the current facing. Unlike walking, this turns
            // the summon, so it moves off the edge in the exit direction at chase speed.
            int directionToTarget = frame.FacingDirection != 0 ? frame.FacingDirection : movement.FacingDirection;
            movement.FaceDirection(directionToTarget);

            float speed = summon.MoveSpeed * data.ChaseSpeedMultiplier;
            movement.SetVelocityX(speed * directionToTarget);
        }

        private void ExecuteWalkToEdge(Vector2 edgeTarget)
        {
            float deltaX = ResolveSeparatedDeltaX(edgeTarget.x - core.Position.x);
            if (Mathf.Abs(deltaX) < 0.3f)
            {
                movement.SetVelocityX(0f);
                return;
            }

            int directionToTarget = deltaX > 0 ? 1 : -1;
            if (movement.FacingDirection != directionToTarget)
            {
                movement.SetVelocityX(0f);
                return;
            }
            float speed = summon.MoveSpeed * data.ChaseSpeedMultiplier;
            movement.SetVelocityX(speed * directionToTarget);
        }

        public override void OnExit()
        {
            // Clears horizontal velocity so chase speed does not carry into the next state.
            movement.SetVelocityX(0f);
        }

        // 对召唤物小范围 X 偏移（软避让，消除重叠抖动）
        private float ResolveSeparatedDeltaX(float deltaX)
        {
            // Without a SummonManager instance the delta is used unshifted.
            if (MonoSingleton<SummonManager>.Instance == null) return deltaX;
            float offset = MonoSingleton<SummonManager>.Instance.GetSoftSeparationOffsetX(summon);
            return deltaX + offset;
        }
    }
}
