/*
 * Defines the weekly tower challenge: exactly 10 challenge slots, floor definitions, and rule
 * selection slots. The rule slots reuse the weekly rule type and add tower-only weapon fields.
 * Each floor fixes a room, a spawn rectangle and several embedded entity combinations, one of
 * which is picked per floor. Revision counters on floors, combinations and rules are bumped on
 * substantive edits, which freezes plan identity. The hidden version fields record the schema and
 * rules revision the data belongs to.
 */
using System;
using System.Collections.Generic;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.Serialization;
using Sirenix.OdinInspector;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "WeeklyTowerChallengeConfig", menuName = "POB/Config/WeeklyTowerChallengeConfig")]
    public sealed class WeeklyTowerChallengeConfig : ScriptableObject
    {
        /// <summary>
        /// The constant 10 is the required slot and floor count, and it also seeds SlotCount below.
        /// </summary>
        public const int RequiredSlotCount = 10;
        [HideInInspector] public int SchemaVersion = 7;
        [HideInInspector] public int ProfileVersion = 1;
        [HideInInspector] public string RulesetRevision = "weekly-tower-rules-v7";
        [HideInInspector] public int SlotCount = RequiredSlotCount;

        /// <summary>
        /// Each slot is drawn once per cycle, or once for each of the 10 challenge slots when
        /// RepeatPerChallenge is on.
        /// </summary>
        [Tooltip("复用常规周挑战的规则字段；关闭“每层单独抽取”时整周共用，开启时每层独立抽取。")]
        public List<WeeklyTowerRuleSelectionSlot> RuleSelectionSlots = new();

        [Tooltip("每层内聚固定房间、可视出生范围和本层 Entity 组合候选。")]
        public List<WeeklyTowerFloorDefinition> Floors = new();
    }

    [Serializable]
    public sealed class WeeklyTowerRuleSelectionSlot
    {
        [Tooltip("稳定且唯一的规则槽标识；用于确定随机选择身份，不用于显示。")]
        public string SelectionId;
        [Tooltip("关闭时每周期抽一次；开启时为 10 个挑战槽位分别抽取。")]
        public bool RepeatPerChallenge;
        [Tooltip("本规则槽参与本次抽取的概率；0 表示不生效，1 表示必定生效。")]
        public float Probability = 1f;
        /// <summary>
        /// Quantity is not clamped here. Its tooltip requires it to stay at or below the number of
        /// candidate rules.
        /// </summary>
        [Tooltip("规则槽生效后，从候选规则中抽取的数量，不能超过候选规则数。")]
        public int Quantity = 1;
        [Tooltip("本槽可抽取的内嵌规则；每条 Rule ID 必须在整份配置中唯一。")]
        public List<WeeklyTowerChallengeRule> CandidateRules = new();
    }

    [Serializable]
    public sealed class WeeklyTowerChallengeRule : WeeklyChallengeRule
    {
        [Tooltip("本规则候选中的全部武器必须具有此稀有度。")]
        public ItemRarity WeaponRarity;
        [Tooltip("大厅专用 Pickup 为本周武器统一设置的强化等级；修改时也要同步调整本规则的怪物强度效果与规则修订号。")]
        public int WeaponEnhancementLevel;
        /// <summary>
        /// An empty list marks a plain rule. A non-empty list turns the rule into a weapon package,
        /// which HasWeaponPackage reports.
        /// </summary>
        [Tooltip("留空表示普通规则；非空表示武器与平衡组合。主、副武器 ID 放在同一列表，大厅按槽位类型筛选后抽取；未配置副武器时不生成副武器。配套怪物生命等效果请放在同一规则的附加 Ability 中。")]
        [SearchableString("GetWeaponIdOptions", typeof(WeaponIdSelection))]
        public List<string> WeaponIds = new();

        bool HasWeaponPackage => WeaponIds is { Count: > 0 };
    }

    [Serializable]
    public sealed class WeeklyTowerFloorDefinition
    {
        [Header("房间与范围")]
        [Tooltip("固定层号，整份配置必须恰好覆盖 1 到 10 且不能重复。")]
        public int FloorNumber = 1;
        [Tooltip("本层固定进入的房间 ID，必须能由现有房间加载流程解析。")]
        public string RoomId;
        [Tooltip("房间、范围或 Entity 候选发生正式变化时递增；也会参与本层点位分布随机。")]
        public int Revision = 1;
        [Tooltip("相对房间 Prefab 根节点的出生范围；打开对应房间时会在 Scene 视图显示。")]
        public Rect SpawnArea = new(-8f, -1f, 16f, 2f);
        [Header("本层 Entity 组合")]
        [Tooltip("本层每周从这些内嵌组合中等概率选择一份。")]
        public List<WeeklyTowerEntityRuleDefinition> EntityRules = new();
    }

    [Serializable]
    public sealed class WeeklyTowerEntityRuleDefinition
    {
        [Tooltip("稳定组合 ID；建议包含层号，例如 floor-01-mirror-v。")]
        public string RuleId;
        [Tooltip("可选的本地化名称 Key；只用于显示，不参与稳定身份。")]
        public string NameKey;
        [Tooltip("此组合的 Entity 或数量发生正式变化时递增，用于冻结计划身份。")]
        public int Revision = 1;
        [Tooltip("本组合实际生成的 Entity；同一组合内 Entity ID 不可重复，数量必须大于 0。")]
        public List<WeeklyTowerEntityCount> Entities = new();

        /// <summary>
        /// Sums only the positive counts. A null list is treated as empty, and null entries are
        /// skipped. For example, counts of 3, 0, -2 and 4 total 7.
        /// </summary>
        public int TotalCount
        {
            get
            {
                var total = 0;
                foreach (var entry in Entities ?? new List<WeeklyTowerEntityCount>())
                {
                    if (entry != null && entry.Count > 0) total += entry.Count;
                }
                return total;
            }
        }
    }

    [Serializable]
    public sealed class WeeklyTowerEntityCount
    {
        [Tooltip("从 Entity 数据中选择的稳定 ID。")]
        [SearchableString("GetAllEntityNames")]
        public string EntityId;
        [Tooltip("本组合中生成该 Entity 的数量；系统会按总数量在范围内自动均匀布点。")]
        public int Count = 1;
    }
}
