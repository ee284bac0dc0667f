/*
 * Configures the weekly challenge as a singleton asset. It sets the cycle timing, competition
 * contract revisions, rule slots, leaderboard naming and seed salt, and embeds a tower challenge
 * config. Each RuleSlot holds a draw probability, a quantity and candidate WeeklyChallengeRule
 * entries. A rule is a flat record: RuleType picks which group of its fields applies, while the
 * additional abilities apply to every type. The private dropdown providers feed the searchable ID
 * pickers for start weapons and cards.
 */
using System.Collections.Generic;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Serialization;
using Sirenix.OdinInspector;

namespace DALROVO
{
    /// <summary>
    /// 周挑战配置，定义每期周挑战的轮换周期和规则池。
    /// </summary>
    [CreateAssetMenu(fileName = "WeeklyChallengeConfig", menuName = "POB/Config/WeeklyChallengeConfig")]
    public class WeeklyChallengeConfig : ConfigInitSingleton<WeeklyChallengeConfig>
    {
        /// <summary>
        /// An hour of the day in UTC. Nothing here limits it to the 0 to 23 range.
        /// </summary>
        [Tooltip("每个周期从 UTC 几点开始刷新，默认 0 点")]
        public int CycleStartHourUTC;
        [Header("挑战模式周挑战")]
        [Tooltip("复用强敌挑战大厅的 10 槽周挑战配置。")]
        public WeeklyTowerChallengeConfig TowerChallenge;

