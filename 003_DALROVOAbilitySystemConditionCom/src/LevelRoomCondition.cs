/*
 * Passes or blocks a trigger based on the current room and level, read from POBSceneManager's
 * static state. The target and source arguments are ignored. A room type filter always applies,
 * and SpecificRoom adds exact level and room-number checks on top of it.
 */
using System.Collections.Generic;
using UnityEngine;
using DALROVO.CoreSystem;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class LevelRoomCondition : ConditionComponent<LevelRoomConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            // An empty RoomType set means any room type passes.
            bool isRoomCorrect = data.RoomType.Count == 0 || data.RoomType.Contains(POBSceneManager.CurrentRoomType);
            
            // In specific mode all three checks must hold. For example, Level matches and the type
            // is allowed, but LevelRoomCount is 3 while CurrentRoomNum is 2, so the result is
            // false.
            if (data.SpecificRoom)
            {
                return POBSceneManager.CurrentLevel == data.Level &&
                       POBSceneManager.LevelRoomCount == data.CurrentRoomNum &&
                       isRoomCorrect;
            }
            else
            {
                return isRoomCorrect;
            }
        }
    }

    [System.Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "关卡/房间条件", "按关卡类型、房间类型或指定房间编号过滤。", "适合做只在 Boss 房、商店房或某一层某一房生效的特殊逻辑。通常配合 LevelRoomTrigger 使用，也可以给全局类 Ability 做上下文限制。")]
    public class LevelRoomConditionData : ConditionComponentData<LevelRoomCondition>
    {
        [field: SerializeField, Tooltip("If true, trigger only activates for a specific room.")]
        public bool SpecificRoom { get; private set; }
        /// <summary>
        /// Level and CurrentRoomNum are compared only when SpecificRoom is true.
        /// </summary>
        [field: SerializeField, Tooltip("The specific level type for the trigger.")]
        public LevelType Level { get; private set; }
        [field: SerializeField, Tooltip("The specific room number for the trigger.")]
        public int CurrentRoomNum { get; private set; }
        [field: SerializeField, Tooltip("The specific room type for the trigger.")]
        public HashSet<RoomType> RoomType { get; private set; } = new HashSet<RoomType>();
    }
}
