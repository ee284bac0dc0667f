/*
 * Turns forge options and forged-stat inventories into display text. BuildOptionText converts an
 * option's rolled stats into a modifier batch and tries localized formatting with whole numbers,
 * falling back to plain formatting. It then frames that text with a title and description resolved
 * through the TextConfig singleton. BuildInventorySummary writes a header with count and pity,
 * then a totals block summed across all forged entries by stat and modifier type. After that comes
 * one line per entry showing its raw entries beside its plain-formatted batch.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;

namespace DALROVO
{
    public static class StatForgeTextUtility
    {
        public static string BuildOptionText(ForgeOption option)
        {
            var batch = StatForgeModifierBatchUtility.BuildModifierBatch(option.Rolled);
            // Localized formatting is tried first. If the config or its stats table is absent, or
            // the result is blank, plain formatting is used instead, and both paths round to whole
            // numbers.
            var text = TryFormatLocalized(batch, out var localizedText, true)
                ? localizedText
                : FormatPlainModifierBatch(batch, true);
            var title = ResolveDefinitionText(option.Def?.DisplayKey);
            var desc = ResolveDefinitionText(option.Def?.DescriptionKey);
            // With neither a title nor a description, the stat text is returned alone. Otherwise
            // the non-blank parts are joined one per line, in the order title, stats, description.
            if (string.IsNullOrWhiteSpace(title) && string.IsNullOrWhiteSpace(desc))
                return text;

            var lines = new List<string>();
            if (!string.IsNullOrWhiteSpace(title)) lines.Add(title);
            if (!string.IsNullOrWhiteSpace(text)) lines.Add(text);
            if (!string.IsNullOrWhiteSpace(desc)) lines.Add(desc);
            return string.Join("\n", lines);
        }

        public static string BuildInventorySummary(StatForgeInventory inv)
        {
            if (inv == null)
                return "[StatForge] Inventory missing.";

            var sb = new StringBuilder();
            sb.AppendLine($"StatForge Count={inv.Forged.Count}, Pity={inv.PityCounter}");
            if (inv.Forged.Count == 0)
            {
                sb.Append("No forged entries.");
                return sb.ToString();
            }

            sb.AppendLine("Totals:");
            // Totals sum Value per stat and mod type across every forged entry, so two flat
            // entries of 5 and 3 on one stat appear as a single +8.
            var totalBatch = BuildAggregatedModifierBatch(inv.Forged);
            var totalText = FormatPlainModifierBatch(totalBatch);
            sb.AppendLine(string.IsNullOrWhiteSpace(totalText) ? "none" : totalText);

            sb.AppendLine("Entries:");
            foreach (var f in inv.Forged)
            {
                // Null forged entries are skipped here but are still included in the Forged.Count
                // shown in the header.
                if (f == null)
                    continue;

                var defId = string.IsNullOrWhiteSpace(f.DefinitionId) ? "<missing id>" : f.DefinitionId;
                var batch = StatForgeModifierBatchUtility.BuildModifierBatch(f);
                var batchText = FormatPlainModifierBatch(batch);
                sb.AppendLine($"- {defId}: {FormatRawEntries(f)} | {(string.IsNullOrWhiteSpace(batchText) ? "no entries" : batchText)}");
            }

            // TrimEnd drops the trailing newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        private static bool TryFormatLocalized(
            Dictionary<StatType, List<StatModifier>> batch,
            out string text,
            bool wholeNumbers)
        {
            var config = ConfigInitSingleton<TextConfig>.Current;
            // The config is checked through its implicit bool conversion, and a missing stats
            // table also counts as unavailable.
            if (!config || config.StatsTable == null)
            {
                text = null;
                return false;
            }

            text = StringUtilities.FormatModifierValue(
                batch,
                1,
                true,
                true,
                1,
                default(UnityEngine.Color?),
                wholeNumbers);
            // Blank output returns false so the caller falls back to plain text, even though text
            // has been assigned.
            return !string.IsNullOrWhiteSpace(text);
        }

        private static string ResolveDefinitionText(string keyOrText)
        {
            if (string.IsNullOrWhiteSpace(keyOrText))
                return string.Empty;

            var config = ConfigInitSingleton<TextConfig>.Current;
            if (config && config.UIContent != null)
            {
                var localized = LocalizationUtilities.GetText(config.UIContent, keyOrText);
                // A lookup that returns the key itself is treated as a miss, and the input is
                // returned unchanged. Callers can therefore pass either a key or ready-made text.
                if (!string.IsNullOrWhiteSpace(localized) && localized != keyOrText)
                    return localized;
            }

            return keyOrText;
        }

        private static string FormatPlainModifierBatch(
            Dictionary<StatType, List<StatModifier>> batch,
            bool wholeNumbers = false)
        {
            if (batch == null || batch.Count == 0)
                return string.Empty;

            var lines = new List<string>();
            // Each stat becomes one line. Its modifiers are grouped by mod type with values
            // summed, so flat 2 and flat 3 give "+5 Stat", and a percent group follows after a
            // comma.
            foreach (var (statType, mods) in batch)
            {
                if (mods == null || mods.Count == 0)
                    continue;

                var grouped = mods.GroupBy(m => m.ModType)
                    .Select(group => $"{FormatPlainValue(statType, group.Sum(m => m.Value), group.Key, wholeNumbers)} {statType}");
                lines.Add(string.Join(", ", grouped));
            }

            return string.Join("\n", lines);
        }

        private static string FormatPlainValue(
            StatType statType,
            float value,
            StatModType modType,
            bool wholeNumbers = false)
        {
            // Percent form applies when the stat name contains "Percent" or the mod type is
            // PercentAdd or PercentMult. The value is read as a fraction, so 0.15 prints as "15%";
            // otherwise whole or compact float formatting is used.
            var formatted = statType.ToString().Contains("Percent") ||
                            modType == StatModType.PercentAdd || modType == StatModType.PercentMult
                ? $"{value * 100:F0}%"
                : wholeNumbers
                    ? StringUtilities.FormatWholeFloat(value)
                    : StringUtilities.FormatCompactFloat(value);

            // Only positive values get a plus sign. Negatives keep their own minus, and zero stays
            // bare.
            return value > 0 ? $"+{formatted}" : formatted;
        }

        private static string FormatRawEntries(ForgedStat forged)
        {
            if (forged?.Entries == null || forged.Entries.Count == 0)
                return "no entries";

            var entries = new List<string>();
            foreach (var entry in forged.Entries)
            {
                if (entry == null)
                    continue;
                // Raw values print with up to three decimals, so 0.12345 shows as 0.123.
                entries.Add($"{entry.StatType} {entry.ModType} {entry.Value:0.###}");
            }

            // If every entry was null, "no entries" is returned, the same as for an empty list.
            return entries.Count > 0 ? string.Join(", ", entries) : "no entries";
        }

        private static Dictionary<StatType, List<StatModifier>> BuildAggregatedModifierBatch(
            IEnumerable<ForgedStat> forgedStats)
        {
            // Nested dictionaries accumulate per stat, then per mod type. A missing mod type reads
            // as 0 from TryGetValue before the add.
            var aggregated = new Dictionary<StatType, Dictionary<StatModType, float>>();
            if (forgedStats == null)
                return new Dictionary<StatType, List<StatModifier>>();

            foreach (var forged in forgedStats)
            {
                if (forged?.Entries == null)
                    continue;

                foreach (var entry in forged.Entries)
                {
                    if (entry == null)
                        continue;

                    if (!aggregated.TryGetValue(entry.StatType, out var byType))
                    {
                        byType = new Dictionary<StatModType, float>();
                        aggregated[entry.StatType] = byType;
                    }

                    byType.TryGetValue(entry.ModType, out var currentValue);
                    byType[entry.ModType] = currentValue + entry.Value;
                }
            }

            var result = new Dictionary<StatType, List<StatModifier>>();
            // Each summed pair becomes one StatModifier built from (value, modType), giving the
            // same stat-to-list shape that FormatPlainModifierBatch consumes.
            foreach (var (statType, byType) in aggregated)
            {
                var modifiers = new List<StatModifier>();
                foreach (var (modType, value) in byType)
                    modifiers.Add(new StatModifier(value, modType));
                result[statType] = modifiers;
            }

            return result;
        }
    }
}
