/*
 * Builds rich-text strings for weapon, affix and forge catalog entries. Names and descriptions
 * come from localization tables in TextConfig, and colors come from its rarity map. Weapon and
 * forge tooltips are assembled in one shared StringBuilder, which each of those methods clears
 * first, and the finished text can optionally be run through term highlighting. Modifier lists are
 * grouped by stat type and handed to the shared modifier formatter. Forge entries also get the
 * reveal and sort rules used by the collection view.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using DALROVO;
using DALROVO.ItemData;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Shared text layout for catalog entries. Keeping these strings in one helper
    /// keeps every view on the same fonts and colors.
    /// </summary>
    public static class CollectionCatalogDisplayText
    {
        /// <summary>
        /// Reused by GetWeaponInfo and GetForgeText. Each clears it first and turns it into a
        /// string before returning, so its contents only last until the next such call.
        /// </summary>
        private static readonly StringBuilder Builder = new StringBuilder();
        /// <summary>
        /// Read on every access, so a TextConfig assigned later is picked up; most methods return
        /// empty text while it is null.
        /// </summary>
        private static TextConfig TextConfig => POBAssets.TextConfig;

        public static string GetWeaponInfo(WeaponCatalogEntry entry, bool parseTerms = false)
        {
            if (entry == null || TextConfig == null)
                return string.Empty;

            Builder.Clear();
            // The name line is shown at 150% size. It is followed by negative-flag lines, an 85%
            // description, then a blank line and the stats.
            Builder.AppendLine(
                $"<size=150%>{GetWeaponDisplayName(entry)}</size>");
            AppendNegativeText(Builder, entry.NegativeTypes);

            var description = StringUtilities.StringColor(
                TextConfig.WeaponDesTable,
                entry.ID,
                TextConfig.NextColor);
            if (!string.IsNullOrEmpty(description))
                Builder.AppendLine($"<size=85%>{description}</size>");

            var stats = FormatModifiers(entry.DisplayStatModifiers);
            if (!string.IsNullOrEmpty(stats))
            {
                Builder.AppendLine();
                Builder.AppendLine(stats);
            }

            // parseTerms defaults to false here, unlike in GetForgeText.
            return parseTerms
                ? LocalizationUtilities.ParseAndHighlightTerms(Builder.ToString())
                : Builder.ToString();
        }

        public static string GetWeaponDisplayName(WeaponCatalogEntry entry, int enhancementLevel = 0)
        {
            if (entry == null || TextConfig == null)
                return string.Empty;

            // Rarities missing from RarityImages fall back to white. With enhancementLevel 3 the
            // name gets " +3" in CurrentColor; zero or negative levels add nothing.
            Color rarityColor = TextConfig.RarityImages.TryGetValue(entry.Rarity, out var colorValue)
                ? colorValue
                : Color.white;
            string name = StringUtilities.StringColor(TextConfig.WeaponNameTable, entry.ID, rarityColor);
            if (enhancementLevel > 0)
                name += StringUtilities.StringColor($" +{enhancementLevel}", TextConfig.CurrentColor);

            return name;
        }

        public static string GetAffixText(AffixCatalogEntry entry)
        {
            if (entry == null || TextConfig == null)
                return string.Empty;

            Color rarityColor = TextConfig.RarityImages.TryGetValue(entry.Rarity, out var colorValue)
                ? colorValue
                : Color.white;
            string prefix = string.Empty;
            // Exclusive affixes get a bracket prefix made of the series name and the Unique text.
            // With WeaponSeries.None, only the Unique text appears inside the brackets.
            if (entry.AffixesType == AffixesType.Exclusive)
            {
                var primarySeries = entry.PrimarySeries;
                var seriesName = primarySeries == WeaponSeries.None
                    ? string.Empty
                    : LocalizationUtilities.GetText(TextConfig.WeaponSeriesTable, primarySeries.ToString());
                prefix = $"[{seriesName}{LocalizationUtilities.GetText(TextConfig.UIContent, "Unique")}] ";
            }

            // Stat modifiers, when present, take priority over the authored description. They are
            // formatted without line breaks and use the rarity color for stat names.
            var effect = entry.DisplayStatModifiers is { Count: > 0 }
                ? FormatModifiers(entry.DisplayStatModifiers, changeLine: false, statNameColor: rarityColor)
                : LocalizationUtilities.GetText(TextConfig.AffixesDesTable, entry.ID);

            // With no effect text, the prefix's trailing space is trimmed, so an exclusive affix
            // still shows its bracket label alone.
            return string.IsNullOrEmpty(effect)
                ? StringUtilities.StringColor(prefix.TrimEnd(), rarityColor)
                : StringUtilities.StringColor(prefix + effect, rarityColor);
        }

        public static string GetAffixName(AffixCatalogEntry entry)
        {
            if (entry == null || TextConfig == null)
                return string.Empty;

            Color rarityColor = TextConfig.RarityImages.TryGetValue(entry.Rarity, out var colorValue)
                ? colorValue
                : Color.white;
            string nameText = LocalizationUtilities.GetText(TextConfig.AffixesNameTable, entry.ID);
            // Falls back to the raw ID when no localized name exists.
            if (string.IsNullOrWhiteSpace(nameText))
                nameText = entry.ID;

            return StringUtilities.StringColor(nameText, rarityColor);
        }

        public static string GetForgeName(ForgeCatalogEntry entry)
        {
            if (entry == null)
                return string.Empty;

            // Keep generic starter forges unprefixed. A generated series entry such as
            // Akari_Forge_I is the weapon's specialized alternative, which makes
            // "Akari Forge I" a compact and unambiguous display name. Each component is
            // resolved through its own table; the weapon name is never guessed from the ID.
            var seriesName = entry.PrimarySeries != WeaponSeries.None && TextConfig != null && TextConfig.WeaponSeriesTable
                ? LocalizationUtilities.GetText(TextConfig.WeaponSeriesTable, entry.PrimarySeries.ToString())
                : null;
            // The word falls back to the literal "Forge" when the UIContent table is missing or
            // its lookup returns empty.
            string forgeWord = TextConfig != null && TextConfig.UIContent
                ? LocalizationUtilities.GetText(TextConfig.UIContent, "Forge")
                : null;
            if (string.IsNullOrEmpty(forgeWord))
                forgeWord = "Forge";

            // The number text is parsed from the ID. DesColor is passed only when a TextConfig
            // exists; otherwise the color is null.
            var numberText = WeaponForgeDataSO.TryParseForgeNumber(entry.ID);
            return WeaponForgeDataSO.ComposeForgeDisplayName(
                seriesName,
                forgeWord,
                numberText,
                TextConfig ? TextConfig.DesColor : (Color?)null);
        }

        /// <summary>
        /// Built-in catalog entries have no authored tooltip body, so negative flags and
        /// the numeric forge modifiers provide the mechanical summary. Authored ForgeDes
        /// text is appended rather than incorrectly substituting for those deterministic
        /// values, letting prose describe any helper or trigger side effect.
        /// </summary>
        public static string GetForgeText(ForgeCatalogEntry entry, bool parseTerms = true)
        {
            if (entry == null || TextConfig == null)
                return string.Empty;

            Builder.Clear();
            AppendNegativeText(Builder, entry.NegativeTypes);

            var statText = FormatModifiers(entry.DisplayStatModifiers);
            if (!string.IsNullOrEmpty(statText))
                Builder.AppendLine(statText);

            // Uses the CardDes table when ForgeDesTable is not assigned.
            string description = StringUtilities.StringColor(
                TextConfig.ForgeDesTable ? TextConfig.ForgeDesTable : TextConfig.CardDes,
                entry.ID,
                TextConfig.DesColor);
            if (!string.IsNullOrEmpty(description))
                Builder.AppendLine(description);

            // Returns null, not an empty string, when no negative flags, stats or description were
            // appended. The guard above returns an empty string instead.
            if (Builder.Length == 0)
                return null;

            return parseTerms
                ? LocalizationUtilities.ParseAndHighlightTerms(Builder.ToString())
                : Builder.ToString();
        }

        public static bool IsForgeRevealedInCollection(ForgeCatalogEntry entry, ISet<WeaponSeries> unlockedSeries)
        {
            if (entry == null)
                return false;

            // Generic forges are always shown. Series forges are shown only when at least one
            // applicable series is unlocked; a null set hides them.
            return entry.IsGeneric ||
                   (entry.ApplicableSeries != null &&
                    unlockedSeries != null &&
                    entry.ApplicableSeries.Any(unlockedSeries.Contains));
        }

        public static IEnumerable<ForgeCatalogEntry> SortForgesForCollection(
            IEnumerable<ForgeCatalogEntry> entries,
            IList<WeaponSeries> seriesOrder)
        {
            // Series absent from seriesOrder, or any series when seriesOrder is null, rank as
            // int.MaxValue and sort after all listed series.
            int GetSeriesRank(WeaponSeries series)
            {
                if (seriesOrder == null)
                    return int.MaxValue;

                int rank = seriesOrder.IndexOf(series);
                return rank >= 0 ? rank : int.MaxValue;
            }

            return (entries ?? System.Linq.Enumerable.Empty<ForgeCatalogEntry>())
                .Where(entry => entry != null)
                .OrderBy(entry => GetSeriesRank(entry.PrimarySeries))
                .ThenBy(entry => ParseForgeNumberRank(entry.ID))
                .ThenBy(entry => entry.Rarity)
                .ThenBy(entry => entry.ID, System.StringComparer.Ordinal);
        }

        /// <summary>
        /// Groups catalog values by StatType and renders them with the shared
        /// StatModifier formatter, so several values sharing one StatType are
        /// consolidated instead of overwriting each other.
        /// </summary>
        public static string FormatModifiers(
            IReadOnlyList<CatalogStatModifierEntry> displayModifiers,
            int stackMultiplier = 1,
            bool changeLine = true,
            bool withColor = true,
            int columns = 1,
            Color? statNameColor = null)
        {
            if (displayModifiers == null || displayModifiers.Count == 0)
                return string.Empty;

            var modifiersByStat = new Dictionary<global::StatType, List<DALROVO.ModifierSystem.StatModifier>>();
            foreach (var displayModifier in displayModifiers)
            {
                // Null entries are skipped; a list of only nulls yields an empty string.
                if (displayModifier == null)
                    continue;

                // All values of one StatType go into the same list. For example, two attack
                // entries become one list of two modifiers instead of the second replacing the
                // first.
                if (!modifiersByStat.TryGetValue(displayModifier.StatType, out var modifiers))
                {
                    modifiers = new List<DALROVO.ModifierSystem.StatModifier>();
                    modifiersByStat[displayModifier.StatType] = modifiers;
                }

                modifiers.Add(displayModifier.ToStatModifier());
            }

            return modifiersByStat.Count == 0
                ? string.Empty
                : StringUtilities.FormatModifierValue(
                    modifiersByStat,
                    stackMultiplier,
                    changeLine,
                    withColor,
                    columns,
                    statNameColor,
                    false);
        }

        private static void AppendNegativeText(StringBuilder builder, IEnumerable<ItemNegativeType> negativeTypes)
        {
            if (builder == null || negativeTypes == null || TextConfig == null)
                return;

            foreach (var negativeType in negativeTypes)
            {
                // Each negative flag's enum name is used as a key into UIContent and rendered in
                // DesColor, one line per flag.
                builder.AppendLine(StringUtilities.StringColor(
                    TextConfig.UIContent,
                    negativeType.ToString(),
                    TextConfig.DesColor));
            }
        }

        private static int ParseForgeNumberRank(string id)
        {
            // IDs whose number text is missing or not an integer rank as int.MaxValue, placing
            // them after numbered forges of the same series rank.
            return int.TryParse(WeaponForgeDataSO.TryParseForgeNumber(id), out var number)
                ? number
                : int.MaxValue;
        }
    }
}
