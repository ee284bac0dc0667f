/*
 * Configures LevelRoomTrigger: which room-entry event it listens to, how many qualifying rooms to
 * skip first, and the spacing of triggers after that.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "房间流程",
        "在进房流程里按房间变化触发，可延迟若干房或每 N 房触发。",
        "LevelRoomTrigger 适合做闯关节奏型效果，例如每隔几房奖励一次、进入特定阶段后开始生效，或在切房前后统一处理清理与刷新。"
    )]
    public class LevelRoomTriggerData : TriggerComponentData<LevelRoomTrigger>
    {
        [field : SerializeField, Tooltip("清除buff时机在before后after前")] public EnterRoomType EnterType { get; private set; }
        /// <summary>
        /// Number of qualifying rooms skipped before counting begins; 0 starts counting at once.
        /// </summary>
        [field: SerializeField, Tooltip("Trigger after delay.")] public int DelayRoom { get; private set; } 
        [field: SerializeField, Tooltip("Trigger every N room changes. Set to 0 to trigger on every room change after initial delay.")] public int TriggerEveryNRooms { get; private set; } 
    }
}
