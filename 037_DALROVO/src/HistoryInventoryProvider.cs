/*
 * Adapts a single saved MatchHistoryRecord to the IInventoryDataProvider shape, so inventory
 * screens can show a finished match the same way as live data. Every getter reads the record held
 * in the readonly field. It resolves stored ids against the loaded asset catalogs (weapons, mods,
 * cards, relics, buffs, keepsakes), and entries whose id does not resolve are dropped. The stats
 * and match-info getters build localized, multi-line strings from the same record. No method
 * writes to the record, so calls may come in any order and repeat with the same results, unless
 * the asset catalogs change between calls.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DALROVO.ItemData;
using DALROVO.CoreSystem;
using DALROVO.BuffSystem;
using static DALROVO.CoreSystem.KeepsakeInventory;
using DALROVO.POBUtilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class HistoryInventoryProvider : IInventoryDataProvider
    {
        /// <summary>
        /// The snapshot everything is read from; the constructor guarantees it is non-null, so the
        /// getters only null-check the record's inner collections.
        /// </summary>
        private readonly MatchHistoryRecord _record;

        public HistoryInventoryProvider(MatchHistoryRecord record)
        {
            _record = record ?? throw new System.ArgumentNullException(nameof(record));
        }

        public bool IsReadOnly => true;
        /// <summary>
        /// Accessors do nothing: the record cannot change, so subscribers are never stored and
        /// never notified.
        /// </summary>
        public event System.Action KeepsakeSnapshotChanged { add { } remove { } }

        /// <summary>
        /// The first list that is non-null and non-empty wins; the second list is consulted only
        /// when the first is absent or empty, and both are never merged.
        /// </summary>
        public IReadOnlyList<WeaponDisplayData> GetWeapons()
        {
            if (_record.WeaponDataSnapshots != null && _record.WeaponDataSnapshots.Count > 0)
                return BuildFromWeaponDataSnapshots(_record.WeaponDataSnapshots);

            if (_record.WeaponSnapshots != null && _record.WeaponSnapshots.Count > 0)
                return BuildFromLegacySnapshots(_record.WeaponSnapshots);

            return System.Array.Empty<WeaponDisplayData>();
        }

        public IReadOnlyList<CardSeriesDisplayData> GetCardsBySeries()
        {
            // Groups follow the order of CardSeriesSnapshots; a series with no owned cards still
            // appears with an empty card list, and cards whose series has no snapshot entry are
            // left out.
            if (_record.CardSeriesSnapshots == null) return System.Array.Empty<CardSeriesDisplayData>();

            var cardsBySeries = GroupCardIdsBySeries();
            var result = new List<CardSeriesDisplayData>();

            foreach (var seriesSnapshot in _record.CardSeriesSnapshots)
            {
                var group = new CardSeriesDisplayData
                {
                    Series = seriesSnapshot.Series,
                    CurrentSynergy = seriesSnapshot.Synergy,
                    Cards = new List<CardDisplayItem>()
                };

                if (cardsBySeries.TryGetValue(seriesSnapshot.Series, out var cards))
                    group.Cards = cards;

                result.Add(group);
            }

            return result;
        }

        public IReadOnlyList<InventoryRelicSnapshot> GetRelics()
        {
            if (_record.RelicSnapshots == null) return System.Array.Empty<InventoryRelicSnapshot>();

            var result = new List<InventoryRelicSnapshot>();
            // Declared outside the loop because TryGetRelic assigns it through out on each call;
            // only a successful lookup with a non-null result is used.
            RelicDataSO relicData = null;
            foreach (var relicSnapshot in _record.RelicSnapshots)
            {
                if (relicSnapshot == null || string.IsNullOrEmpty(relicSnapshot.RelicId) || relicSnapshot.Count <= 0)
                    continue;

                // When RelicConfig itself is null the conditional access yields null, the
                // comparison with true fails, and the relic is skipped.
                if (POBAssets.RelicConfig?.TryGetRelic(relicSnapshot.RelicId, out relicData) == true && relicData != null)
                {
                    result.Add(new InventoryRelicSnapshot
                    {
                        Data = relicData,
                        Count = relicSnapshot.Count
                    });
                }
            }
            return result;
        }

        public IReadOnlyList<BuffDisplayData> GetActiveBuffs()
        {
            if (_record.BuffSnapshots == null) return System.Array.Empty<BuffDisplayData>();

            var result = new List<BuffDisplayData>();

            foreach (BuffHandlerSaveData buffSnapshot in _record.BuffSnapshots)
            {
                // A buff is shown only if its type is known, its category is not Neutral and it
                // has an icon.
                if (!POBAssets.BuffByType.TryGetValue(buffSnapshot.BuffType, out BuffData buffData)) continue;
                if (buffData.BuffCategoryType == BuffCategoryType.Neutral) continue;
                if (buffData.BuffIcon == null) continue;

                // Stacks are the sum over all sources, e.g. sources {A: 2, B: 3} give 5; a null
                // source map gives 0 and the buff is skipped.
                int stacks = buffSnapshot.CurrentSourceStacks?.Values.Sum() ?? 0;
                if (stacks <= 0) continue;

                result.Add(new BuffDisplayData
                {
                    BuffType = buffSnapshot.BuffType,
                    BuffData = buffData,
                    Stacks = stacks
                });
            }

            return result;
        }
        
        public string GetClassType() => _record.PlayerClassType ?? string.Empty;
        public int GetClassTier() => _record.PlayerClassTier;

        public IReadOnlyList<InventoryKeepsakeDisplayData> GetKeepsakes()
        {
            // Reuses the snapshot parse so both getters agree; entries whose keepsake data did not
            // resolve are filtered out here but kept in the snapshot itself.
            EquippedKeepsakeDisplaySnapshot snapshot = GetKeepsakeSnapshot();
            if (snapshot.Entries.Count == 0) return System.Array.Empty<InventoryKeepsakeDisplayData>();

            return snapshot.Entries
                .Where(entry => entry.Data != null)
                .Select(entry => new InventoryKeepsakeDisplayData
                {
                    Id = entry.Id,
                    Data = entry.Data,
                    Actor = entry.Actor,
                    GroupKey = entry.GroupKey,
                    IsCurrent = entry.IsCurrent
                })
                .ToList();
        }

        public EquippedKeepsakeDisplaySnapshot GetKeepsakeSnapshot()
        {
            // A null or empty id string yields an empty snapshot with zero counts rather than
            // null.
            if (string.IsNullOrEmpty(_record.EquippedKeepsake))
            {
                return new EquippedKeepsakeDisplaySnapshot(
                    System.Array.Empty<EquippedKeepsakeDisplayEntry>(),
                    0,
                    0,
                    false,
                    string.Empty);
            }

            // The field may hold several ids joined by commas: e.g. "a, b,,c" splits to "a", " b",
            // "c", trims to "a", "b", "c", and each becomes an entry in that order, even when its
            // data lookup returns null.
            var entries = _record.EquippedKeepsake
                .Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(id => id.Trim())
                .Where(id => !string.IsNullOrEmpty(id))
                .Select(id =>
                {
                    KeepsakeDataSO data = POBAssetsUtilities.GetItemData<KeepsakeDataSO>(id);
                    return new EquippedKeepsakeDisplayEntry(id, data, string.Empty, string.Empty, false);
                })
                .ToList();

            // The first count is the number of parsed entries; the remaining fields are fixed
            // because a record stores no actor, group or current-selection data.
            return new EquippedKeepsakeDisplaySnapshot(entries, entries.Count, 0, false, string.Empty);
        }

        /// <summary>
        /// Returns the raw stored string, which may contain several comma-separated ids.
        /// </summary>
        public string GetKeepsakeId() => _record.EquippedKeepsake;

        public Sprite GetKeepsakeIcon()
        {
            IReadOnlyList<InventoryKeepsakeDisplayData> keepsakes = GetKeepsakes();
            // Uses the first keepsake with resolved data, so any unresolved ids before it are
            // passed over; with none, the icon is null.
            return keepsakes.Count > 0 ? keepsakes[0].Data.Icon : null;
        }

        public string GetStatsText()
        {
            // Two layouts: a per-stat list when stat snapshots exist, otherwise a short damage
            // summary built from the record's totals.
            if (_record.PlayerStatSnapshots != null && _record.PlayerStatSnapshots.Count > 0)
            {
                TextConfig textConfig = POBAssets.TextConfig;
                StringBuilder snapshotSb = new StringBuilder();
                foreach (var (type, value) in _record.PlayerStatSnapshots)
                {
                    // This stat is never listed.
                    if (type == StatType.MovementVectorPercent) continue;

                    float displayValue = value;
                    // The localized name is trimmed; when the lookup returns null the enum name is
                    // shown instead.
                    string displayName = LocalizationUtilities.GetText(textConfig?.StatsTable, type.ToString())?.Trim() ?? type.ToString();
                    // Armor is shown one higher than its stored value, e.g. 2 becomes 3.
                    if (type == StatType.Armor) displayValue += 1f;

                    // Pool-like stats show current over maximum when a current value was stored,
                    // e.g. current 57.8 and max 100 give "57/100": the cast truncates the current
                    // value, while F0 rounds the maximum.
                    if (type == StatType.Health
                        || type == StatType.Shield
                        || type == StatType.Poise
                        || type == StatType.BloodEnergy)
                    {
                        if (_record.PlayerStatCurrentSnapshots != null
                            && _record.PlayerStatCurrentSnapshots.TryGetValue(type, out float currentValue))
                        {
                            snapshotSb.AppendLine($"{displayName}:  {(int)currentValue}/{displayValue:F0}");
                        }
                        else
                        {
                            snapshotSb.AppendLine($"{displayName}:  {displayValue:F0}");
                        }
                    }
                    else if (type == StatType.AttackSpeedVectorPercent
                        && _record.PlayerStatCurrentSnapshots != null
                        && _record.PlayerStatCurrentSnapshots.TryGetValue(type, out float currentAttackSpeed))
                    {
                        snapshotSb.AppendLine($"{displayName}:  {FormatAttackSpeedSnapshot(currentAttackSpeed, displayValue)}");
                    }
                    else if (type == StatType.StaminaRecovery || type == StatType.ShieldDissolve)
                    {
                        snapshotSb.AppendLine($"{displayName}:  {displayValue}/S");
                    }
                    else
                    {
                        // Any stat whose enum name contains "Percent" is scaled by 100 and
                        // suffixed, e.g. 0.25 becomes "25%"; other stats print rounded, e.g. 12.6
                        // becomes "13".
                        string suffix = type.ToString().Contains("Percent") ? "%" : "";
                        snapshotSb.AppendLine($"{displayName}:  {displayValue * (type.ToString().Contains("Percent") ? 100f : 1f):F0}{suffix}");
                    }
                }
                return snapshotSb.ToString();
            }

            StringBuilder sb = new StringBuilder();
            // Fallback layout: dealt and taken always appear, poise damage only when positive,
            // then the max-hit line if one can be formatted.
            sb.AppendLine($"{L("MatchHistoryDamageDealt")}: {_record.TotalDamageDealt:F0}");
            sb.AppendLine($"{L("MatchHistoryDamageTaken")}: {_record.TotalDamageTaken:F0}");
            if (_record.TotalPoiseDamage > 0f) sb.AppendLine($"{L("MatchHistoryPoiseDamage")}: {_record.TotalPoiseDamage:F0}");
            AppendMaxHit(sb, _record.MaxHitSource, _record.MaxHitDamage);
            return sb.ToString();
        }

        private static string FormatAttackSpeedSnapshot(float currentValue, float maxValue)
        {
            // Both values are fractions, e.g. current 0.85 and max 1.2 give "85%/120%".
            return $"{currentValue * 100f:F0}%/{maxValue * 100f:F0}%";
        }

        public string GetMatchInfoText()
        {
            // Builds two sections, the run's setup and outcome in one and its totals in the other,
            // and hands both to JoinSections for the final text.
            StringBuilder flow = new StringBuilder();
            StringBuilder summary = new StringBuilder();

            // The Basic mode gets no run-mode line.
            if (_record.RunMode != GameRunMode.Basic)
                flow.AppendLine($"{L("MatchHistoryRunMode")}: {MatchHistoryTextBuilder.LocalizeRunMode(_record.RunMode)}");

            AppendWeeklyInfo(flow);
            flow.AppendLine($"{L("MatchHistoryResult")}: {MatchHistoryTextBuilder.GetResultText(_record)}");
            flow.AppendLine($"{L("Difficulty")}: {FormatDifficulty(_record.DifficultyType, _record.DifficultyAmount)}");
            // Seed and record time are optional; an empty seed or a default timestamp means the
            // line is left out.
            if (!string.IsNullOrEmpty(_record.Seed)) flow.AppendLine($"{L("MatchHistorySeed")}: {_record.Seed}");
            if (_record.RecordTime != default)
                flow.AppendLine($"{L("MatchHistoryTime")}: {MatchHistoryTextBuilder.FormatRecordTime(_record.RecordTime)}");

            summary.AppendLine($"{L("TotalTime")}: {MatchHistoryTextBuilder.FormatDuration(_record.TotalTime)}");
            summary.AppendLine($"{L("BattleTime")}: {MatchHistoryTextBuilder.FormatDuration(_record.BattleTime)}");
            summary.AppendLine($"{L("TotalKills")}: {_record.RoundKills}");
            summary.AppendLine($"{L("MatchHistoryDamageDealt")}: {_record.TotalDamageDealt:F0}");
            summary.AppendLine($"{L("MatchHistoryDamageTaken")}: {_record.TotalDamageTaken:F0}");
            if (_record.TotalPoiseDamage > 0f) summary.AppendLine($"{L("MatchHistoryPoiseDamage")}: {_record.TotalPoiseDamage:F0}");
            AppendMaxHit(summary, _record.MaxHitSource, _record.MaxHitDamage);
            // Outgoing and incoming sources each add at most one line, taken from the first entry
            // of their list.
            AppendTopSource(summary, "MatchHistoryTopOut", _record.TopDamageSources);
            AppendTopSource(summary, "MatchHistoryTopIn", _record.TopIncomingSources);
            AppendSpentResources(summary, _record.ResourceReduce);

            return MatchHistoryTextBuilder.JoinSections(flow.ToString(), summary.ToString());
        }

        // ===== 内部构建方法 =====

        private List<WeaponDisplayData> BuildFromWeaponDataSnapshots(List<SerializableWeaponDataStatus> snapshots)
        {
            // Ids that are empty or not loaded are skipped, so the result can be shorter than the
            // snapshot list.
            var result = new List<WeaponDisplayData>();

            foreach (SerializableWeaponDataStatus saveData in snapshots)
            {
                if (string.IsNullOrEmpty(saveData.WeaponID)) continue;
                if (!WeaponDataProvider.TryGetLoaded(saveData.WeaponID, out WeaponDataSO weaponData)) continue;

                result.Add(new WeaponDisplayData
                {
                    Data = weaponData,
                    Type = weaponData.WeaponType,
                    EnhancementLevel = saveData.EnhancementLevel,
                    Affixes = saveData.AffixesIDs?
                        .Select(idx =>
                        {
                            return WeaponModDataProvider.TryGetLoadedAffix(idx, out var affix) ? affix : null;
                        })
                        .Where(a => a != null)
                        .ToList() ?? new List<AffixesDataSO>(),
                    Forges = saveData.ForgeIDs?
                        .Select(fid => { return WeaponModDataProvider.TryGetLoadedForge(fid, out var forge) ? forge : null; })
                        .Where(f => f != null)
                        .ToList() ?? new List<WeaponForgeDataSO>(),
                    EnhanceMods = saveData.EnhanceMods?.ToList(),
                    ExtraAbilities = saveData.ExtraAbilityIDs?
                        .Select(id => POBAssetsUtilities.GetItemData<POBItemDataSO>(id))
                        .Where(a => a != null).ToList()
                });
            }

            return result;
        }

        private List<WeaponDisplayData> BuildFromLegacySnapshots(List<MatchHistoryWeaponSnapshot> snapshots)
        {
            // This older snapshot form fills only data, type, enhancement level and affixes, so
            // forges, mods and extra abilities are left at their defaults.
            var result = new List<WeaponDisplayData>();

            foreach (MatchHistoryWeaponSnapshot snapshot in snapshots)
            {
                if (string.IsNullOrEmpty(snapshot.WeaponId)) continue;
                if (!WeaponDataProvider.TryGetLoaded(snapshot.WeaponId, out WeaponDataSO weaponData)) continue;

                result.Add(new WeaponDisplayData
                {
                    Data = weaponData,
                    Type = weaponData.WeaponType,
                    EnhancementLevel = snapshot.EnhancementLevel,
                    Affixes = snapshot.AffixIds?
                        .Select(id => { return WeaponModDataProvider.TryGetLoadedAffix(id, out var affix) ? affix : null; })
                        .Where(a => a != null).ToList() ?? new List<AffixesDataSO>()
                });
            }

            return result;
        }

        private Dictionary<ItemSeries, List<CardDisplayItem>> GroupCardIdsBySeries()
        {
            var result = new Dictionary<ItemSeries, List<CardDisplayItem>>();
            if (_record.CardIDs == null) return result;

            // Duplicate ids count as stacks: e.g. ["x", "x", "y"] gives x = 2 and y = 1, and empty
            // ids are ignored.
            var stackByCardId = new Dictionary<string, int>();
            foreach (string cardId in _record.CardIDs)
            {
                if (string.IsNullOrEmpty(cardId)) continue;
                stackByCardId.TryGetValue(cardId, out int stacks);
                stackByCardId[cardId] = stacks + 1;
            }

            foreach (var (cardId, stacks) in stackByCardId)
            {
                // Cards whose data cannot be found are dropped after counting, so they appear in
                // no series.
                CardDataSO cardData = POBAssetsUtilities.GetItemData<CardDataSO>(cardId);
                if (cardData == null) continue;

                // Creates each series list on first use; insertion order follows the order ids
                // were first counted.
                if (!result.TryGetValue(cardData.ItemSeries, out var list))
                {
                    list = new List<CardDisplayItem>();
                    result[cardData.ItemSeries] = list;
                }

                list.Add(new CardDisplayItem { Data = cardData, Count = stacks });
            }

            return result;
        }

        /// <summary>
        /// Looks up a UI text key and shows the key itself when the result is null, empty or
        /// whitespace, so a missing translation never leaves a blank label.
        /// </summary>
        private static string L(string key)
        {
            string value = LocalizationUtilities.GetText(POBAssets.TextConfig?.UIContent, key);
            return string.IsNullOrWhiteSpace(value) ? key : value;
        }

        /// <summary>
        /// Same fallback rule as L, but against the difficulty-name table.
        /// </summary>
        private static string LDifficultyName(string key)
        {
            string value = LocalizationUtilities.GetText(POBAssets.TextConfig?.DifficultyName, key);
            return string.IsNullOrWhiteSpace(value) ? key : value;
        }

        /// <summary>
        /// Same fallback rule as L, but against the difficulty-description table.
        /// </summary>
        private static string LDifficultyDes(string key)
        {
            string value = LocalizationUtilities.GetText(POBAssets.TextConfig?.DifficultyDes, key);
            return string.IsNullOrWhiteSpace(value) ? key : value;
        }

        private static string FormatDifficulty(DifficultyType type, int amount)
        {
            return MatchHistoryTextBuilder.FormatDifficulty(type, amount);
        }

        private void AppendWeeklyInfo(StringBuilder sb)
        {
            // Adds lines only for weekly challenge runs; other modes get nothing from here.
            if (_record.RunMode != GameRunMode.WeeklyChallenge)
                return;

            if (!string.IsNullOrWhiteSpace(_record.WeeklySeed))
                sb.AppendLine(FormatValueLine("Weekly_Seed", _record.WeeklySeed));

            // Prefers the competitive board key and falls back to the weekly leaderboard name; if
            // both are blank no line is written.
            string boardKey = !string.IsNullOrWhiteSpace(_record.CompetitiveBoardKey)
                ? _record.CompetitiveBoardKey
                : _record.WeeklyLeaderboardName;
            if (!string.IsNullOrWhiteSpace(boardKey))
                sb.AppendLine($"{L("LeaderBoards")}: {boardKey}");

            // The rules header is written only when at least one rule snapshot exists.
            if (_record.WeeklyRuleSnapshots == null || _record.WeeklyRuleSnapshots.Count <= 0)
                return;

            sb.AppendLine(L("Weekly_Rules"));
            foreach (MatchHistoryWeeklyRuleSnapshot rule in _record.WeeklyRuleSnapshots)
            {
                if (rule == null) continue;
                // A rule with no name key, or whose name resolves to blank, is labelled with its
                // enum name; the description is appended after a colon only when it resolves to
                // non-blank text.
                string name = string.IsNullOrWhiteSpace(rule.NameKey)
                    ? rule.RuleType.ToString()
                    : LDifficultyName(rule.NameKey);
                if (string.IsNullOrWhiteSpace(name))
                    name = rule.RuleType.ToString();

                string des = string.IsNullOrWhiteSpace(rule.DescriptionKey)
                    ? string.Empty
                    : LDifficultyDes(rule.DescriptionKey);

                sb.AppendLine(string.IsNullOrWhiteSpace(des)
                    ? $"- {name}"
                    : $"- {name}: {des}");
            }
        }

        private static void AppendTopSource(StringBuilder sb, string labelKey, List<MatchHistoryDamageSourceSnapshot> sources)
        {
            // Only the first entry is reported, and only when it exists, is non-null and resolves
            // to a non-blank display name.
            if (sources == null || sources.Count == 0 || sources[0] == null)
                return;

            MatchHistoryDamageSourceSnapshot source = sources[0];
            string displayName = MatchHistorySourceDisplayUtility.ResolveDisplayName(source);
            if (string.IsNullOrWhiteSpace(displayName))
                return;

            sb.AppendLine($"{L(labelKey)}: {displayName} ({source.TotalDamage:F0})");
        }

        private static void AppendSpentResources(StringBuilder sb, IReadOnlyDictionary<ResourceType, int> resources)
        {
            // The builder decides the wording; a blank result means nothing is appended.
            string line = MatchHistoryTextBuilder.BuildSpentResourceLine(resources);
            if (!string.IsNullOrWhiteSpace(line))
                sb.AppendLine(line);
        }

        private static void AppendMaxHit(StringBuilder sb, string storedSourceName, float damage)
        {
            // A blank result from the formatter means no max-hit line is written.
            string maxHitText = MatchHistorySourceDisplayUtility.FormatMaxHit(storedSourceName, damage);
            if (string.IsNullOrWhiteSpace(maxHitText))
                return;

            sb.AppendLine($"{L("MatchHistoryMaxHit")}: {maxHitText}");
        }

        private static string DashIfEmpty(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? "-" : value;
        }

        private static string FormatValueLine(string key, string value)
        {
            string format = L(key);
            // A localized text containing "{0}" is used as a template, e.g. "Seed {0}" with "A1"
            // gives "Seed A1"; otherwise the value follows the label after a colon.
            return format.Contains("{0}") ? string.Format(format, value) : $"{format}: {value}";
        }
    }
}
