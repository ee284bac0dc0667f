/*
 * Holds difficulty and season settings as a config asset singleton that can be created from the
 * Unity asset menu. Most of its members are inspector-set tables keyed by difficulty, resource
 * type, mode or legacy key. Two members compute a result from the settings. ExtraBoss compares the
 * difficulty currently chosen in DifficultyPanel with a configured threshold. CanSubmitScore
 * accepts a season only when it is the configured current season and is marked active.
 */
using System.Collections.Generic;
using UnityEngine;
using TelnoLio.Formula;


namespace DALROVO
{
    [CreateAssetMenu(fileName = "DifficultySettingsConfig", menuName = "POB/ConfigData/DifficultySettingsConfig")]
    public class DifficultySettingsConfig : ConfigInitSingleton<DifficultySettingsConfig>
    {
        [field: SerializeField] public Item.DifficultyDataSO BaseDifficultyData { get; private set; }
        string Difficulty;
        string Season;

        /// <summary>
        /// This is read from DifficultyPanel's static state each time it is accessed. Because the
        /// check is &gt;=, every DifficultyType declared at or after ExtraBossDifficultyType
        /// counts, which makes the result depend on the enum's declaration order.
        /// </summary>
        public bool ExtraBoss => DifficultyPanel.CurrentDifficultyType >= ExtraBossDifficultyType; //如果大于等于额外Boss难度，则额外生成怪物
        [field: SerializeField] public Dictionary<string, Item.DifficultyConfig> DifficultyData { get; private set; } = new();

        [field: SerializeField] public Dictionary<DifficultyType, Item.DifficultyDataSO> DefaultDifficultyData { get; private set; } = new();

        [field: SerializeField] public Dictionary<DifficultyType, Dictionary<ResourceType, int>> DefaultDifficultyBounus { get; private set; } = new();

        [field: SerializeField, Tooltip("按资源配置结算时额外增加一次的奖励；公式可读取 difficulty.extraAmount。未配置时沿用旧规则：只有血样额外增加一次额外难度数值。")]
        public Dictionary<ResourceType, FormulaAsset> DifficultyExtraBonusFormulas { get; private set; } = new();

        [field: SerializeField] public DifficultyType ExtraBossDifficultyType { get; private set; } = DifficultyType.PureBlood3;

        [field: SerializeField] public Dictionary<DifficultyType, List<ItemSeries>> LockedCardSeries { get; private set; } = new();//锁定难度类型跟起初系列 决定哪些强化卡是被锁定的

        [field: SerializeField, Tooltip("各模式需要通关的最低难度才能解锁")]
        public Dictionary<ModeType, DifficultyType> ModeUnlockRequirements { get; private set; } = new();

        [field: SerializeField, Tooltip("旧版本存档中被改名的 DifficultyConfig key 映射到新名字，防止旧存档自选难度丢失")]
        public Dictionary<string, string> LegacyKeyMigration { get; private set; } = new();

        /// <summary>
        /// CanSubmitScore requires the season it is given to be this object and to be active. A
        /// null argument is rejected before IsActive is read, and while this property is unset no
        /// season can pass.
        /// </summary>
        [field: SerializeField] public SeasonConfig CurrentSeason { get; private set; }

        [field: SerializeField] public List<SeasonConfig> AllSeasons { get; private set; } = new();

        /// <summary> 判断指定赛季的分数是否可以上传：必须同时满足 IsActive = true 且为当前赛季 </summary>
        public bool CanSubmitScore(SeasonConfig season)
            => season != null && season == CurrentSeason && season.IsActive;
    }


}
