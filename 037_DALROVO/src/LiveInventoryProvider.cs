/*
 * Builds read-only display data for an inventory screen straight from the live Player singleton:
 * weapons, cards grouped by series, relics, active buffs, class, keepsakes, a stats text block and
 * a run summary text. Each getter checks Player.Instance and the nested inventory parts it needs,
 * returning an empty list, empty string or zero instead of failing when any is missing. Keepsakes
 * differ from the other data because they can push changes: adding a listener to
 * KeepsakeSnapshotChanged binds to the current KeepsakeInventory's EquippedKeepsakesChanged event
 * and forwards it. That binding is re-checked on every snapshot read, and it is dropped when the
 * last listener leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// Provider backed by the running game, so every call rereads current state and nothing is
    /// cached between calls.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class LiveInventoryProvider : IInventoryDataProvider
    {
        /// <summary>
        /// The one KeepsakeInventory whose change event is hooked; null while nothing is hooked,
        /// which lets a clear or a rebind know whether there is a handler to detach.
        /// </summary>
        private KeepsakeInventory subscribedKeepsakeInventory;
        /// <summary>
        /// Private backing delegate for the public event, kept separate so the accessors can test
        /// it for null to see whether any listener is left.
        /// </summary>
        private event Action keepsakeSnapshotChanged;

        public bool IsReadOnly => false;

        /// <summary>
        /// The custom accessors tie the inventory subscription to listener count, so no handler
        /// stays on the inventory while nobody is listening.
        /// </summary>
        public event Action KeepsakeSnapshotChanged
        {
            add
            {
                // The handler is added before the refresh because the refresh only subscribes when
                // this delegate is non-null.
                keepsakeSnapshotChanged += value;
                RefreshKeepsakeSubscription();
            }
            remove
            {
                keepsakeSnapshotChanged -= value;
                // Only the removal of the last listener detaches from the inventory, and other
                // listeners keep it bound.
                if (keepsakeSnapshotChanged == null)
                {
                    ClearKeepsakeSubscription();
                }
            }
        }

        public IReadOnlyList<WeaponDisplayData> GetWeapons()
        {
            if (Player.Instance == null) return Array.Empty<WeaponDisplayData>();
            var inventory = Player.Instance.Inventory;
            // A missing inventory, weapon inventory or status map all give an empty result.
            if (inventory?.WeaponInventory?.CurrentStatus == null) return Array.Empty<WeaponDisplayData>();

            var result = new List<WeaponDisplayData>();

            // Each status with no WeaponData is skipped, so the list can be shorter than the
            // status map.
            foreach (var (_, status) in inventory.WeaponInventory.CurrentStatus)
            {
                if (status?.WeaponData == null) continue;
                // Affixes and Forges fall back to empty lists, but EnhanceMods and ExtraAbilities
                // stay null when the status has none; EnhanceMods flattens each stat key's
                // modifiers into serializable modifiers that carry that key.
                result.Add(new WeaponDisplayData
                {
                    Data = status.WeaponData,
                    Type = status.WeaponData.WeaponType,
                    EnhancementLevel = status.EnhancementLevel,
                    Affixes = (status.RuntimeRandomAffixes?
                        .Where(a => a?.Data != null)
                        .Select(a => a.Data)
                        .ToList() as List<AffixesDataSO>)
                        ?? new List<AffixesDataSO>(),
                    Forges = (status.AppliedForges?.ToList() as List<WeaponForgeDataSO>)
                             ?? new List<WeaponForgeDataSO>(),
                    EnhanceMods = (status.EnhanceMods?
                                      .SelectMany(kv => kv.Value?.Select(m => new SerializableStatModifier(kv.Key, m.ModType, m.Value, m.Order))
                                                         ?? Enumerable.Empty<SerializableStatModifier>())
                                      .ToList() as List<SerializableStatModifier>),
                    ExtraAbilities = (status.ExtraAbilities?.ToList() as List<POBItemDataSO>)
                });
            }
            return result;
        }

        public IReadOnlyList<CardSeriesDisplayData> GetCardsBySeries()
        {
            if (Player.Instance == null) return Array.Empty<CardSeriesDisplayData>();
            var cardInventory = Player.Instance.Inventory?.CardInventory;
            if (cardInventory?.CardStatus == null) return Array.Empty<CardSeriesDisplayData>();

            var result = new List<CardSeriesDisplayData>();

            // One CardSeriesDisplayData is added per series entry, even when that series holds no
            // cards.
            foreach (var (series, status) in cardInventory.CardStatus)
            {
                // Duplicate card assets are merged into counts; for example cards A, A, B give A
                // with count 2 and B with count 1.
                var countByCard = new Dictionary<CardDataSO, int>();
                foreach (var card in status.CardsData)
                {
                    if (card == null) continue;
                    countByCard.TryGetValue(card, out var count);
                    countByCard[card] = count + 1;
                }

                var cards = countByCard.Select(kv =>
                {
                    // blockInfo is read only when the lookup succeeds and reports IsBlocked, so
                    // for unblocked cards the source text is empty and the resolver is null.
                    bool isBlocked = cardInventory.TryGetCardAbilityBlockInfo(kv.Key, out var blockInfo) && blockInfo.IsBlocked;
                    return new CardDisplayItem
                    {
                        Data = kv.Key,
                        Count = kv.Value,
                        AbilityBlocked = isBlocked,
                        AbilityBlockSourceText = isBlocked ? blockInfo.SourceText : string.Empty,
                        AbilityBlockSourceTextResolver = isBlocked ? blockInfo.SourceTextResolver : null
                    };
                }).ToList();

                result.Add(new CardSeriesDisplayData
                {
                    Series = series,
                    Cards = cards,
                    CurrentSynergy = status.CurrentSynergy
                });
            }
            return result;
        }

        public IReadOnlyList<InventoryRelicSnapshot> GetRelics()
        {
            if (Player.Instance == null) return Array.Empty<InventoryRelicSnapshot>();
            var relics = Player.Instance.Inventory?.RelicInventory?.Relics;
            // Both a null relic list and an empty one return the shared empty array.
            if (relics == null || relics.Count == 0) return Array.Empty<InventoryRelicSnapshot>();
            // Null relics are dropped and equal relic assets merged into one snapshot with a
            // count; the result is sorted by rarity first, then by ID, which needs the cast to
            // POBItemDataSO.
            return relics
                .Where(relic => relic != null)
                .GroupBy(relic => relic)
                .Select(group => new InventoryRelicSnapshot
                {
                    Data = group.Key,
                    Count = group.Count()
                })
                .OrderBy(item => item.Data.Rarity)
                .ThenBy(item => ((POBItemDataSO)item.Data).ID)
                .ToList();
        }

        public IReadOnlyList<BuffDisplayData> GetActiveBuffs()
        {
            if (Player.Instance == null) return Array.Empty<BuffDisplayData>();
            // Buffs are read from the BuffReceiver core component, and without one there is
            // nothing to list.
            var buffReceiver = Player.Instance.Core.GetCoreComponent<BuffReceiver>();
            if (buffReceiver?.Buffs == null) return Array.Empty<BuffDisplayData>();

            var result = new List<BuffDisplayData>();
            // Buffs sit in a two-level dictionary, so both levels are walked and every handler
            // becomes a candidate.
            foreach (var innerDict in buffReceiver.Buffs.Values)
            {
                foreach (var handler in innerDict.Values)
                {
                    // TryCreateLiveEntry decides which handlers appear, and a handler it refuses
                    // is skipped instead of shown with partial data.
                    if (!BuffDisplayPresenter.TryCreateLiveEntry(handler, out var entry))
                    {
                        continue;
                    }

                    result.Add(new BuffDisplayData
                    {
                        BuffType = entry.BuffType,
                        BuffData = entry.BuffData,
                        Stacks = entry.Stacks
                    });
                }
            }
            return result;
        }

        public string GetClassType()
        {
            if (Player.Instance == null) return string.Empty;
            // The class type is sent as the enum member's name.
            return Player.Instance.CurrentClassType.ToString();
        }

        public int GetClassTier()
        {
            if (Player.Instance == null) return 0;
            // The tier enum is sent as its underlying integer.
            return (int)Player.Instance.CurrentClassTier;
        }

        public IReadOnlyList<InventoryKeepsakeDisplayData> GetKeepsakes()
        {
            // Going through the snapshot also refreshes the keepsake subscription as a side
            // effect.
            var snapshot = GetKeepsakeSnapshot();
            if (snapshot.Entries.Count == 0) return Array.Empty<InventoryKeepsakeDisplayData>();
            return snapshot.Entries.Select(entry => new InventoryKeepsakeDisplayData
            {
                Data = entry.Data,
                Id = entry.Id,
                Actor = entry.Actor,
                GroupKey = entry.GroupKey,
                IsCurrent = entry.IsCurrent
            }).ToList();
        }

        /// <summary>
        /// Rebinds first, so a listener follows the player onto a new KeepsakeInventory whenever
        /// data is read; with no inventory it returns an empty snapshot whose counts are zero and
        /// whose flag is false.
        /// </summary>
        public KeepsakeInventory.EquippedKeepsakeDisplaySnapshot GetKeepsakeSnapshot()
        {
            RefreshKeepsakeSubscription();
            return ResolveKeepsakeInventory()?.GetDisplaySnapshot()
                ?? new KeepsakeInventory.EquippedKeepsakeDisplaySnapshot(
                    Array.Empty<KeepsakeInventory.EquippedKeepsakeDisplayEntry>(),
                    0,
                    0,
                    false,
                    string.Empty);
        }

        public string GetKeepsakeId()
        {
            var keepsakes = GetKeepsakes();
            if (keepsakes == null || keepsakes.Count == 0) return string.Empty;
            // IDs are joined in snapshot order with commas and no spaces, e.g. two keepsakes "a"
            // and "b" give "a,b".
            return string.Join(",", keepsakes.Select(keepsake => keepsake.Id));
        }

        public Sprite GetKeepsakeIcon()
        {
            var snapshot = GetKeepsakeSnapshot();
            // The icon of the entry marked current is preferred when it has data.
            var currentEntry = snapshot.Entries.FirstOrDefault(entry => entry.IsCurrent && entry.Data != null);
            if (currentEntry.Data != null)
            {
                return currentEntry.Data.Icon;
            }
            // Otherwise the icon of the first entry with data is used, and null is returned when
            // no entry has data.
            return snapshot.Entries.FirstOrDefault(entry => entry.Data != null).Data?.Icon;
        }

        private static KeepsakeInventory ResolveKeepsakeInventory()
        {
            return Player.Instance?.Inventory?.KeepsakeInventory;
        }

        private void RefreshKeepsakeSubscription()
        {
            var inventory = ResolveKeepsakeInventory();
            // The early return covers both an unchanged inventory and the case where both are
            // null, so repeated reads cost no resubscription.
            if (ReferenceEquals(subscribedKeepsakeInventory, inventory))
            {
                return;
            }

            // Any old binding is removed before the new one is made, so a replaced inventory never
            // keeps a handler.
            ClearKeepsakeSubscription();
            // Nothing is hooked without listeners, so reads made while nobody listens leave the
            // field null.
            if (inventory == null || keepsakeSnapshotChanged == null)
            {
                return;
            }

            subscribedKeepsakeInventory = inventory;
            subscribedKeepsakeInventory.EquippedKeepsakesChanged += HandleKeepsakeSnapshotChanged;
        }

        private void ClearKeepsakeSubscription()
        {
            if (subscribedKeepsakeInventory == null)
            {
                return;
            }

            subscribedKeepsakeInventory.EquippedKeepsakesChanged -= HandleKeepsakeSnapshotChanged;
            subscribedKeepsakeInventory = null;
        }

        private void HandleKeepsakeSnapshotChanged()
        {
            // Forwards the inventory's change to the current listeners; a null-conditional call
            // covers the case where all of them have left.
            keepsakeSnapshotChanged?.Invoke();
        }

        public string GetStatsText()
        {
            if (Player.Instance == null) return string.Empty;
            var stats = Player.Instance.Stats;
            if (stats?.CurrentStats == null) return string.Empty;

            var statsTable = POBAssets.TextConfig;
            var sb = new System.Text.StringBuilder();

            foreach (var (statType, stat) in stats.CurrentStats)
            {
                // This stat gets no line at all.
                if (statType == StatType.HasteVectorPercent)
                    continue;

                float maxValue = stat.MaxValue;
                // The stat name is looked up in the localized stats table under the enum member
                // name, then trimmed.
                string statName = LocalizationUtilities.GetText(statsTable?.StatsTable, statType.ToString()).Trim();

                if (statType == StatType.Armor)
                {
                    // Armor is shown one above its stored maximum: a MaxValue of 9 prints as 10 in
                    // the plain number branch below.
                    maxValue++;
                }

                // Resource-like stats print current/max with the current value cut to an int, e.g.
                // 57.8 of 100 gives "57/100".
                if (statType == StatType.Poise ||
                    statType == StatType.Health ||
                    statType == StatType.Shield ||
                    statType == StatType.BloodEnergy)
                {
                    float currentValue = stats.CurrentStats[statType].CurrentValue;
                    sb.AppendLine($"{statName}:  {(int)currentValue}/{maxValue}");
                }
                else if (statType == StatType.AttackSpeedVectorPercent)
                {
                    var attackSpeedView = stats.AttackSpeedView;
                    sb.AppendLine($"{statName}:  {FormatAttackSpeedView(attackSpeedView)}");
                }
                else if (statType == StatType.StaminaRecovery || statType == StatType.ShieldDissolve)
                {
                    // The per-second stats print the max value followed by "/S".
                    sb.AppendLine($"{statName}:  {maxValue}/S");
                }
                else if (statType.ToString().Contains("Percent"))
                {
                    sb.AppendLine($"{statName}:  {maxValue * 100:F0}%");
                }
                else
                {
                    sb.AppendLine($"{statName}:  {maxValue:F0}");
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Prints both ends as whole percentages, e.g. Current 0.8 and Max 1.2 give "80%/120%".
        /// </summary>
        private static string FormatAttackSpeedView(StatRangeView view)
        {
            return $"{view.Current * 100f:F0}%/{view.Max * 100f:F0}%";
        }

        /// <summary>
        /// Builds two sections, run settings and run results, and hands them to JoinSections, which
        /// decides how they are combined.
        /// </summary>
        public string GetMatchInfoText()
        {
            var runInfoSb = new System.Text.StringBuilder();
            var runTimeSb = new System.Text.StringBuilder();

            // The Basic run mode gets no mode line; any other mode is named.
            if (POBSceneManager.CurrentRunMode != GameRunMode.Basic)
            {
                runInfoSb.AppendLine(Localize("MatchHistoryRunMode") + ": "
                    + MatchHistoryTextBuilder.LocalizeRunMode(POBSceneManager.CurrentRunMode));
            }

            AppendWeeklyInfo(runInfoSb);

            string level = MatchHistoryTextBuilder.LocalizeDifficulty(DifficultyPanel.CurrentDifficultyType);
            // A positive difficulty amount is appended to the localized level, e.g. an amount of 3
            // gives "level +3"; zero or less adds nothing.
            if (DifficultyPanel.CurrentDifficultyAmount > 0)
            {
                level = $"{level} +{DifficultyPanel.CurrentDifficultyAmount}";
            }

            runInfoSb.AppendLine(Localize("Difficulty") + ": " + level);

            // A seed line is written only when a seed is set.
            if (!string.IsNullOrWhiteSpace(POBSceneManager.CurrentSeed))
            {
                runInfoSb.AppendLine(Localize("CurrentSeed") + ": " + POBSceneManager.CurrentSeed);
            }

            // Without a GameTimer both times are shown as zero durations instead of being left
            // out.
            float totalTime = GameTimer.Instance != null ? GameTimer.Instance.TotalTimer : 0f;
            runTimeSb.AppendLine(Localize("TotalTime") + ": " + MatchHistoryTextBuilder.FormatDuration(totalTime));

            float battleTime = GameTimer.Instance != null ? GameTimer.Instance.BattleTimer : 0f;
            runTimeSb.AppendLine(Localize("BattleTime") + ": " + MatchHistoryTextBuilder.FormatDuration(battleTime));

            // Kills fall back to 0 when there is no save data, and the spent-resource dictionary
            // is then passed on as null.
            int totalKills = GameProgressManager.SaveData?.RoundKills ?? 0;
            runTimeSb.AppendLine($"{Localize("TotalKills")}: {totalKills}");
            AppendSpentResources(runTimeSb, GameProgressManager.SaveData?.RoundResourceReduce);

            return MatchHistoryTextBuilder.JoinSections(
                runInfoSb.ToString(),
                runTimeSb.ToString());
        }

        /// <summary>
        /// Falls back to the raw key when the UI table has no text for it, so a missing entry shows
        /// its key instead of a blank label.
        /// </summary>
        private static string Localize(string key)
        {
            var localized = LocalizationUtilities.GetText(POBAssets.TextConfig?.UIContent, key);
            return string.IsNullOrWhiteSpace(localized) ? key : localized;
        }

        private static void AppendWeeklyInfo(System.Text.StringBuilder sb)
        {
            // Weekly details are added only in the weekly challenge mode, and only when its
            // manager exists.
            if (POBSceneManager.CurrentRunMode != GameRunMode.WeeklyChallenge)
                return;

            var weeklyManager = Managers.WeeklyChallengeManager.Instance;
            if (weeklyManager == null)
                return;

            if (!string.IsNullOrWhiteSpace(weeklyManager.WeeklySeedString))
            {
                sb.AppendLine(FormatValueLine("Weekly_Seed", weeklyManager.WeeklySeedString));
            }

            if (!string.IsNullOrWhiteSpace(weeklyManager.LeaderboardName))
            {
                sb.AppendLine(Localize("LeaderBoards") + ": " + weeklyManager.LeaderboardName);
            }

            // The rules header is written only when at least one rule is active.
            if (weeklyManager.ActiveRules == null || weeklyManager.ActiveRules.Count == 0)
                return;

            sb.AppendLine(Localize("Weekly_Rules"));
            foreach (var rule in weeklyManager.ActiveRules)
            {
                // Null rules are skipped, so the header can end up with fewer lines under it than
                // ActiveRules has entries.
                if (rule == null)
                    continue;

                // A rule with no name key is shown by its rule type's enum name.
                string name = string.IsNullOrWhiteSpace(rule.NameKey)
                    ? rule.RuleType.ToString()
                    : LocalizeDifficultyName(rule.NameKey);

                string description = string.IsNullOrWhiteSpace(rule.DescriptionKey)
                    ? string.Empty
                    : LocalizeDifficultyDescription(rule.DescriptionKey);

                // A rule with no description, or one whose description resolves to blank, is
                // written as "- name" with no colon.
                sb.AppendLine(string.IsNullOrWhiteSpace(description)
                    ? $"- {name}"
                    : $"- {name}: {description}");
            }
        }

        /// <summary>
        /// Same fallback to the key as Localize, but reading the difficulty name table.
        /// </summary>
        private static string LocalizeDifficultyName(string key)
        {
            var localized = LocalizationUtilities.GetText(POBAssets.TextConfig?.DifficultyName, key);
            return string.IsNullOrWhiteSpace(localized) ? key : localized;
        }

        /// <summary>
        /// Same fallback to the key as Localize, but reading the difficulty description table.
        /// </summary>
        private static string LocalizeDifficultyDescription(string key)
        {
            var localized = LocalizationUtilities.GetText(POBAssets.TextConfig?.DifficultyDes, key);
            return string.IsNullOrWhiteSpace(localized) ? key : localized;
        }

        /// <summary>
        /// If the localized text holds a "{0}" placeholder the value goes there; otherwise it is
        /// written as "label: value".
        /// </summary>
        private static string FormatValueLine(string key, string value)
        {
            string localized = Localize(key);
            return localized.Contains("{0}")
                ? string.Format(localized, value)
                : $"{localized}: {value}";
        }

        private static void AppendSpentResources(
            System.Text.StringBuilder sb,
            IReadOnlyDictionary<ResourceType, int> resources)
        {
            // The builder creates the whole line, and a blank result adds no line at all.
            string line = MatchHistoryTextBuilder.BuildSpentResourceLine(resources);
            if (!string.IsNullOrWhiteSpace(line))
            {
                sb.AppendLine(line);
            }
        }
    }
}
