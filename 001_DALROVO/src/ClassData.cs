/*
 * Describes player classes and how their tiers unlock, and stores the player's class state in the
 * save. ClassData maps each tier to a ClassTierData holding its skills, growth options and
 * ClassTierUnlockRequirement. ClassSaveData keeps the current class and tier, the tier remembered
 * for each class, and the tiers unlocked for each class. IsUnlocked first checks the asset's
 * IsInitUnlocked and only then looks at the save. MigrateLegacyDefaultUnlocks and
 * NormalizePromotedClass5Tier change the save in memory and return true when the caller should
 * persist it.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 单个 Tier 的解锁条件。
    /// 不同 Tier 可以并存不同解锁方式，例如 Tier1 资源解锁、Tier2 某个 Quest 解锁。
    /// </summary>
    [Serializable]
    public struct ClassTierUnlockRequirement
    {
        /// <summary>
        /// The mode picks which other field matters: resourceCost counts only in ResourceCost mode
        /// and questId only in QuestState mode, matching HidesResourceCost and HidesQuestId.
        /// </summary>
        [SerializeField] ClassTierUnlockMode mode;
        [SerializeField, Tooltip("资源模式使用。未配置时回退到 DALROVOAssetsData 的全局 ClassCost。")]
        Dictionary<ResourceType, int> resourceCost;
        [SerializeField, POBQuestIdDropdown, Tooltip("Quest 解锁用。Quest 完成到 TheEnd 后可解锁该 Tier。")]
        string questId;

        /// <summary>
        /// Builds preview text from the resolved cost, using POBAssetsData's ClassCost as the
        /// fallback. If POBAssetsData.Current is not yet set the fallback is null, and an unset
        /// per-tier cost then shows as not configured.
        /// </summary>
        string EffectiveResourceCostPreview
            => BuildResourceCostPreview(GetResourceCost(ConfigInitSingleton<POBAssetsData>.Current?.ClassCost));

        /// <summary>
        /// Leaves resourceCost null, so GetResourceCost always returns the caller's fallback for
        /// requirements built this way.
        /// </summary>
        public ClassTierUnlockRequirement(ClassTierUnlockMode mode, string questId)
        {
            this.mode = mode;
            resourceCost = null;
            this.questId = questId;
        }

        public ClassTierUnlockMode Mode => mode;
        public string QuestId => questId;
        public bool UsesResourceCost => mode == ClassTierUnlockMode.ResourceCost;
        public bool UsesQuestState => mode == ClassTierUnlockMode.QuestState;
        public bool UsesInitUnlock => mode == ClassTierUnlockMode.InitUnlock;
        public bool UsesInProduction => mode == ClassTierUnlockMode.InProduction;
        /// <summary>
        /// Needs both QuestState mode and a non-blank id, so a QuestState requirement with a blank
        /// questId reports false here.
        /// </summary>
        public bool HasQuestRequirement => mode == ClassTierUnlockMode.QuestState && !string.IsNullOrWhiteSpace(questId);
        public bool HidesResourceCost => !UsesResourceCost;
        public bool HidesQuestId => !UsesQuestState;

        /// <summary>
        /// 资源模式的费用解析：优先用本 Tier 自带费用，缺省时回退到 POBAssetsData.ClassCost（全局兜底）。
        /// 调用方传入全局配置里的费用表作为 fallback。
        /// </summary>
        public Dictionary<ResourceType, int> GetResourceCost(Dictionary<ResourceType, int> fallbackCost)
        {
            // An empty per-tier dictionary counts as unset: with 0 entries the fallback is
            // returned, and the fallback may itself be null.
            if (resourceCost != null && resourceCost.Count > 0)
                return resourceCost;
            return fallbackCost;
        }

        static string BuildResourceCostPreview(Dictionary<ResourceType, int> cost)
        {
            if (cost == null || cost.Count == 0)
                return "未配置";

            List<string> parts = new();
            foreach (var pair in cost)
            {
                // Entries with negative amounts are dropped from the text, so {A: 5, B: -1} gives
                // "A: 5". If every entry is negative, the text falls back to the not-configured
                // string.
                if (pair.Value < 0)
                    continue;

                parts.Add($"{pair.Key}: {pair.Value}");
            }

            return parts.Count > 0 ? string.Join(" ", parts) : "未配置";
        }
    }

    [Serializable]
    public struct ClassSaveData
    {
        /// <summary>
        /// Saves whose UnlockSchemaVersion is below this value get one run of
        /// MigrateLegacyDefaultUnlocks. DefaultData stamps this value, so new saves skip the
        /// migration.
        /// </summary>
        const int CurrentUnlockSchemaVersion = 1;

        public PlayerClassType Class;
        public ClassTier Tier;

        /// <summary>
        /// 每个职业最近一次选择/停留的 Tier。供选职业界面自动定位上次所在页时使用，
        /// 因此玩家在 Class3 切到 Tier II 后下次进入仍是 Tier II。
        /// </summary>
        public Dictionary<PlayerClassType, ClassTier> ClassTiers;

        /// <summary>
        /// 每个职业已解锁的 Tier 集合。Tier 的 IsInitUnlocked 仅作为新档的初始化快照，
        /// 真正的解锁状态以本字段为准，因此后续任何 Tier 都能通过通用解锁系统被解锁。
        /// </summary>
        public Dictionary<PlayerClassType, HashSet<ClassTier>> UnlockedTiers;

        /// <summary>
        /// ClassSaveData 字段迁移版本。旧存档无该字段默认为 0；
        /// 首次迁移时把历史上写死为 Tier I 的职业补齐到 UnlockedTiers。
        /// </summary>
        public int UnlockSchemaVersion;

        /// <summary>
        /// Sets the current and remembered tier and creates both dictionaries if needed, but does
        /// not add the tier to UnlockedTiers.
        /// </summary>
        public void SetData(PlayerClassType cls, ClassTier tier)
        {
            Class = cls;
            Tier = tier;
            ClassTiers ??= new Dictionary<PlayerClassType, ClassTier>();
            UnlockedTiers ??= new Dictionary<PlayerClassType, HashSet<ClassTier>>();
            ClassTiers[cls] = tier;
        }

        /// <summary>
        /// Tier 是否已解锁：数据标记 IsInitUnlocked（初始即解锁）或出现在 UnlockedTiers 里时为 true。
        /// </summary>
        public bool IsUnlocked(PlayerClassType cls, ClassTier tier,
            Dictionary<PlayerClassType, ClassData> data)
        {
            // An unknown class or tier returns false even if the save lists it as unlocked. A tier
            // flagged IsInitUnlocked returns true whatever the save holds.
            if (!data.TryGetValue(cls, out var classData))
                return false;
            if (!classData.TryGetTierData(tier, out var tierData))
                return false;

            if (tierData.IsInitUnlocked)
                return true;

            return UnlockedTiers != null
                && UnlockedTiers.TryGetValue(cls, out var set)
                && set.Contains(tier);
        }

        /// <summary>
        /// Creates the class's set on first use; adding a tier that is already present changes
        /// nothing.
        /// </summary>
        public void MarkUnlocked(PlayerClassType cls, ClassTier tier)
        {
            UnlockedTiers ??= new Dictionary<PlayerClassType, HashSet<ClassTier>>();
            if (!UnlockedTiers.TryGetValue(cls, out var set))
            {
                set = new HashSet<ClassTier>();
                UnlockedTiers[cls] = set;
            }
            set.Add(tier);
        }

        /// <summary>
        /// 返回玩家最近一次记录的 Tier；没有记录时默认 Tier I。
        /// </summary>
        public ClassTier GetRememberedTier(PlayerClassType cls)
            => ClassTiers != null && ClassTiers.TryGetValue(cls, out var tier) ? tier : ClassTier.I;

        /// <summary>
        /// 记住最近一次选择的 Tier，但不等同于该 Tier 已解锁。
        /// </summary>
        public void RememberTier(PlayerClassType cls, ClassTier tier)
        {
            ClassTiers ??= new Dictionary<PlayerClassType, ClassTier>();
            ClassTiers[cls] = tier;
        }

        /// <summary>
        /// 老存档迁移：Class3 / Class4 历史上用 `Tier = I` 直接表达初始可选状态。
        /// 迁移到 UnlockedTiers 后，这些职业需要显式带上 Tier I 的解锁含义。
        /// 返回 true 表示内存数据被改动，调用方应保存。
        /// </summary>
        public bool MigrateLegacyDefaultUnlocks()
        {
            // Runs at most once per save. After the version is stamped, later calls return false
            // without touching the data.
            if (UnlockSchemaVersion >= CurrentUnlockSchemaVersion)
                return false;

            MarkUnlocked(PlayerClassType.Class3, ClassTier.I);
            MarkUnlocked(PlayerClassType.Class4, ClassTier.I);
            UnlockSchemaVersion = CurrentUnlockSchemaVersion;
            return true;
        }

        /// <summary>
        /// Class5 只公开 Tier I。旧档里如果残留 Class5 Tier II 的当前或解锁痕迹，
        /// 会移除 Tier II 并把当前值归一到 Tier I，避免 UI 或逻辑误走已废弃 Tier。
        /// 若 Class5 没有 Tier I 数据而当前档仍选着 Class5，则直接还原为 Class2 Tier I。
        /// </summary>
        public bool NormalizePromotedClass5Tier(ClassData class5Data)
        {
            if (class5Data == null || !class5Data.TryGetTierData(ClassTier.I, out var tier1) || tier1 == null)
            {
                if (Class != PlayerClassType.Class5)
                    return false;

                Class = PlayerClassType.Class2;
                Tier = ClassTier.I;
                RememberTier(PlayerClassType.Class2, ClassTier.I);
                MarkUnlocked(PlayerClassType.Class2, ClassTier.I);
                return true;
            }

            // While Class5 still has Tier II data, Tier II is valid and nothing is normalized.
            if (class5Data.TryGetTierData(ClassTier.II, out var tier2) && tier2 != null)
                return false;

            bool changed = false;
            // All flags are read before any change, so the steps below act on the save as it was
            // loaded rather than on partly changed data.
            bool currentIsClass5Tier2 = Class == PlayerClassType.Class5 && Tier == ClassTier.II;
            bool rememberedClass5Tier2 = ClassTiers != null
                && ClassTiers.TryGetValue(PlayerClassType.Class5, out var rememberedTier)
                && rememberedTier == ClassTier.II;
            bool unlockedClass5Tier2 = UnlockedTiers != null
                && UnlockedTiers.TryGetValue(PlayerClassType.Class5, out var unlockedSet)
                && unlockedSet.Contains(ClassTier.II);
            bool unlockedClass5Tier1 = UnlockedTiers != null
                && UnlockedTiers.TryGetValue(PlayerClassType.Class5, out var unlockedTier1Set)
                && unlockedTier1Set.Contains(ClassTier.I);

            if (currentIsClass5Tier2)
            {
                Tier = ClassTier.I;
                changed = true;
            }

            if (currentIsClass5Tier2 || rememberedClass5Tier2)
            {
                RememberTier(PlayerClassType.Class5, ClassTier.I);
                changed = true;
            }

            if (unlockedClass5Tier2)
            {
                UnlockedTiers[PlayerClassType.Class5].Remove(ClassTier.II);
                changed = true;
            }

            if ((currentIsClass5Tier2 || rememberedClass5Tier2 || unlockedClass5Tier2) && !unlockedClass5Tier1)
            {
                MarkUnlocked(PlayerClassType.Class5, ClassTier.I);
                changed = true;
            }

            return changed;
        }

        public static ClassSaveData DefaultData()
        {
            return new ClassSaveData
            {
                Class = PlayerClassType.Class2,
                Tier = ClassTier.I,
                UnlockSchemaVersion = CurrentUnlockSchemaVersion,
                ClassTiers = new Dictionary<PlayerClassType, ClassTier>
                {
                    { PlayerClassType.Class2, ClassTier.I }
                },
                UnlockedTiers = new Dictionary<PlayerClassType, HashSet<ClassTier>>
                {
                    { PlayerClassType.Class2, new HashSet<ClassTier> { ClassTier.I } }
                }
            };
        }
    }

    [CreateAssetMenu(fileName = "NewClassData", menuName = "DALROVO/Class Data")]
    [ManageableData]
    public class ClassData : SerializedScriptableObject
    {
        /// <summary>
        /// Values may be null for tiers left empty on purpose. TryGetTierData can then return true
        /// with null data, which is why callers also check for null.
        /// </summary>
        [SerializeField] Dictionary<ClassTier, ClassTierData> tiers = new();

        public bool TryGetTierData(ClassTier tier, out ClassTierData data) => tiers.TryGetValue(tier, out data);
        
        /// <summary>
        /// 返回指定 Tier 数据；Inspector 中有意留空的 Tier（如废弃的 Tier II）返回 null，不抛异常。
        /// 用于遍历 Dictionary 时 per-item 的 null 值判断。
        /// </summary>
        public ClassTierData GetTierData(ClassTier tier) => tiers.GetValueOrDefault(tier);
        
        /// <summary>
        /// True when the class has at least one tier entry; a class with no tiers is not Available.
        /// </summary>
        public bool Available => tiers != null && tiers.Count > 0;

        /// <summary>
        /// 是否存在至少一个已登记的可选 Tier。
        /// 生产新增职业只需登记 Tier I 数据；Tier II 仍停留在生产中时应显示为选择职业的下一步，
        /// 而不是整个职业被隐藏。
        /// </summary>
        public bool HasReleasedTier
        {
            get
            {
                if (tiers == null)
                    return false;

                foreach (var tier in tiers.Values)
                {
                    if (tier != null && !tier.IsInProduction)
                        return true;
                }

                return false;
            }
        }
        
    }


    [Serializable]
    public class ClassTierData
    {
        [field: SerializeField] public SkillDataSO SkillData { get; private set; }
        [field: SerializeField] public SkillDataSO UltimateData { get; private set; }
        [field: SerializeField] public PassiveDataSO PassiveData { get; private set; }
        /// <summary>
        /// These hidden flags are ORed with the requirement mode in IsInitUnlocked and
        /// IsInProduction, so either source alone sets the result.
        /// </summary>
        [field: SerializeField, HideInInspector] public bool InitUnlock { get; private set; }
        [field: SerializeField, HideInInspector] public bool InProduction { get; private set; }
        [field: SerializeField] public ClassTierUnlockRequirement UnlockRequirement { get; private set; }

        /// <summary>是否启用局内成长(boss 掉落 pickup)</summary>
        [field: SerializeField, Tooltip("是否启用局内成长(boss 掉落 pickup):开启后每击败一个 boss 获得一次职业强化选择机会并掉落 pickup。")]
        public bool HasGrowth { get; private set; }
        /// <summary>局内成长已获选择机会的计数 buff 类型</summary>
        [field: SerializeField, Tooltip("局内成长已获选择机会的计数 buff 类型。")]
        public BuffType GrowthBuffType { get; private set; }
        
        public bool IsInitUnlocked => InitUnlock || UnlockRequirement.UsesInitUnlock;
        public bool IsInProduction => InProduction || UnlockRequirement.UsesInProduction;

        /// <summary>
        /// 局内成长候选池（每项对应一个 MaxStacks=1 的持久 Neutral Buff），二选一且不重复。
        /// </summary>
        [field: SerializeField, Tooltip("职业强化候选池。每项对应一个 MaxStacks=1 的持久 Neutral Buff；二选一且不重复。")]
        public List<BuffType> GrowthOptions { get; private set; } = new();
    }
}
