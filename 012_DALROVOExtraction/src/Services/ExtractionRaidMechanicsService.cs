using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The raid's own rules: extraction point windows, phase rules that fall due as the clock
    /// runs down, and the seeded choices of encounters and of the random extraction point.
    /// </summary>
    public static class ExtractionRaidMechanicsService
    {
        /// <summary>
        /// An opened point stays usable for OpenDurationSeconds (for ever when that is 0).
        /// </summary>
        public static bool IsExtractionPointWindowOpen(ExtractionRaidSession raid, ExtractionPointDefinition point, long currentUnixSeconds)
        {
            if (raid == null || point == null ||
                !raid.TryGetExtractionPointRuntimeState(point.PointId, out ExtractionPointRuntimeState state) ||
                state.OpenedAtElapsedSeconds < 0)
            {
                return false;
            }

            return point.OpenDurationSeconds <= 0 ||
                   ExtractionRaidPressureService.GetElapsedSeconds(raid, currentUnixSeconds) < (long)state.OpenedAtElapsedSeconds + point.OpenDurationSeconds;
        }

        public static bool TryOpenExtractionPoint(ExtractionRaidSession raid, ExtractionPointDefinition point, long currentUnixSeconds)
        {
            if (raid == null || point == null || raid.HasExtractionPointOpened(point.PointId))
            {
                return false;
            }

            int elapsed = (int)Math.Min(int.MaxValue, ExtractionRaidPressureService.GetElapsedSeconds(raid, currentUnixSeconds));
            if (raid.TryGetExtractionPointRuntimeState(point.PointId, out ExtractionPointRuntimeState state))
            {
                state.OpenedAtElapsedSeconds = elapsed;
            }
            else
            {
                raid.Content.ExtractionPointStates.Add(new ExtractionPointRuntimeState(point.PointId, point.OpenAtElapsedSeconds, elapsed));
            }

            return true;
        }

        /// <summary>
        /// A channel counts when it began before the deadline and has run its full time, even if
        /// the deadline passed meanwhile.
        /// </summary>
        public static bool CanCompleteExtractionAtCutoff(ExtractionRaidSession raid, ExtractionPointDefinition point, long channelStartedAtUnixSeconds, long currentUnixSeconds)
        {
            return raid != null && point != null &&
                   ExtractionRaidPressureService.GetElapsedSeconds(raid, channelStartedAtUnixSeconds) <= ExtractionRaidPressureService.GetDeadlineSeconds(raid) &&
                   currentUnixSeconds - channelStartedAtUnixSeconds >= Math.Max(0, point.ChannelSeconds);
        }

        /// <summary>
        /// The snapshot's phase rules whose remaining-time mark has been reached and that have not
        /// fired, latest mark first.
        /// </summary>
        public static bool TryGetDuePhaseRules(ExtractionRaidSession raid, long currentUnixSeconds, List<ExtractionRaidPhaseRuleDefinition> dueRules)
        {
            if (raid == null || dueRules == null)
            {
                return false;
            }

            dueRules.Clear();
            raid.EnsureInitialized();
            int remaining = ExtractionRaidPressureService.GetRemainingSeconds(raid, currentUnixSeconds);
            foreach (ExtractionRaidPhaseRuleDefinition rule in raid.RuleSnapshot.PhaseRules)
            {
                if (rule != null && remaining <= rule.RemainingSeconds && !raid.HasTriggeredMilestone(rule.RuleId))
                {
                    dueRules.Add(rule);
                }
            }

            dueRules.Sort((a, b) => b.RemainingSeconds.CompareTo(a.RemainingSeconds));
            return dueRules.Count > 0;
        }

        public static bool TryGetSnapshotEffect(ExtractionRaidSession raid, string effectId, out ExtractionRaidEffectDefinition effect)
        {
            effect = raid?.RuleSnapshot?.Effects?.Find(e => e != null && e.EffectId == effectId);
            return effect != null;
        }

        /// <summary>
        /// Marks the rule as fired; false when it had fired already.
        /// </summary>
        public static bool TryCommitPhaseRule(ExtractionRaidSession raid, ExtractionRaidPhaseRuleDefinition rule)
        {
            if (raid == null || rule == null || string.IsNullOrEmpty(rule.RuleId) || raid.HasTriggeredMilestone(rule.RuleId))
            {
                return false;
            }

            raid.EnsureInitialized();
            raid.TriggeredMilestoneIds.Add(rule.RuleId);
            return true;
        }

        /// <summary>
        /// Picks a hostile explorer for a spawn point: one of the map's encounters bound to that
        /// point (or to none) up to the difficulty, by weight, and then only if its spawn
        /// probability roll succeeds.
        /// </summary>
        public static bool TrySelectEncounter(ExtractionPlayableConfig config, string mapId, string spawnPointId, int difficultyLevel, int seed, out ExtractionHostileExplorerDefinition encounter)
        {
            encounter = null;
            if (config == null)
            {
                return false;
            }

            var candidates = config.HostileExplorerEncounters.FindAll(e =>
                e != null && e.MapId == mapId && e.Weight > 0 && e.DifficultyLevel <= difficultyLevel &&
                (string.IsNullOrEmpty(e.SpawnPointId) || e.SpawnPointId == spawnPointId));
            if (candidates.Count == 0)
            {
                return false;
            }

            var random = new Random(ExtractionStableHash.ComputeInt32("encounter.select", mapId, spawnPointId, seed.ToString()));
            long total = 0;
            candidates.ForEach(c => total += c.Weight);
            long roll = (long)(random.NextDouble() * total);
            ExtractionHostileExplorerDefinition picked = candidates[candidates.Count - 1];
            foreach (ExtractionHostileExplorerDefinition candidate in candidates)
            {
                roll -= candidate.Weight;
                if (roll < 0)
                {
                    picked = candidate;
                    break;
                }
            }

            if (random.NextDouble() >= Math.Clamp(picked.SpawnProbability, 0f, 1f))
            {
                return false;
            }

            encounter = picked;
            return true;
        }

        /// <summary>
        /// Picks one point, farther points being likelier (weight = distance + 1); the same seed
        /// and points always give the same choice.
        /// </summary>
        public static bool TrySelectRandomExtractionPoint(IDictionary<string, float> pointIdToDistance, int seed, out string pointId)
        {
            pointId = null;
            if (pointIdToDistance == null || pointIdToDistance.Count == 0)
            {
                return false;
            }

            var ids = new List<string>(pointIdToDistance.Keys);
            ids.Sort(StringComparer.Ordinal);
            double total = 0;
            foreach (string id in ids)
            {
                total += Math.Max(0f, pointIdToDistance[id]) + 1f;
            }

            double roll = new Random(seed).NextDouble() * total;
            foreach (string id in ids)
            {
                roll -= Math.Max(0f, pointIdToDistance[id]) + 1f;
                if (roll < 0)
                {
                    pointId = id;
                    return true;
                }
            }

            pointId = ids[ids.Count - 1];
            return true;
        }
    }
}
