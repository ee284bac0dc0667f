/*
 * Holds demo-build limits in an asset loaded from Resources, and answers whether a room type,
 * weapon series, card series, difficulty, mode or feature may be used. Each check returns true at
 * once when IsDemo is false. IsDemo's getter returns false, so the checks return true without
 * reading their lists.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "DemoBuildConfig", menuName = "POB/Demo Build Config")]
    public class DemoBuildConfig : ScriptableObject
    {
        private static DemoBuildConfig _instance;

        public static bool IsDemo
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Loads "DemoBuildConfig" from a Resources folder and keeps it. In the Editor a missing
        /// asset is replaced by an in-memory instance with field defaults. A player build gets null
        /// and retries the load on the next access.
        /// </summary>
        public static DemoBuildConfig Instance
        {
            get
            {
                if (_instance == null)
                    _instance = Resources.Load<DemoBuildConfig>("DemoBuildConfig");
                if (_instance == null && Application.isEditor)
                    _instance = CreateInstance<DemoBuildConfig>();
                return _instance;
            }
        }

        [Tooltip("Demo 模式下最大房间数（强制缩短关卡流程）")]
        public int MaxStep = 12;

        [Tooltip("Demo 中禁用的房间类型")]
        public List<RoomType> DisabledRoomTypes = new();

        /// <summary>
        /// Allow-lists treat an empty list as allowing everything. DisabledRoomTypes and
        /// DisabledFeatures are deny-lists, where an empty list blocks nothing.
        /// </summary>
        [Tooltip("Demo 中允许的武器系列（空 = 全部允许）")]
        public List<WeaponSeries> AllowedWeaponSeries = new();

        [Tooltip("Demo 中允许的卡牌系列（空 = 全部允许）")]
        public List<ItemSeries> AllowedCardSeries = new();

        [Tooltip("Demo 中允许的难度（空 = 全部允许）")]
        public List<DifficultyType> AllowedDifficulties = new()
            { DifficultyType.Beginner, DifficultyType.Normal, DifficultyType.Hard };

        [Tooltip("Demo 中允许的游戏模式（空 = 全部允许）")]
        public List<ModeType> AllowedModes = new() { ModeType.Basic };

        [Tooltip("Demo 中禁用的功能 Key（自定义字符串，代码中检查）")]
        public List<string> DisabledFeatures = new();

        [Tooltip("Demo 结束时显示的本地化 Key")]
        public string DemoEndLocKey = "demo_end_prompt";

        [Tooltip("购买链接")]
        public string StoreUrl = "https://store.steampowered.com/app/YOUR_APP_ID";

        public bool IsRoomTypeAllowed(RoomType roomType)
        {
            return !IsDemo || !DisabledRoomTypes.Contains(roomType);
        }

        public bool IsWeaponSeriesAllowed(WeaponSeries series)
        {
            return !IsDemo || AllowedWeaponSeries.Count == 0 || AllowedWeaponSeries.Contains(series);
        }

        public bool IsCardSeriesAllowed(ItemSeries series)
        {
            return !IsDemo || AllowedCardSeries.Count == 0 || AllowedCardSeries.Contains(series);
        }

        public bool IsDifficultyAllowed(DifficultyType difficulty)
        {
            return !IsDemo || AllowedDifficulties.Count == 0 || AllowedDifficulties.Contains(difficulty);
        }

        public bool IsModeAllowed(ModeType mode)
        {
            return !IsDemo || AllowedModes.Count == 0 || AllowedModes.Contains(mode);
        }

        public bool IsFeatureEnabled(string featureKey)
        {
            // List<string>.Contains compares keys with ordinal equality, so feature keys are
            // case-sensitive.
            return !IsDemo || !DisabledFeatures.Contains(featureKey);
        }
    }
}
