/*
 * Converts live run state into the plain records kept in match history: the competitive run
 * context, weapons, buffs, talents, relics, keepsakes, weekly rules, player stats, resources, card
 * series and top damage sources. Each builder reads only its own argument, except the keepsake
 * builder, which reads the global Player.Instance. No builder shares state with another, so they
 * can be called in any order. A null source gives an empty collection, or null for keepsakes,
 * instead of an exception. The damage-source builder that takes weapon statuses passes forge IDs
 * to MatchHistorySourceDisplayUtility to get readable names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.ItemData;
using DALROVO.Talent;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 将运行态 Manager 快照为归档记录。
    /// 快照方法不依赖 Addressables 或其他 Unity 异步接口，后续可安全抽出为非 MB 服务。
    /// </summary>
    public static class MatchHistorySnapshotBuilder
    {
        /// <summary>
        /// The mod flag and mod-set fingerprint are written in every case. The competitive fields
        /// are filled only when the generation identity and the commit both exist.
        /// BlueprintSchemaVersion then tells a reader which of the two cases the record holds: 2
        /// for a full competitive snapshot, 0 for none.
        /// </summary>
        public static void ApplyCompetitiveSnapshot(MatchHistoryRecord record, CompetitiveRunContext context)
        {
            if (record == null)
            {
                return;
            }

            // When the context or its Generation is null, the values come from the current
            // WorkshopSessionIntegrity session instead.
            record.IsModded = context?.Generation?.IsModded ?? WorkshopSessionIntegrity.IsModded;
            record.ActiveModSetFingerprint = context?.Generation?.ActiveModSetFingerprint
                ?? WorkshopSessionIntegrity.ActiveModSetFingerprint;

            // The assignments below dereference both Identity and Commit, so either one being null
            // ends the method here.
            if (context?.Generation?.Identity == null || context.Commit == null)
            {
                // This path does not reset the other competitive fields, so a reused record keeps
                // whatever values it already had.
                record.BlueprintSchemaVersion = 0;
                return;
            }

            record.BlueprintSchemaVersion = 2;
            record.GenerationDescriptor = context.Generation;
            record.BlueprintHash = context.Commit.BlueprintHash;
            record.HybridHash = context.Commit.HybridHash;
            record.FinalEligibility = context.Generation.Eligibility;
            record.FinalEligibilityRevision = context.Generation.EligibilityRevision;
            record.RunCommitHash = context.Commit.RunCommitHash;
            record.RunCommitSequence = context.Commit.CommitSequence;
            record.CompetitiveBoardKey = context.BoardKey;
            // A context with no ruleset manifest records board revision 0.
            record.BoardRevision = context.RulesetManifest?.BoardRevision ?? 0;
            record.CompetitiveProfileVersion = context.Generation.Identity.ProfileVersion;
            record.ContentRevision = context.Generation.Identity.ContentRevision;
            record.RulesetRevision = context.Generation.Identity.RulesetRevision;
            // Both weekly hashes stay null when no weekly rules were selected.
            record.WeeklyGenerationProjectionHash = context.SelectedWeeklyRules?.GenerationProjectionHash;
            record.WeeklyFullRuleSetHash = context.SelectedWeeklyRules?.FullRuleSetHash;
            // The share code is encoded from the raw seed, the identity fields and the selected
            // weekly rules. These are the same values stored separately above, so the code can
            // regenerate this run.
            record.CanonicalShareCode = SharedRunCodeCodec.Encode(new SharedRunCodePayload
            {
                RawSeed = context.Generation.RawSeed,
                AlgorithmId = context.Generation.Identity.AlgorithmId,
                AlgorithmVersion = context.Generation.Identity.AlgorithmVersion,
                ContentRevision = context.Generation.Identity.ContentRevision,
                ProfileId = context.Generation.Identity.ProfileId,
                ProfileVersion = context.Generation.Identity.ProfileVersion,
                RulesetRevision = context.Generation.Identity.RulesetRevision,
                SelectedWeeklyRules = context.SelectedWeeklyRules,
            });
        }

        /// <summary>
        /// Snapshots follow the dictionary's enumeration order. An entry without WeaponData is
        /// skipped rather than serialized half-empty.
        /// </summary>
        public static List<SerializableWeaponDataStatus> BuildWeaponDataSnapshots(
            IReadOnlyDictionary<WeaponType, WeaponStatus> currentStatus)
        {
            var snapshots = new List<SerializableWeaponDataStatus>();
            if (currentStatus == null)
                return snapshots;

            foreach (var weapon in currentStatus.Values)
            {
                if (weapon?.WeaponData == null)
                    continue;

                snapshots.Add(WeaponStatusSerialization.ToSerializable(weapon));
            }

            return snapshots;
        }

        /// <summary>
        /// The list comes straight from the receiver's own SaveBuffs.
        /// </summary>
        public static List<BuffHandlerSaveData> BuildBuffSnapshots(BuffReceiver receiver)
        {
            if (receiver == null)
                return new List<BuffHandlerSaveData>();

            return receiver.SaveBuffs();
        }

        /// <summary>
        /// The result maps talent ID to stack count. Talents with zero or negative stacks, or with
        /// no ID, are left out. When two talent assets share an ID, the one enumerated later
        /// overwrites the earlier one.
        /// </summary>
        public static Dictionary<string, int> BuildTalentSnapshots(Dictionary<TalentDataSO, TalentStatus> talentStatus)
        {
            var snapshots = new Dictionary<string, int>();
            if (talentStatus == null)
                return snapshots;

            foreach (var (talentData, status) in talentStatus)
            {
                if (talentData == null || string.IsNullOrEmpty(talentData.ID) || status.Stacks <= 0)
                    continue;

                snapshots[talentData.ID] = status.Stacks;
            }

            return snapshots;
        }

        /// <summary>
        /// Duplicate relics collapse into one entry with a count, ordered by the rarity of the
        /// first relic in each group and then by ID. Example: [A, A, B], with A of lower rarity
        /// than B, gives A×2 followed by B×1. Relics that are null or have no ID are ignored.
        /// </summary>
        public static List<MatchHistoryRelicSnapshot> BuildRelicSnapshots(IReadOnlyList<RelicDataSO> relics)
        {
            if (relics == null)
                return new List<MatchHistoryRelicSnapshot>();

            return relics
                .Where(relic => relic != null && !string.IsNullOrEmpty(relic.ID))
                .GroupBy(relic => relic.ID)
                .Select(group => new
                {
                    Relic = group.First(),
                    RelicId = group.Key,
                    Count = group.Count()
                })
                .OrderBy(item => item.Relic.Rarity)
                .ThenBy(item => item.RelicId)
                .Select(item => new MatchHistoryRelicSnapshot
                {
                    RelicId = item.RelicId,
                    Count = item.Count
                })
                .ToList();
        }

        /// <summary>
        /// Equipped keepsake IDs are joined with commas in equip order, for example "k1,k2". The
        /// method returns null, not an empty string, when there is no player, no inventory or no
        /// valid keepsake.
        /// </summary>
        public static string BuildKeepsakeSnapshot()
        {
            var equippedKeepsakes = Player.Instance?.Inventory?.KeepsakeInventory?.EquippedKeepsakes;
            var snapshot = equippedKeepsakes?
                .Where(keepsake => keepsake != null && !string.IsNullOrEmpty(keepsake.ID))
                .Select(keepsake => keepsake.ID)
                .ToList();

            return snapshot == null || snapshot.Count <= 0
                ? null
                : string.Join(",", snapshot);
        }

        /// <summary>
        /// Only the localisation keys and the rule type are copied. Input order is kept and null
        /// rules are dropped.
        /// </summary>
        public static List<MatchHistoryWeeklyRuleSnapshot> BuildWeeklyRuleSnapshots(IReadOnlyList<WeeklyChallengeRule> activeRules)
        {
            var snapshot = new List<MatchHistoryWeeklyRuleSnapshot>();
            if (activeRules == null)
                return snapshot;

            foreach (var rule in activeRules)
            {
                if (rule == null)
                    continue;

                snapshot.Add(new MatchHistoryWeeklyRuleSnapshot
                {
                    NameKey = rule.NameKey,
                    DescriptionKey = rule.DescriptionKey,
                    RuleType = rule.RuleType
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Each stat's maximum value is recorded. Attack speed is the exception: it takes
        /// stats.MaxAttackSpeed instead of the stat entry's MaxValue.
        /// </summary>
        public static Dictionary<StatType, float> BuildPlayerStatSnapshots(Stats stats)
        {
            var snapshot = new Dictionary<StatType, float>();
            if (stats?.CurrentStats == null)
                return snapshot;

            foreach (var (statType, currentStat) in stats.CurrentStats)
            {
                snapshot[statType] = statType == StatType.AttackSpeedVectorPercent
                    ? stats.MaxAttackSpeed
                    : currentStat.MaxValue;
            }

            return snapshot;
        }

        /// <summary>
        /// Current values are recorded only for the resource-like stats listed below, plus attack
        /// speed. Every other stat is omitted from this snapshot.
        /// </summary>
        public static Dictionary<StatType, float> BuildPlayerStatCurrentSnapshots(Stats stats)
        {
            var snapshot = new Dictionary<StatType, float>();
            if (stats?.CurrentStats == null)
                return snapshot;

            var persistentStatTypes = new[]
            {
                StatType.Health,
                StatType.Poise,
                StatType.BloodEnergy,
                StatType.Shield,
            };

            foreach (var statType in persistentStatTypes)
            {
                // A listed stat that is absent or null is simply left out, not written as zero.
                if (stats.CurrentStats.TryGetValue(statType, out var currentStat) && currentStat != null)
                {
                    snapshot[statType] = currentStat.CurrentValue;
                }
            }

            // Attack speed comes from stats.AttackSpeed rather than the stat entry, but only when
            // the stat table contains that type.
            if (stats.CurrentStats.ContainsKey(StatType.AttackSpeedVectorPercent))
            {
                snapshot[StatType.AttackSpeedVectorPercent] = stats.AttackSpeed;
            }

            return snapshot;
        }

        /// <summary>
        /// Only positive amounts are kept. Example: {Gold: 5, Ore: 0} becomes {Gold: 5}.
        /// </summary>
        public static Dictionary<ResourceType, int> BuildFinalResources(IReadOnlyDictionary<ResourceType, int> currentResources)
        {
            var snapshot = new Dictionary<ResourceType, int>();
            if (currentResources == null)
                return snapshot;

            foreach (var (resourceType, amount) in currentResources)
            {
                if (amount <= 0)
                    continue;

                snapshot[resourceType] = amount;
            }

            return snapshot;
        }

        /// <summary>
        /// This older form stores only the weapon ID, the enhancement level and the affix IDs.
        /// </summary>
        [Obsolete("Use BuildWeaponDataSnapshots instead")]
        public static List<MatchHistoryWeaponSnapshot> BuildWeaponSnapshots(IReadOnlyDictionary<WeaponType, WeaponStatus> currentStatus)
        {
            var snapshots = new List<MatchHistoryWeaponSnapshot>();
            if (currentStatus == null)
                return snapshots;

            foreach (var weapon in currentStatus.Values.Where(weapon => weapon?.WeaponData != null))
            {
                // Null affixes, affixes without data and blank IDs are dropped. A null affix list
                // yields an empty list, so AffixIds is never null.
                var affixIds = weapon.RuntimeRandomAffixes?
                    .Where(affix => affix?.Data != null)
                    .Select(affix => affix.Data.ID)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .ToList() ?? new List<string>();

                snapshots.Add(new MatchHistoryWeaponSnapshot
                {
                    WeaponId = weapon.WeaponData.ID,
                    EnhancementLevel = weapon.EnhancementLevel,
                    AffixIds = affixIds
                });
            }

            return snapshots;
        }

        /// <summary>
        /// A series is recorded when it has at least one card or a positive synergy value. A series
        /// with no cards but synergy above zero still appears, with CardCount 0.
        /// </summary>
        public static List<MatchHistoryCardSeriesSnapshot> BuildCardSeriesSnapshots(
            IReadOnlyDictionary<ItemSeries, CardStatus> cardStatus)
        {
            var snapshot = new List<MatchHistoryCardSeriesSnapshot>();
            if (cardStatus == null)
                return snapshot;

            foreach (var (series, status) in cardStatus)
            {
                if (status == null)
                    continue;

                int cardCount = status.CardsData?.Count ?? 0;
                if (cardCount <= 0 && status.CurrentSynergy <= 0f)
                    continue;

                snapshot.Add(new MatchHistoryCardSeriesSnapshot
                {
                    Series = series,
                    CardCount = cardCount,
                    Synergy = status.CurrentSynergy
                });
            }

            return snapshot;
        }

        /// <summary>
        /// Sources are ranked by total damage, with ties broken by the largest single hit. Because
        /// LINQ ordering is stable, further ties keep their input order. Example: totals
        /// 100/100/50/20 with max hits 10/30/5/1 and topN 3 give the second, first and third
        /// sources. Sources with a blank name are excluded before ranking.
        /// </summary>
        public static List<MatchHistoryDamageSourceSnapshot> BuildTopSources(IEnumerable<SourceStat> sourceStats, int topN = 3)
        {
            if (topN <= 0)
                return new List<MatchHistoryDamageSourceSnapshot>();

            if (sourceStats == null)
                return new List<MatchHistoryDamageSourceSnapshot>();

            return sourceStats
                .Where(stat => stat != null && !string.IsNullOrWhiteSpace(stat.SourceName))
                .OrderByDescending(stat => stat.TotalDamage)
                .ThenByDescending(stat => stat.MaxSingleDamage)
                .Take(topN)
                .Select(stat => new MatchHistoryDamageSourceSnapshot
                {
                    SourceId = string.IsNullOrWhiteSpace(stat.ID) ? stat.SourceName : stat.ID,
                    SourceName = MatchHistorySourceDisplayUtility.ResolveDisplayName(stat),
                    TotalDamage = stat.TotalDamage,
                    MaxSingleDamage = stat.MaxSingleDamage
                })
                .ToList();
        }

        /// <summary>
        /// 构建最高输出来源列表，锻造类来源会按当前武器状态解析为“武器名 + 锻造 I/II”格式；
        /// 没有武器状态或解析失败时回退到统计记录内的名称基础信息。
        /// </summary>
        public static List<MatchHistoryDamageSourceSnapshot> BuildTopSources(
            IEnumerable<SourceStat> sourceStats,
            IReadOnlyDictionary<WeaponType, WeaponStatus> weaponStatuses,
            int topN = 3)
        {
            if (topN <= 0)
                return new List<MatchHistoryDamageSourceSnapshot>();

            if (sourceStats == null)
                return new List<MatchHistoryDamageSourceSnapshot>();

            // Ranking and filtering match the overload above. Only the display-name step differs.
            return sourceStats
                .Where(stat => stat != null && !string.IsNullOrWhiteSpace(stat.SourceName))
                .OrderByDescending(stat => stat.TotalDamage)
                .ThenByDescending(stat => stat.MaxSingleDamage)
                .Take(topN)
                .Select(stat =>
                {
                    string sourceId = string.IsNullOrWhiteSpace(stat.ID) ? stat.SourceName : stat.ID;
                    string displayName = null;
                    // A forge name is looked up only when there are weapon statuses to search.
                    if (weaponStatuses != null && weaponStatuses.Count > 0)
                    {
                        MatchHistorySourceDisplayUtility.TryResolveForgeDisplayName(sourceId, weaponStatuses, out displayName);
                    }

                    // This fallback also covers an ambiguous or unnamed forge match, where
                    // TryResolveForgeDisplayName returns true but leaves the name null.
                    if (string.IsNullOrWhiteSpace(displayName))
                    {
                        displayName = MatchHistorySourceDisplayUtility.ResolveDisplayName(stat);
                    }

                    return new MatchHistoryDamageSourceSnapshot
                    {
                        SourceId = sourceId,
                        SourceName = displayName,
                        TotalDamage = stat.TotalDamage,
                        MaxSingleDamage = stat.MaxSingleDamage
                    };
                })
                .ToList();
        }

    }
}
