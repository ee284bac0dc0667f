/*
 * Describes one room asset: its type, its boundary and a set of flags that each reveal a matching
 * block of settings in the Odin inspector through ShowIf. VariantId ties the room to a branch
 * registered in LevelConfig. The inspector dropdowns and validators call into LevelConfig to list
 * and check those ids. IsCountTimeRoom and IsTransitionRoom derive runtime categories from
 * RoomType.
 */
using UnityEngine;
using UnityEngine.AddressableAssets;
using Sirenix.OdinInspector;
using DALROVO.Runtime;
using System.Collections.Generic;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "RoomData", menuName = "POB/ConfigData/RoomData")]
    [ManageableData]
    public class RoomConfig : SerializedScriptableObject//结构体能被序列化
    {
        [field: SerializeField] public RoomType RoomType { get; private set; }
        [field: SerializeField] public BoundrySettings BoundrySettings { get; private set; }
        [field: SerializeField] public bool IsUniqueRoom { get; private set; } = false;
        /// <summary>
        /// ShowIf reads the private battleRoom property, so BattleRoomInfo is drawn only for Battle
        /// rooms. ShowIf only affects drawing, so hidden values stay serialized.
        /// </summary>
        [field: SerializeField][ShowIf("battleRoom")] public BattleRoomInfo BattleRoomInfo { get; private set; }
        [field: SerializeField] public bool IsStartLevelRoom { get; private set; } = false;
        [field: SerializeField][ShowIf("IsStartLevelRoom")] public LevelType StartLevel { get; private set; }
        [field: SerializeField] public bool IsLastLevelRoom { get; private set; } = false;
        [field: SerializeField][ShowIf("IsLastLevelRoom")] public LevelType LastLevel { get; private set; }
        [field: SerializeField] public bool IsSpecialRoom { get; private set; } = false;
        [field: SerializeField][ShowIf("IsSpecialRoom")] public SpecialRoomInfo SpecialRoom { get; private set; }
        [field: SerializeField] public bool IsStaticRoom { get; private set; } = false;
        [field: SerializeField][ShowIf("IsStaticRoom")] public StaticInfo[] StaticInfos { get; private set; }

        [field: SerializeField] public bool IsTowerRoom { get; private set; } = false;
        [field: SerializeField][ShowIf("IsTowerRoom")] public TowerLevelType TowerLevelType { get; private set; }
        [field: SerializeField][field: Tooltip("勾选后该房间被缓存淘汰时保留实例（不销毁），优先级高于全局配置")] public bool KeepInPoolOnUnload { get; private set; } = false;
        [field: SerializeField]
        [field: Tooltip("留空=基础池。填写后房间只在对应分支激活时被使用。")]
        [ValueDropdown("GetVariantIdOptions", AppendNextDrawer = true)]
        [InfoBox("创建新分支请在「POB/Level Asset Browser」中维护 VariantId 列表。", VisibleIf = "ShowVariantWorkflowMask")]
        [ValidateInput("ValidateVariantId", "VariantId 未注册于 LevelConfig，请从 LevelConfig.VariantRoomIds 下拉列表中选择。")]
        public string VariantId { get; private set; }

        /// <summary>
        /// This field is drawn only when ShowVariantStaticTargetLevel is true, meaning the room is
        /// static and has a VariantId.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("仅供带分支ID的静态房使用，决定该静态房覆盖哪个关卡。")]
        [ShowIf("ShowVariantStaticTargetLevel")]
        [ValueDropdown("GetLevelDropdownItems", FlattenTreeView = false)]
        [ValidateInput("ValidateVariantStaticTargetLevel", "带 VariantId 的静态房必须选择目标关卡。")]
        public LevelType VariantStaticTargetLevel { get; private set; }

        bool battleRoom => RoomType == RoomType.Battle;
        bool ShowVariantStaticTargetLevel => IsStaticRoom && !string.IsNullOrEmpty(VariantId);

        /// <summary>
        /// Battle, Challenge, Boss, MidBoss, EndlessRoom and ParkourRoom count as timed. RoomTower
        /// counts only when IsUniqueRoom is false. Every other type returns false.
        /// </summary>
        public bool IsCountTimeRoom
        {
            get
            {
                switch (RoomType)
                {
                    case RoomType.Battle: 
                    case RoomType.Challenge: 
                    case RoomType.Boss: 
                    case RoomType.MidBoss: 
                    case RoomType.EndlessRoom: 
                    case RoomType.ParkourRoom: 
                        return true;

                    case RoomType.RoomTower: 
                        return !IsUniqueRoom;

                }
                return false;
            }
        }
        public bool IsTransitionRoom => RoomType == RoomType.TransitionRoom;

        /// <summary>
        /// The dropdown shows whatever id items LevelConfig returns, so new ids appear here only
        /// once LevelConfig lists them.
        /// </summary>
        static IEnumerable<ValueDropdownItem<string>> GetVariantIdOptions() => LevelConfig.GetRoomVariantDropdownItems();

        /// <summary>
        /// A null or empty id passes, which is the base pool. Any other id must be registered in
        /// LevelConfig.
        /// </summary>
        static bool ValidateVariantId(string variantId) =>
            string.IsNullOrEmpty(variantId) || LevelConfig.IsVariantRegistered(variantId);

        /// <summary>
        /// The check applies only when the room is static and has a VariantId, and then StartScene
        /// is rejected. For example, a static room with a VariantId and StartScene fails, while a
        /// non-static room passes with any level.
        /// </summary>
        bool ValidateVariantStaticTargetLevel(LevelType level) =>
            !ShowVariantStaticTargetLevel || level != LevelType.StartScene;
    }
}
