/*
 * Settings for OnAddTrigger: whether it waits one frame before triggering, and whether a restore
 * install triggers at all.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "安装时触发",
        "Ability 安装到角色身上时触发，适合初始化和入场效果。",
        "这个 Trigger 会在能力被挂到角色上时立即触发一次。常用于给初始 Buff、注册一次性效果或同步初始状态。玩家读档恢复 OnAdd-only + UsageLimit + BuffModifier 能力且已有使用记录时，系统会跳过整条历史执行，只重建 BuffModifier；其他 Restore 行为仍由 SuppressOnRestore 控制。"
    )]
    public class OnAddTriggerData : TriggerComponentData<OnAddTrigger>
    {
        [field: SerializeField]
        public bool DelayOneFrame { get; private set; }

        /// <summary>
        /// Values stored under TriggerOnRestore or its auto-property backing-field name load into
        /// this property. When true, OnAddTrigger does nothing on a Restore install.
        /// </summary>
        [field: SerializeField]
        [field: UnityEngine.Serialization.FormerlySerializedAs("TriggerOnRestore")]
        [field: UnityEngine.Serialization.FormerlySerializedAs("<TriggerOnRestore>k__BackingField")]
        public bool SuppressOnRestore { get; private set; }
    }
}
