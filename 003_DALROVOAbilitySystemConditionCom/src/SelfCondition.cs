/*
 * Passes when the trigger target is this component's own core, by reference equality, and Revert
 * flips the result. A null target never equals a non-null core, so it counts as "not self".
 */
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class SelfCondition : ConditionComponent<SelfConditionData>
    {
        public override bool CheckCondition(CoreSystem.Core target, object source)
        {
            bool isSelf = (target == core);
            if (!data.Revert)
            {
                return isSelf;
            }
            else
            {
                return !isSelf;
            }
        }
    }
    
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "自身条件", "判断 target 是否就是自身，可选反转结果。", "适合区分自伤、自 Buff 与对外部目标生效的逻辑。启用反转后，可以快速写出“只对别人”“不对自己”这类限制。")]
    public class SelfConditionData : ConditionComponentData<SelfCondition>
    {
        /// <summary>
        /// Public field rather than a property, so it is serialized directly.
        /// </summary>
        [UnityEngine.Tooltip("若为 true，则把结果反转：自己 → false；别人 → true")]
        public bool Revert;
    }
}
