/*
 * Decides whether a player's inventory satisfies configured item rules, checked against the target
 * core, the condition's own core, or both. CheckCondition evaluates one rule set per side, and
 * each set joins its rules with And or Or logic. Each rule either matches specific items by id or
 * compares a count with a threshold. The Collect helpers read weapons, cards, relics, keepsakes,
 * affixes and talents from the PlayerInventory, narrowing to the rule's item list and, in Count
 * mode only, to rarity or series.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.ItemData;
using DALROVO.POBUtilities;
using DALROVO.Talent;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// 玩家物品库存条件。
    /// </summary>
    public class InventoryCondition : ConditionComponent<InventoryConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            // Both sets must pass, and a disabled set counts as passed, so with both disabled the
            // result is true. Because of short-circuiting, the self rules are not evaluated when
            // the target rules fail.
            bool result = CheckRuleSet(target, data.EnableTarget, data.TargetRules) &&
                          CheckRuleSet(core, data.EnableSelf, data.SelfRules);
            // Invert flips the combined result, including failures caused by a non-player core or
            // a missing inventory.
            return data.Invert ? !result : result;
        }

        private bool CheckRuleSet(Core targetCore, bool enabled, InventoryConditionRuleSet ruleSet)
        {
            if (!enabled)
                return true;

            // An enabled set fails outright on a missing or non-player core rather than being
            // skipped.
            if (!targetCore || !targetCore.IsPlayer)
                return false;

            if (!targetCore.TryGetCoreComponent(out PlayerInventory inventory) || inventory == null)
                return false;

            // A rule set with no rules, or only null rules, passes as long as the player and
            // inventory checks succeeded.
            if (ruleSet?.Rules == null || ruleSet.Rules.Count == 0)
                return true;

            var rules = ruleSet.Rules
                .Where(rule => rule != null)
                .ToList();

            if (rules.Count == 0)
                return true;

            // Any Logic value other than Or requires every rule to pass; with Or, one passing rule
            // is enough.
            return ruleSet.Logic != LogicMode.Or
                ? rules.All(rule => CheckRule(inventory, rule))
                : rules.Any(rule => CheckRule(inventory, rule));
        }

        private bool CheckRule(PlayerInventory inventory, InventoryConditionRule rule)
        {
            if (rule == null)
                return true;

            // Every mode other than Count is treated as a specific-item match.
            return rule.Mode != InventoryConditionMode.Count
                ? CheckSpecific(inventory, rule)
                : CheckCount(inventory, rule);
        }

        private bool CheckSpecific(PlayerInventory inventory, InventoryConditionRule rule)
        {
            // Weapons are compared as id strings and the other kinds as data objects through
            // InventoryItemMatch. The owned list is already narrowed to the required items by the
            // Collect helpers. An unrecognised kind passes.
            return rule.ItemKind switch
            {
                InventoryConditionItemKind.Weapon => CheckSpecificIds(rule.WeaponIds, CollectWeaponIds(inventory, rule), rule.SpecificMatch),
                InventoryConditionItemKind.Card => CheckSpecific(rule.Cards, CollectCards(inventory, rule), rule.SpecificMatch),
                InventoryConditionItemKind.Relic => CheckSpecific(rule.Relics, CollectRelics(inventory, rule), rule.SpecificMatch),
                InventoryConditionItemKind.Keepsake => CheckSpecific(rule.Keepsakes, CollectKeepsakes(inventory, rule), rule.SpecificMatch),
                InventoryConditionItemKind.Affix => CheckSpecific(rule.Affixes, CollectAffixes(inventory, rule), rule.SpecificMatch),
                InventoryConditionItemKind.Talent => CheckSpecific(rule.Talents, CollectOwnedTalents(inventory, rule), rule.SpecificMatch),
                _ => true
            };
        }

        private bool CheckCount(PlayerInventory inventory, InventoryConditionRule rule)
        {
            // Talents are counted by summed stacks rather than by distinct talents. An
            // unrecognised kind counts as 0.
            int count = rule.ItemKind switch
            {
                InventoryConditionItemKind.Weapon => CollectWeapons(inventory, rule).Count,
                InventoryConditionItemKind.Card => CollectCards(inventory, rule).Count,
                InventoryConditionItemKind.Relic => CollectRelics(inventory, rule).Count,
                InventoryConditionItemKind.Keepsake => CollectKeepsakes(inventory, rule).Count,
                InventoryConditionItemKind.Affix => CollectAffixes(inventory, rule).Count,
                InventoryConditionItemKind.Talent => CountTalentStacks(inventory, rule),
                _ => 0
            };

            // Negative thresholds are clamped to 0, so a threshold of -3 is compared as 0.
            return count.CheckThreshold(rule.ComparisonType, Mathf.Max(0, rule.Threshold));
        }

        private static bool CheckSpecific<T>(IReadOnlyCollection<T> required, IReadOnlyCollection<T> owned, InventorySpecificMatchMode mode)
            where T : POBItemDataSO
        {
            return InventoryItemMatch.MatchesById(required, owned, mode);
        }

        private static bool CheckSpecificIds(IReadOnlyCollection<string> required, IReadOnlyCollection<string> owned, InventorySpecificMatchMode mode)
        {
            // Blank ids are dropped; if none remain, the rule passes regardless of mode.
            var requiredIds = required?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList() ?? new List<string>();

            if (requiredIds.Count == 0)
                return true;

            // All needs every id owned, None needs no id owned, and any other mode needs at least
            // one. For example, with required {"a","b"} and owned {"a"}, All and None fail and the
            // default passes.
            return mode switch
            {
                InventorySpecificMatchMode.All => requiredIds.All(item => owned.Contains(item)),
                InventorySpecificMatchMode.None => requiredIds.All(item => !owned.Contains(item)),
                _ => requiredIds.Any(item => owned.Contains(item))
            };
        }

        private static List<string> CollectWeaponIds(PlayerInventory inventory, InventoryConditionRule rule)
        {
            return CollectWeapons(inventory, rule)
                .Select(weapon => weapon.ID)
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .ToList();
        }

        private static List<WeaponDataSO> CollectWeapons(PlayerInventory inventory, InventoryConditionRule rule)
        {
            // Without weapon status data the list is empty, so a Count rule sees 0 and a specific
            // rule sees nothing owned.
            if (inventory.WeaponInventory?.CurrentStatus == null)
                return new List<WeaponDataSO>();

            var weapons = inventory.WeaponInventory.CurrentStatus.Values
                .Select(status => status?.WeaponData)
                .Where(weapon => weapon != null)
                .ToList();

            // When ids are listed, only those weapons remain, so Count mode counts only the listed
            // weapons.
            if (rule.WeaponIds != null && rule.WeaponIds.Count > 0)
                weapons = weapons.Where(weapon => WeaponIdSelection.Matches(weapon, rule.WeaponIds)).ToList();

            // The rarity filter applies only in Count mode, so specific matching ignores rarity.
            if (rule.Mode == InventoryConditionMode.Count && rule.FilterByRarity)
                weapons = weapons.Where(weapon => weapon.Rarity == rule.Rarity).ToList();

            return weapons;
        }

        private static List<CardDataSO> CollectCards(PlayerInventory inventory, InventoryConditionRule rule)
        {
            if (inventory.CardInventory?.CardStatus == null)
                return new List<CardDataSO>();

            // A single status entry can hold several cards, and each one is kept separately, so
            // duplicates add to the count.
            var cards = inventory.CardInventory.CardStatus.Values
                .SelectMany(status => status.CardsData)
                .Where(card => card != null)
                .ToList();

            bool countMode = rule.Mode == InventoryConditionMode.Count;
            if (rule.Cards != null && rule.Cards.Count > 0)
                cards = cards.Where(card => InventoryItemMatch.ContainsById(rule.Cards, card)).ToList();

            // The series and rarity filters are both Count-only and stack, so a card must match
            // both when both are enabled.
            if (countMode && rule.FilterCardBySeries)
                cards = cards.Where(card => card.ItemSeries == rule.Series).ToList();

            if (countMode && rule.FilterByRarity)
                cards = cards.Where(card => card.Rarity == rule.Rarity).ToList();

            return cards;
        }

        private static List<RelicDataSO> CollectRelics(PlayerInventory inventory, InventoryConditionRule rule)
        {
            // A missing relic inventory or relic list yields an empty list instead of failing.
            var relics = inventory.RelicInventory?.Relics?
                .Where(relic => relic != null)
                .ToList() ?? new List<RelicDataSO>();

            if (rule.Relics != null && rule.Relics.Count > 0)
                relics = relics.Where(relic => InventoryItemMatch.ContainsById(rule.Relics, relic)).ToList();

            if (rule.Mode == InventoryConditionMode.Count && rule.FilterByRarity)
                relics = relics.Where(relic => relic.Rarity == rule.Rarity).ToList();

            return relics;
        }

        private static List<KeepsakeDataSO> CollectKeepsakes(PlayerInventory inventory, InventoryConditionRule rule)
        {
            // Only equipped keepsakes are considered, and no rarity filter is applied to them.
            var keepsakes = inventory.KeepsakeInventory?.EquippedKeepsakes?
                .Where(keepsake => keepsake != null)
                .ToList() ?? new List<KeepsakeDataSO>();

            if (rule.Keepsakes != null && rule.Keepsakes.Count > 0)
                keepsakes = keepsakes.Where(keepsake => InventoryItemMatch.ContainsById(rule.Keepsakes, keepsake)).ToList();

            return keepsakes;
        }

        private static List<AffixesDataSO> CollectAffixes(PlayerInventory inventory, InventoryConditionRule rule)
        {
            if (inventory.WeaponInventory?.CurrentStatus == null)
                return new List<AffixesDataSO>();

            var affixes = new List<AffixesDataSO>();
            // Affixes are gathered from each weapon slot's runtime random affixes, skipping slots
            // outside the rule's scope.
            foreach (var (weaponType, weaponStatus) in inventory.WeaponInventory.CurrentStatus)
            {
                if (!IsWeaponInScope(weaponType, rule.AffixWeaponScope))
                    continue;

                if (weaponStatus?.RuntimeRandomAffixes != null)
                {
                    affixes.AddRange(weaponStatus.RuntimeRandomAffixes
                        .Where(instance => instance)
                        .Select(instance => instance.Data)
                        .Where(affix => affix != null));
                }
            }

            // The id filter runs after gathering from all slots in scope, so the same affix on two
            // weapons is counted twice.
            if (rule.Affixes != null && rule.Affixes.Count > 0)
                affixes = affixes.Where(affix => InventoryItemMatch.ContainsById(rule.Affixes, affix)).ToList();

            if (rule.Mode == InventoryConditionMode.Count && rule.FilterByRarity)
                affixes = affixes.Where(affix => affix.Rarity == rule.Rarity).ToList();

            return affixes;
        }

        private static bool IsWeaponInScope(WeaponType weaponType, WeaponSlotScope scope)
        {
            // Any scope other than Primary or Secondary accepts every weapon slot.
            return scope switch
            {
                WeaponSlotScope.Primary => weaponType == WeaponType.Primary,
                WeaponSlotScope.Secondary => weaponType == WeaponType.Secondary,
                _ => true
            };
        }

        private static List<TalentDataSO> CollectOwnedTalents(PlayerInventory inventory, InventoryConditionRule rule)
        {
            if (inventory.TalentInventory?.CurrentTalentStatus == null)
                return new List<TalentDataSO>();

            // A talent counts as owned only when its status exists and has at least one stack.
            var talents = inventory.TalentInventory.CurrentTalentStatus
                .Where(pair => pair.Key != null && pair.Value is { Stacks: > 0 })
                .Select(pair => pair.Key)
                .ToList();

            if (rule.Talents != null && rule.Talents.Count > 0)
                talents = talents.Where(talent => InventoryItemMatch.ContainsById(rule.Talents, talent)).ToList();

            return talents;
        }

        private static int CountTalentStacks(PlayerInventory inventory, InventoryConditionRule rule)
        {
            if (inventory.TalentInventory?.CurrentTalentStatus == null)
                return 0;

            // Stacks of the matching talents are summed, with negative stacks clamped to 0; for
            // example, stacks of 2, 3 and -1 give 5. An empty or null talent list counts every
            // talent.
            return inventory.TalentInventory.CurrentTalentStatus
                .Where(pair => pair.Key != null && pair.Value != null)
                .Where(pair => rule.Talents == null || rule.Talents.Count == 0 || InventoryItemMatch.ContainsById(rule.Talents, pair.Key))
                .Sum(pair => Mathf.Max(0, pair.Value.Stacks));
        }
    }
}
