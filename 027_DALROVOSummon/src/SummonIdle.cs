/*
 * Idle state for a summon: it holds horizontal velocity at zero on entry and on every physics
 * step. On a timer it asks the SummonComponent to select a target, storing any result and its Core
 * on this core. SetReference logs nothing when the component is missing; the logic guard then
 * disables searching.
 */
using UnityEngine;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤物Idle状态 - 待机，查找目标
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SummonIdle : StateComponent<SummonIdleData>
    {
        private SummonComponent summon;
        private float targetUpdateTimer = 0f;

        protected override void SetReference()
        {
            summon = core.GetCoreComponent<SummonComponent>();
        }

        public override void OnEnter()
        {
            // Starting the timer at 0 makes the first logic update search immediately.
            targetUpdateTimer = 0f;
            movement.SetVelocityX(0f);
        }

        public override void OnLogicUpdate()
        {
            if (summon == null) return;

            // 定期寻找目标
            targetUpdateTimer -= StateDeltaTime;
            if (targetUpdateTimer <= 0f)
            {
                SearchForTarget();
                targetUpdateTimer = data.TargetSearchInterval;
            }
        }

        public override void OnPhysicsUpdate()
        {
            movement.SetVelocityX(0f);
        }

        private void SearchForTarget()
        {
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
        }
    }
}
