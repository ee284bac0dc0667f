/*
 * Picks weekly challenge rules from a config's rule slots, driven by a seed, and maps a saved
 * selection back to rule objects. Build validates slot and rule ids, builds a random root from the
 * seed and ProfileVersion, then walks the slots in order. For each slot it may roll an activation
 * chance, then draws distinct rules, each draw from a stream created for that slot index and pick
 * number. Each chosen rule carries two canonical byte payloads whose lists are sorted first.
 * ResolveRules looks entries up by id and revision and throws on any mismatch.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO
{
    public static class SelectedWeeklyRuleSetBuilder
    {
        /// <summary>
        /// Throws on a null config or a ProfileVersion of zero or less, before any slot is read.
        /// </summary>
        public static SelectedWeeklyRuleSet Build(WeeklyChallengeConfig config, uint seed)
        {
            if (config == null)
                throw new ArgumentNullException(nameof(config));
            if (config.ProfileVersion <= 0)
                throw new InvalidOperationException("Weekly ProfileVersion must be positive.");
            // A null RuleSlots counts as no slots. Copying to an array fixes each slot's index,
            // and that index becomes a stream coordinate.
            RuleSlot[] slots = config.RuleSlots?.ToArray() ?? Array.Empty<RuleSlot>();
            // Validation runs before any selection, so a bad id throws instead of yielding a
            // partial set.
            ValidateStableIds(slots);
            // ProfileVersion goes into the root with the seed, so both feed every stream created
            // from it.
            BlueprintRandomRoot root = new BlueprintRandomRoot(
                seed,
                "pob.blueprint",
                2,
                "weekly",
                config.ProfileVersion);
            List<SelectedWeeklyRule> selected = new List<SelectedWeeklyRule>();
            for (int slotIndex = 0; slotIndex < slots.Length; slotIndex++)
            {
                RuleSlot slot = slots[slotIndex];
                // Skipped slots still advance slotIndex, so the slots after them keep the same
                // coordinates.
                if (slot.Probability <= 0) continue;
                if (slot.CandidateRules.Count == 0) continue;
                // A Probability of 1 or more activates the slot with no roll. Otherwise the roll
                // uses pick coordinate 0, which the draws below never use because they start at 1.
                // With Probability 0.25 the slot is active only when the draw is below 0.25.
                if (slot.Probability < 1)
                {
                    Pcg32 activationRng = BlueprintRandomStreams.Create(
                        root,
                        BlueprintRandomDomain.WeeklyRule,
                        new BlueprintRandomCoordinate(0, slotIndex, 0));
                    if (activationRng.NextDouble01() >= slot.Probability)
                        continue;
                }
                // Nulls are dropped and candidates are sorted by ordinal RuleId, so a draw's
                // offset does not depend on the order of rules in the config.
                List<WeeklyChallengeRule> candidates = slot.CandidateRules
                    .Where(value => value != null)
                    .OrderBy(value => value.RuleId, StringComparer.Ordinal)
                    .ToList();
                // Quantity is clamped. A value of 0 or less still picks 1, and Quantity 5 with 3
                // candidates picks 3.
                int quantity = Math.Min(Math.Max(1, slot.Quantity), candidates.Count);
                for (int pick = 0; pick < quantity; pick++)
                {
                    Pcg32 rng = BlueprintRandomStreams.Create(
                        root,
                        BlueprintRandomDomain.WeeklyRule,
                        new BlueprintRandomCoordinate(0, slotIndex, pick + 1));
                    // The chosen rule is removed from the list, so a slot never picks the same
                    // rule twice. With 3 candidates and quantity 2, the first offset indexes 3
                    // rules and the second indexes the 2 that remain.
                    int offset = rng.NextInt(candidates.Count);
                    WeeklyChallengeRule rule = candidates[offset];
                    candidates.RemoveAt(offset);
                    selected.Add(new SelectedWeeklyRule(
                        slotIndex,
                        rule.RuleId,
                        rule.RuleRevision,
                        BuildFullPayload(slot, rule),
                        BuildGenerationPayload(slot, rule)));
                }
            }
            return SelectedWeeklyRuleSet.Create(1, selected);
        }

        /// <summary>
        /// Returns an empty list if either argument is null. The lookup spans every slot's
        /// candidates, so ToDictionary throws if a RuleId repeats across slots. Build's validation
        /// is not rerun here.
        /// </summary>
        public static IReadOnlyList<WeeklyChallengeRule> ResolveRules(
            WeeklyChallengeConfig config,
            SelectedWeeklyRuleSet selected)
        {
            if (config == null || selected == null)
                return Array.Empty<WeeklyChallengeRule>();
            Dictionary<string, WeeklyChallengeRule> candidates = config.RuleSlots
                .SelectMany(slot => slot.CandidateRules)
                .Where(rule => rule != null)
                .ToDictionary(rule => rule.RuleId, rule => rule, StringComparer.Ordinal);
            List<WeeklyChallengeRule> rules = new List<WeeklyChallengeRule>(selected.Entries.Count);
            foreach (SelectedWeeklyRule entry in selected.Entries)
            {
                // A changed revision is rejected just like a missing id. The result keeps the
                // order of selected.Entries.
                if (!candidates.TryGetValue(entry.RuleId, out WeeklyChallengeRule rule)
                    || rule.RuleRevision != entry.RuleRevision)
                    throw new InvalidOperationException($"Unknown weekly rule identity: {entry.RuleId}@{entry.RuleRevision}");
                rules.Add(rule);
            }
            return rules;
        }

        /// <summary>
        /// Slot ids must be unique within the config. Rule ids must be unique across all slots, not
        /// just within one, and every revision must be positive.
        /// </summary>
        private static void ValidateStableIds(IEnumerable<RuleSlot> slots)
        {
            HashSet<string> slotIds = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> ruleIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (RuleSlot slot in slots)
            {
                if (slot == null || string.IsNullOrWhiteSpace(slot.SlotId) || !slotIds.Add(slot.SlotId))
                    throw new InvalidOperationException("Weekly SlotId values must be non-empty and unique.");
                if (slot.CandidateRules == null)
                    throw new InvalidOperationException($"Weekly slot '{slot.SlotId}' has no candidate list.");
                foreach (WeeklyChallengeRule rule in slot.CandidateRules)
                {
                    if (rule == null || string.IsNullOrWhiteSpace(rule.RuleId) || rule.RuleRevision <= 0 || !ruleIds.Add(rule.RuleId))
                        throw new InvalidOperationException("Weekly RuleId values must be non-empty and globally unique with positive revisions.");
                }
            }
        }

        /// <summary>
        /// Holds only the slot id and the rule type, plus OverrideMaxSteps when the type is
        /// MaxStepsOverride and 0 otherwise. Edits to other rule fields leave these bytes
        /// unchanged.
        /// </summary>
        private static byte[] BuildGenerationPayload(RuleSlot slot, WeeklyChallengeRule rule)
        {
            BlueprintCanonicalWriter writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-WEEKLY-RULE-GENERATION-V1");
            writer.WriteString(slot.SlotId);
            writer.WriteInt32((int)rule.RuleType);
            writer.WriteInt32(rule.RuleType == WeeklyChallengeRuleType.MaxStepsOverride ? rule.OverrideMaxSteps : 0);
            return writer.ToArray();
        }

        /// <summary>
        /// Covers every rule field listed here. A null AdditionalAbilityReferences becomes an empty
        /// list through WriteStrings, and null or empty GUIDs are dropped.
        /// </summary>
        private static byte[] BuildFullPayload(RuleSlot slot, WeeklyChallengeRule rule)
        {
            BlueprintCanonicalWriter writer = new BlueprintCanonicalWriter();
            writer.WriteString("POB-WEEKLY-RULE-FULL-V1");
            writer.WriteString(slot.SlotId);
            writer.WriteInt32((int)rule.RuleType);
            writer.WriteInt32((int)rule.WeaponBanMode);
            WriteEnums(writer, rule.BannedWeaponSeries.Select(value => (int)value));
            writer.WriteInt32((int)rule.CardBanMode);
            WriteEnums(writer, rule.BannedCardSeries.Select(value => (int)value));
            writer.WriteString(rule.StartWeaponId);
            WriteStrings(writer, rule.StartCardIds);
            writer.WriteInt32(rule.OverrideMaxSteps);
            writer.WriteInt32((int)rule.FixedClassType);
            writer.WriteInt32((int)rule.FixedClassTier);
            writer.WriteInt32((int)rule.FixedDifficulty);
            WriteStrings(writer, rule.AdditionalAbilityReferences?
                .Select(value => value?.AssetGUID)
                .Where(value => !string.IsNullOrEmpty(value)));
            return writer.ToArray();
        }

        /// <summary>
        /// Writes a count, then the values in ascending order. A null sequence writes just 0, and
        /// [3, 1] writes 2, 1, 3.
        /// </summary>
        private static void WriteEnums(BlueprintCanonicalWriter writer, IEnumerable<int> values)
        {
            int[] sorted = (values ?? Array.Empty<int>()).OrderBy(value => value).ToArray();
            writer.WriteInt32(sorted.Length);
            foreach (int value in sorted)
                writer.WriteInt32(value);
        }

        /// <summary>
        /// Strings use ordinal order, so the bytes do not depend on culture settings.
        /// </summary>
        private static void WriteStrings(BlueprintCanonicalWriter writer, IEnumerable<string> values)
        {
            string[] sorted = (values ?? Array.Empty<string>())
                .OrderBy(value => value, StringComparer.Ordinal)
                .ToArray();
            writer.WriteInt32(sorted.Length);
            foreach (string value in sorted)
                writer.WriteString(value);
        }
    }
}
