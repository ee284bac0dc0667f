/*
 * Floating return state that resolves the summon's SummonComponent at setup and logs a warning
 * when it is absent; its logic update performs no work.
 */
using UnityEngine;
using DALROVO.FSMSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 浮空Return状态 - 返回命主头顶位置
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class FloatingReturn : StateComponent<FloatingReturnData>
    {
        private SummonComponent summon;
        private bool _prevWallClamped = false;

        protected override void SetReference()
        {
            summon = core.GetCoreComponent<SummonComponent>();
            if (summon == null)
            {
                Debug.LogWarning("[FloatingReturn] SummonComponent not found!");
            }
        }

        public override void OnLogicUpdate()
        {
        }

    }
}
