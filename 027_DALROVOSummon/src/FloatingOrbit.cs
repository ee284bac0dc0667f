/*
 * Keeps a floating summon's target fresh while it orbits. The state resolves its SummonComponent
 * at setup and, on a fixed interval, asks it to select a target, storing the result and its Core
 * on this core. A failed selection leaves the existing target untouched.
 */
using UnityEngine;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 浮空Orbit状态 - 保持在目标头顶悬停
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class FloatingOrbit : StateComponent<FloatingOrbitData>
    {
        private SummonComponent summon;
        private float targetUpdateTimer = 0f;
        private bool _prevWallClamped = false;

        protected override void SetReference()
        {
            summon = core.GetCoreComponent<SummonComponent>();
            if (summon == null)
            {
                Debug.LogWarning("[FloatingOrbit] SummonComponent not found!");
            }
        }

        public override void OnEnter()
        {
            targetUpdateTimer = 0f;
            _prevWallClamped = false;
        }

        public override void OnLogicUpdate()
        {
            if (summon == null) return;

            // The timer starts at 0 in OnEnter, so the first logic update after entering selects
            // at once. An interval of 0 or less makes selection run on every update.
            targetUpdateTimer -= StateDeltaTime;
            if (targetUpdateTimer <= 0f)
            {
                UpdateTarget();
                targetUpdateTimer = data.TargetUpdateInterval;
            }
        }

        private void UpdateTarget()
        {
            if (summon == null) return;

            Transform potentialTarget = summon.SelectTarget();

            if (potentialTarget != null)
            {
                core.SetTarget(potentialTarget);
                CoreSystem.Core targetCore = PhysicUtilities.GetCore(potentialTarget);
                core.SetTargetCore(targetCore);
            }
        }
    }
}