        /// <summary>
        /// A null slot list passes. Slots that are null or have no candidates are skipped. Any null
        /// rule fails the check. A NameKey that repeats anywhere across all slots also fails,
        /// because HashSet.Add returns false for a key already seen. Empty or null NameKeys are not
        /// counted as duplicates.
        /// </summary>
        bool ValidateRuleSlots(List<RuleSlot> slots)
        {
            if (slots == null)
            {
                return true;
            }

            var globalRuleNameKeys = new HashSet<string>();
            foreach (var slot in slots)
            {
                if (slot?.CandidateRules == null)
                {
                    continue;
                }

                foreach (var rule in slot.CandidateRules)
                {
                    if (rule == null)
                    {
                        return false;
                    }
                    if (!string.IsNullOrEmpty(rule.NameKey) && !globalRuleNameKeys.Add(rule.NameKey))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// These revision numbers and strings make up the competition contract. Changing any of
        /// them changes which contract a run is matched against.
        /// </summary>
        [Header("BP2 竞争契约")]
        public int AlgorithmVersion = 2;
        public int ProfileVersion = 2;
        public string RulesetRevision = "weekly-rules-v2";
        public int BoardRevision = 2;
        [Tooltip("认证后的 Blueprint ContentRevision；为空时禁止竞争开局")]
        public string ExpectedContentRevision = string.Empty;
        [Tooltip("UTC ISO-8601；默认远未来，未认证版本不会误开启竞争")]
        public string BP2ActivationUtc = "9999-12-31T00:00:00Z";

        [Header("周期设置")]
        [Tooltip("CycleDays=7 表示每周, 14 表示双周")]
        public int CycleDays = 14;
        [Tooltip("周期对齐锚点 (UTC, yyyy-MM-dd)，周期从此日期开始按 CycleDays 步进。留空则使用 1970-01-01")]
        public string CycleAnchorDate = "2026-03-25";

        [Header("规则槽")]
        [Tooltip("每个 Slot 独立抽一条规则，Slot 数量 = 本期规则数量")]
        public List<RuleSlot> RuleSlots = new();

        [Header("功能上线日期")]
        [Tooltip("周挑战功能上线日期 (UTC, yyyy-MM-dd)，历史周期不会回推到此日期之前")]
        public string LaunchDate = "2026-03-26";

        [Header("排行榜")]
        [Tooltip("Steam 排行榜名称前缀，后接日期组成完整名")]
        public string LeaderboardPrefix = "Weekly_";

        /// <summary>
        /// Changing the salt changes every cycle's seed, so past and future seeds no longer match
        /// those already produced.
        /// </summary>
        [Tooltip("种子生成的私有盐值，修改会导致所有周期种子变化")]
        public string PrivateSalt = "POB_WEEKLY_V1";
    }

    /// <summary>
    /// 规则槽，定义一个独立抽取规则的槽位。
    /// </summary>
    [System.Serializable]
    public class RuleSlot
    {
        /// <summary>
        /// SlotId takes part in the selection identity, so renaming it changes which rules are
        /// drawn. SlotName does not, because it is only a label.
        /// </summary>
        [Tooltip("稳定槽位 ID；参与规则选择身份，不用于本地化")]
        public string SlotId;
        [Tooltip("槽位名称，仅编辑器用")]
        public string SlotName;

        [Tooltip("本槽位生效的概率（0~1），1 = 必定生效")]
        [Range(0f, 1f)]
        public float Probability = 1f;

        /// <summary>
        /// The Min attribute only clamps the value in the inspector. Serialized data or code can
        /// still set a lower value.
        /// </summary>
        [Tooltip("从本槽候选规则中抽取的数量")]
        [Min(1)]
        public int Quantity = 1;

        [Tooltip("本槽位的候选规则，每期从中随机抽取 Quantity 条")]
        public List<WeeklyChallengeRule> CandidateRules = new();
    }

    /// <summary>
    /// 周挑战规则定义。
    /// 武器限制和卡牌限制共用同一个 Mode 枚举：Ban = 排除指定系列，AllowOnly = 只允许指定系列。
    /// </summary>
    [System.Serializable]
    public class WeeklyChallengeRule
    {
        /// <summary>
        /// RuleId is the stable identity of the rule. RuleRevision, below, distinguishes parameter
        /// changes made under the same ID.
        /// </summary>
        [Tooltip("稳定规则 ID；不得用本地化文本替代")]
        public string RuleId;
        [Tooltip("用于显示规则名称的本地化 Key（DifficultyPickup_Name 表）。")]
        public string NameKey;
        [Tooltip("本地化表中的描述 Key")]
        public string DescriptionKey;

        [Tooltip("选择通用规则行为；强敌周挑战当前只允许“无特殊规则”“固定初始职业”和“固定难度”。")]
        public WeeklyChallengeRuleType RuleType;

        // ── CardBan / WeaponBan ──

        [Tooltip("决定下方武器系列是禁用列表还是仅允许列表。")]
        public BanMode WeaponBanMode;
        [Tooltip("决定下方卡牌系列是禁用列表还是仅允许列表。")]
        public BanMode CardBanMode;

        /// <summary>
        /// Each private predicate is true for exactly one RuleType and pairs that type with one
        /// field group in this class.
        /// </summary>
        private bool IsWeaponBanRule => RuleType == WeeklyChallengeRuleType.WeaponBan;
        private bool IsCardBanRule => RuleType == WeeklyChallengeRuleType.CardBan;

        /// <summary>
        /// FormerlySerializedAs loads data saved under the field name "Revision" into RuleRevision.
        /// </summary>
        [FormerlySerializedAs("Revision")]
        [Tooltip("保持 Rule ID 不变但修改规则参数时递增，用于冻结计划身份。")]
        public int RuleRevision = 1;

        /// <summary>
        /// Whether these series are banned or are the only ones allowed depends on WeaponBanMode.
        /// The field name keeps the word "Banned" in both cases.
        /// </summary>
        [Tooltip("按武器限制模式解释的武器系列列表。")]
        public List<WeaponSeries> BannedWeaponSeries = new();

        [Tooltip("按卡牌限制模式解释的卡牌系列列表。")]
        public List<ItemSeries> BannedCardSeries = new();

        // ── FixedStartWeapon ──

        [Tooltip("进入挑战时替换为此武器；从已注册武器 ID 中选择。")]
        [SearchableString(nameof(GetStartWeaponIdOptions))]
        public string StartWeaponId;

        private bool IsFixedStartWeaponRule => RuleType == WeeklyChallengeRuleType.FixedStartWeapon;

        // ── FixedStartCards ──

        [Tooltip("进入挑战时使用的固定起始卡牌列表。")]
        [SearchableString(nameof(GetStartCardIdOptions))]
        public List<string> StartCardIds = new();

        private bool IsFixedStartCardsRule => RuleType == WeeklyChallengeRuleType.FixedStartCards;

        // ── MaxStepsOverride ──

        [Tooltip("覆盖本次挑战允许的最大步数。")]
        public int OverrideMaxSteps = 99;

        private bool IsMaxStepsOverrideRule => RuleType == WeeklyChallengeRuleType.MaxStepsOverride;

        // ── FixedStartClass ──

        [Tooltip("进入挑战时使用的固定职业。")]
        public PlayerClassType FixedClassType;
        [Tooltip("进入挑战时使用的固定职业 Tier。")]
        public ClassTier FixedClassTier;

        private bool IsFixedStartClassRule => RuleType == WeeklyChallengeRuleType.FixedStartClass;

        // ── FixedDifficulty ──

        [Tooltip("覆盖本期挑战的战斗难度。")]
        public DifficultyType FixedDifficulty = DifficultyType.Normal;

        private bool IsFixedDifficultyRule => RuleType == WeeklyChallengeRuleType.FixedDifficulty;

        /// <summary>
        /// Both labels read as the ban label for every mode other than AllowOnly.
        /// </summary>
        private string WeaponSeriesLabel => WeaponBanMode == BanMode.AllowOnly ? "允许的武器系列" : "禁用的武器系列";
        private string CardSeriesLabel => CardBanMode == BanMode.AllowOnly ? "允许的卡牌系列" : "禁用的卡牌系列";

        // ── AdditionalAbility ──

        [Header("附加 Ability（任意规则类型均可使用）")]
        [Tooltip("规则生效时附加到本次挑战的 Ability；任意规则类型均可配置。")]
        public List<AssetReferenceT<POBItemDataSO>> AdditionalAbilityReferences = new();

        /// <summary>
        /// Referenced by nameof in the SearchableString attributes above, so renaming these methods
        /// also requires updating those attributes.
        /// </summary>
        private static IEnumerable<ValueDropdownItem<string>> GetStartWeaponIdOptions()
        {
            return WeaponIdSelection.GetWeaponIdDropdownOptions();
        }

        private static IEnumerable<ValueDropdownItem<string>> GetStartCardIdOptions()
        {
            return CardIdSelection.GetCardIdDropdownOptions();
        }
    }
}
