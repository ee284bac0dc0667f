/*
 * Holds the serialized settings for an inventory check and a small helper that compares item
 * assets by their ID strings. The settings nest from InventoryConditionData, through one
 * InventoryConditionRuleSet each for the target and for self, down to a list of
 * InventoryConditionRule entries. Each rule picks one item kind and a mode, holds the asset lists
 * for that kind, and adds optional count filters. InventoryItemMatch works on ID strings rather
 * than object references, so two distinct assets that share an ID count as the same item, and
 * entries with a null or empty ID are ignored.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using DALROVO.Item;
using UnityEngine;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// Top-level settings: separate enable flags and rule sets for the target side and the self
    /// side, plus an Invert flag.
    /// </summary>
    [Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "库存条件", "检查目标或自身当前持有的武器、卡牌、遗物、信物、词条或天赋。", "支持指定资产和数量阈值两种模式，可用多条规则组合复杂前置。Affix 可限定任意武器、主武器或副武器；Talent 数量按 stacks 统计。")]
    public class InventoryConditionData : ConditionComponentData<InventoryCondition>
    {
        [field: SerializeField] public bool EnableTarget { get; private set; }
        [field: SerializeField] public bool EnableSelf { get; private set; }
        [field: SerializeField] public bool Invert { get; private set; }
        /// <summary>
        /// Initialized with new() so a freshly created instance holds an empty rule set instead of
        /// null.
        /// </summary>
        [field: SerializeField] public InventoryConditionRuleSet TargetRules { get; private set; } = new();
        [field: SerializeField] public InventoryConditionRuleSet SelfRules { get; private set; } = new();
    }

    [Serializable]
    public class InventoryConditionRuleSet
    {
        /// <summary>
        /// Logic decides how the results of the Rules list are combined into one result for this
        /// side.
        /// </summary>
        [field: SerializeField] public LogicMode Logic { get; private set; }
        [field: SerializeField] public List<InventoryConditionRule> Rules { get; private set; } = new();
    }

    [Serializable]
    public class InventoryConditionRule
    {
        /// <summary>
        /// ItemKind picks which single asset list below applies; the Show* properties at the bottom
        /// follow it.
        /// </summary>
        [field: SerializeField] public InventoryConditionItemKind ItemKind { get; private set; }
        [field: SerializeField] public InventoryConditionMode Mode { get; private set; }

        /// <summary>
        /// Weapons are listed by ID string, and the attribute fills the picker from
        /// WeaponIdSelection.GetWeaponIdOptions, while every other kind is listed as data assets.
        /// </summary>
        [field: SerializeField, SearchableString(nameof(POBUtilities.WeaponIdSelection.GetWeaponIdOptions), typeof(POBUtilities.WeaponIdSelection))]
        public List<string> WeaponIds { get; private set; } = new();

        [field: SerializeField] public List<CardDataSO> Cards { get; private set; } = new();
        [field: SerializeField] public List<RelicDataSO> Relics { get; private set; } = new();
        [field: SerializeField] public List<KeepsakeDataSO> Keepsakes { get; private set; } = new();
        [field: SerializeField] public List<ItemData.AffixesDataSO> Affixes { get; private set; } = new();
        [field: SerializeField] public List<Item.TalentDataSO> Talents { get; private set; } = new();
        /// <summary>
        /// SpecificMatch is the mode value that InventoryItemMatch.MatchesById accepts: All, None,
        /// or any other value for "at least one".
        /// </summary>
        [field: SerializeField] public InventorySpecificMatchMode SpecificMatch { get; private set; }
        /// <summary>
        /// ComparisonType and Threshold make up the count test used when Mode is Count.
        /// </summary>
        [field: SerializeField] public ComparisonType ComparisonType { get; private set; }
        [field: SerializeField] public int Threshold { get; private set; }
        [field: SerializeField] public bool FilterCardBySeries { get; private set; }
        [field: SerializeField] public ItemSeries Series { get; private set; }
        [field: SerializeField] public bool FilterByRarity { get; private set; }
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        /// <summary>
        /// Limits affix lookups to a weapon slot scope, and applies only when ItemKind is Affix.
        /// </summary>
        [field: SerializeField] public WeaponSlotScope AffixWeaponScope { get; private set; }

        /// <summary>
        /// These private flags work out which fields apply to the current ItemKind and Mode; each
        /// one depends only on those two values and the two filter toggles.
        /// </summary>
        private bool IsCount => Mode == InventoryConditionMode.Count;
        private bool ShowWeapons => ItemKind == InventoryConditionItemKind.Weapon;
        private bool ShowCards => ItemKind == InventoryConditionItemKind.Card;
        private bool ShowRelics => ItemKind == InventoryConditionItemKind.Relic;
        private bool ShowKeepsakes => ItemKind == InventoryConditionItemKind.Keepsake;
        private bool ShowAffixes => ItemKind == InventoryConditionItemKind.Affix;
        private bool ShowTalents => ItemKind == InventoryConditionItemKind.Talent;
        private bool ShowCardSeriesFilter => IsCount && ShowCards;
        private bool ShowCardSeriesValue => ShowCardSeriesFilter && FilterCardBySeries;
        /// <summary>
        /// The rarity filter applies only in Count mode and only to weapons, cards, relics and
        /// affixes, so keepsake and talent rules never offer it.
        /// </summary>
        private bool ShowRarityFilter => IsCount && (ShowWeapons || ShowCards || ShowRelics || ShowAffixes);
        private bool ShowRarityValue => ShowRarityFilter && FilterByRarity;
        private bool ShowAffixWeaponScope => ShowAffixes;
    }

    /// <summary>
    /// ID-based set tests over POBItemDataSO assets.
    /// </summary>
    public static class InventoryItemMatch
    {
        /// <summary>
        /// Returns true when some non-null element of set has the same ID as item, so the result
        /// does not depend on object identity.
        /// </summary>
        public static bool ContainsById(IEnumerable<POBItemDataSO> set, POBItemDataSO item)
        {
            if (item == null || set == null) return false;
            var id = item.ID;
            // An item without an ID can never match, even against elements that also lack an ID.
            if (string.IsNullOrEmpty(id)) return false;
            foreach (var x in set)
            {
                if (x != null && x.ID == id) return true;
            }
            return false;
        }

        /// <summary>
        /// Checks the owned assets against the required ones using ID sets. For example, with
        /// required {A, B} and owned {B}, All gives false, None gives false, and any other mode
        /// gives true.
        /// </summary>
        public static bool MatchesById<T>(IReadOnlyCollection<T> required, IReadOnlyCollection<T> owned, InventorySpecificMatchMode mode)
            where T : POBItemDataSO
        {
            // No requirement means the rule is satisfied in every mode.
            if (required == null || required.Count == 0) return true;
            var requiredIds = new HashSet<string>();
            foreach (var r in required)
            {
                // Duplicate required assets collapse into one ID, and null or ID-less entries are
                // dropped.
                if (r != null && !string.IsNullOrEmpty(r.ID)) requiredIds.Add(r.ID);
            }
            // When every required entry lacked an ID, nothing is left to test and the rule passes.
            if (requiredIds.Count == 0) return true;
            // Owning nothing can satisfy only None; All and any-match both fail.
            if (owned == null || owned.Count == 0) return mode == InventorySpecificMatchMode.None;
            var ownedIds = new HashSet<string>();
            foreach (var o in owned)
            {
                if (o != null && !string.IsNullOrEmpty(o.ID)) ownedIds.Add(o.ID);
            }
            // The default arm covers every mode other than All and None as "at least one required
            // ID is owned".
            return mode switch
            {
                InventorySpecificMatchMode.All => requiredIds.All(ownedIds.Contains),
                InventorySpecificMatchMode.None => requiredIds.All(id => !ownedIds.Contains(id)),
                _ => requiredIds.Any(ownedIds.Contains),
            };
        }
    }
}
