/*
 * Turns match-history data into display strings for the history UI. Every label goes through L,
 * while difficulty, class and run-mode names use their own tables on the shared text config. Each
 * lookup falls back to the raw key or enum name when the config, table or entry is missing, so a
 * gap shows its key rather than nothing. Null records give "-" or a no-data line instead of
 * throwing. Dates use a culture resolved from a language code, while numbers inside interpolated
 * strings follow the current culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DALROVO.POBUtilities;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;

namespace DALROVO
{
    public static class MatchHistoryTextBuilder
    {
        /// <summary>
        /// This is read on every use rather than cached, so each lookup goes through whatever
        /// POBAssets.TextConfig returns at that moment.
        /// </summary>
        private static TextConfig textConfig => POBAssets.TextConfig;

        public static CultureInfo ResolveCulture(string languageCode)
        {
            // A blank or null code gives the invariant culture. So does a code the runtime cannot
            // resolve, which also logs a warning.
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                return CultureInfo.InvariantCulture;
            }

            try
            {
                return new CultureInfo(languageCode);
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[MatchHistoryTextBuilder] Invalid language code '{languageCode}': {ex.Message}");
                return CultureInfo.InvariantCulture;
            }
        }

        public static string BuildSummary(MatchHistorySummary summary)
        {
            if (summary == null)
            {
                return string.Empty;
            }

            // Six lines are joined by newlines. The clear rate uses P0, so 0.456 is multiplied by
            // 100 and rounded to 46, with the culture's percent sign.
            return string.Join("\n", new[]
            {
                $"{L("MatchHistoryTotalMatches")}: {summary.TotalMatches}",
                $"{L("Clear")}: {summary.TotalClears} | {L("MatchHistoryResultTower")}: {summary.TotalTower}",
                $"{L("MatchHistoryDeaths")}: {summary.TotalDeaths} | {L("Endless")}: {summary.TotalEndless}",
                $"{L("MatchHistoryClearRate")}: {summary.ClearRate:P0}",
                $"{L("TotalKills")}: {summary.TotalKills}",
                $"{L("TotalTime")}: " + FormatDuration(summary.TotalPlayTime),
            });
        }

        [Obsolete("No longer used in production code")]
        public static IReadOnlyList<string> BuildCompactDetailLines(MatchHistoryRecord record, string languageCode)
        {
            if (record == null)
            {
                return new[] { L("MatchHistoryNoData") };
            }

            var difficulty = LocalizeDifficulty(record.DifficultyType);
            var result = GetResultText(record);
            // The killer is appended only for deaths that recorded a non-blank killer name.
            if (record.EndType == MatchEndType.Death && !string.IsNullOrWhiteSpace(record.Killer))
            {
                result += $" ({record.Killer})";
            }

            // This follows the same rule as FormatDifficulty: a positive amount adds " +N", and
            // zero or less shows the name alone.
            var difficultyText = record.DifficultyAmount > 0 ? $"{difficulty} +{record.DifficultyAmount}" : difficulty;
            var lines = new List<string>(9)
            {
                L("MatchHistoryTime") + ": " + FormatRecordTime(record.RecordTime, languageCode),
                L("MatchHistorySeed") + ": " + DashIfEmpty(record.Seed),
                L("MatchHistoryResult") + ": " + result + " | " + L("Difficulty") + ": " + difficultyText,
                L("BattleTime") + ": " + FormatDuration(record.BattleTime) + " | " + L("TotalTime") + ": " + FormatDuration(record.TotalTime),
                $"{L("TotalKills")}: {record.RoundKills} | {L("MatchHistoryRooms")}: {record.TotalRoomCount}",
                $"{L("MatchHistoryDamageDealt")}: {record.TotalDamageDealt:N0} | {L("MatchHistoryDamageTaken")}: {record.TotalDamageTaken:N0}",
                $"{L("Class")}: {BuildClassText(record)} | {L("MatchHistoryHighestLevel")}: {record.HighestLevel}",
                $"{L("MatchHistoryWeapons")}: {record.WeaponIDs?.Count ?? 0} | {L("MatchHistoryCards")}: {record.CardIDs?.Count ?? 0}",
                L("MatchHistoryTopOut") + ": " + BuildTopSourceText(record.TopDamageSources) + " | " + L("MatchHistoryTopIn") + ": " + BuildTopSourceText(record.TopIncomingSources),
            };

            return lines;
        }

        public static string BuildListStats(MatchHistoryRecord record)
        {
            if (record == null)
            {
                return "-";
            }

            // For 12 kills and 185 seconds this gives the kills label, then ": 12 | 03:05".
            return $"{L("TotalKills")}: {record.RoundKills} | {FormatDuration(record.TotalTime)}";
        }

        public static string FormatRecordTime(DateTime time, string languageCode = null)
        {
            // Only a null code falls back to the Dialogue System's current language. An empty
            // string reaches ResolveCulture and gives the invariant culture. "g" is the culture's
            // short date plus short time pattern.
            var culture = ResolveCulture(languageCode ?? Localization.Language);
            return time.ToString("g", culture);
        }

        public static string GetResultText(MatchHistoryRecord record)
        {
            if (record == null)
            {
                return "-";
            }

            // End types not listed here show their enum name, unlocalized.
            return record.EndType switch
            {
                MatchEndType.Clear => L("Clear"),
                MatchEndType.Death => L("MatchHistoryResultDeath"),
                MatchEndType.Tower => L("MatchHistoryResultTower"),
                MatchEndType.Endless => L("Endless"),
                _ => record.EndType.ToString(),
            };
        }

        public static string FormatDuration(float seconds)
        {
            // Fractions are truncated and negatives clamp to zero. Minutes are not split into
            // hours, so 3725.9 seconds gives 62:05, and past 99 minutes the minute part grows
            // beyond two digits.
            var totalSeconds = Math.Max(0, (int)seconds);
            var minutes = totalSeconds / 60;
            var secs = totalSeconds % 60;
            return $"{minutes:D2}:{secs:D2}";
        }

        public static string BuildClassText(MatchHistoryRecord record)
        {
            if (record == null || string.IsNullOrWhiteSpace(record.PlayerClassType))
            {
                return "-";
            }

            if (!textConfig || !textConfig.ClassTable)
            {
                return $"{record.PlayerClassType} {FormatClassTierForDisplay(record.PlayerClassTier)}";
            }

            var localized = textConfig.ClassTable.GetText(record.PlayerClassType);
            // An empty lookup, or one that just echoes the key, leaves the raw class id.
            if (string.IsNullOrWhiteSpace(localized) || localized == record.PlayerClassType)
            {
                localized = record.PlayerClassType;
            }

            return $"{localized} {FormatClassTierForDisplay(record.PlayerClassTier)}";
        }

        public static string FormatClassTierForDisplay(int tier)
        {
            // A defined ClassTier value prints its enum name. Any other integer prints as "T" plus
            // the number, so an undefined 7 becomes "T7".
            if (!Enum.IsDefined(typeof(ClassTier), tier))
            {
                return $"T{tier}";
            }

            return ((ClassTier)tier).ToString();
        }

        public static string FormatDifficulty(DifficultyType difficultyType, int amount)
        {
            var name = LocalizeDifficulty(difficultyType);
            if (amount <= 0)
            {
                return name;
            }

            return $"{name} +{amount}";
        }

        public static string LocalizeDifficulty(DifficultyType difficultyType)
        {
            if (!textConfig || !textConfig.DifficultyName)
            {
                return difficultyType.ToString();
            }

            var localized = textConfig.DifficultyName.GetText(difficultyType.ToString());
            return !string.IsNullOrWhiteSpace(localized) ? localized : difficultyType.ToString();
        }

        public static string LocalizeRunMode(GameRunMode runMode)
        {
            // The basic mode has no label, so callers get an empty string for it.
            if (runMode == GameRunMode.Basic)
            {
                return string.Empty;
            }

            if (textConfig && textConfig.DifficultyName)
            {
                var localized = textConfig.DifficultyName.GetText(runMode.ToString());
                // A result equal to the key counts as missing here, so L then tries the UIContent
                // table. L itself falls back to the key.
                if (!string.IsNullOrWhiteSpace(localized) && localized != runMode.ToString())
                {
                    return localized;
                }
            }

            return L(runMode.ToString());
        }

        public static string BuildSpentResourceLine(IReadOnlyDictionary<ResourceType, int> resources)
        {
            if (resources == null)
            {
                return null;
            }

            // Only positive amounts are kept. Null input, or input with no positive amount,
            // returns null rather than a label with nothing after it, and JoinSections then drops
            // it.
            var validResources = new Dictionary<ResourceType, int>();
            foreach (var pair in resources)
            {
                if (pair.Value > 0)
                {
                    validResources[pair.Key] = pair.Value;
                }
            }

            if (validResources.Count == 0)
            {
                return null;
            }

            // Without a text config, each resource becomes a TextMeshPro sprite tag followed by
            // its amount, and the entries are joined with spaces.
            var spentText = textConfig != null
                ? validResources.ResourceString()
                : string.Join(" ", validResources.Select(pair => $"<sprite name={pair.Key}> {pair.Value}"));
            return L("MatchHistoryResourceSpent") + ": " + spentText;
        }

        public static string JoinSections(params string[] sections)
        {
            if (sections == null || sections.Length == 0)
            {
                return string.Empty;
            }

            // Null or whitespace sections are dropped and trailing whitespace is trimmed. So
            // ("A\n", null, "B") gives "A\n\nB".
            var validSections = sections
                .Where(section => !string.IsNullOrWhiteSpace(section))
                .Select(section => section.TrimEnd())
                .ToArray();

            return validSections.Length > 0 ? string.Join("\n\n", validSections) : string.Empty;
        }

        private static string BuildTopSourceText(List<MatchHistoryDamageSourceSnapshot> sources)
        {
            // Only the first entry is shown, as its name plus damage with thousands grouping, such
            // as "Name (12,345)". A missing list, an empty list or a null first entry gives "-".
            if (sources == null || sources.Count == 0 || sources[0] == null)
            {
                return "-";
            }

            var source = sources[0];
            var sourceName = string.IsNullOrWhiteSpace(source.SourceName) ? "-" : source.SourceName;
            return $"{sourceName} ({source.TotalDamage:N0})";
        }

        private static string L(string key)
        {
            // When the config, the UIContent table or the entry is missing, the key itself is
            // returned, so the key shows on screen instead of an empty label.
            if (!textConfig || !textConfig.UIContent)
            {
                return key;
            }

            var text = textConfig.UIContent.GetText(key);
            return !string.IsNullOrWhiteSpace(text) ? text : key;
        }

        private static string DashIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }
    }
}
