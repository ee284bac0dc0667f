/*
 * Settings for the card-removal trigger, holding a single flag.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "移除卡牌",
        "失去卡牌时触发，适合离场清理、返还资源和逆向联动。",
        "适用于删除、替换、献祭卡牌时的收尾效果。若不希望读档恢复时重复触发，可使用 SuppressOnRestore 控制。")]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class OnRemoveCardTriggerData : TriggerComponentData<OnRemoveCardTrigger>
    {
        /// <summary>
        /// When true, removals whose context is marked IsRestore do not fire.
        /// </summary>
        [field: SerializeField] public bool SuppressOnRestore { get; private set; }
    }
}
