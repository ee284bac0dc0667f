/*
 * Rolls a set of forge options from the current stat forge configuration and a player's forged
 * stats. RollOptions tallies the inventory's forged entries per stat/modifier axis, builds a
 * candidate pool, and then repeatedly picks a rarity by weight, with pity able to restrict it to
 * high rarities. It then picks a definition within that rarity, down-weighting repeated axes,
 * rolls its values, and scales or clamps them against per-axis saturation policies. The axis
 * totals come only from already forged stats; options picked in the same roll do not add to them.
 * The only shared state is a static flag that limits the pity fallback warning to one log.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.ModifierSystem;
using UnityEngine;

namespace DALROVO
{
    public static class StatForgeService
    {
        private const string MissingStatsRngWarning = "[StatForgeService] RngUtility.StatsRng is null; using local fallback RNG for this roll.";
        private const string PityFallbackWarning = "[StatForgeService] Pity is active, but no configured definitions meet the pity threshold. Falling back to available rarities.";
        /// <summary>
        /// Set after the first pity fallback warning so later rolls stay silent while the static
        /// field remains true.
        /// </summary>
        private static bool loggedPityFallbackWarning;

        /// <summary>
        /// Dictionary key for one stat/modifier axis; as a struct with no custom equality it
        /// compares both fields by value.
        /// </summary>
        private readonly struct AxisKey
        {
            public readonly global::StatType StatType;
            public readonly StatModType ModType;

            public AxisKey(global::StatType statType, StatModType modType)
            {
                StatType = statType;
                ModType = modType;
            }
        }

        /// <summary>
        /// Running total for one axis: the summed entry values and the number of entries. The
        /// default instance is (0, 0).
        /// </summary>
        private readonly struct AxisContribution
        {
            public readonly float Value;
            public readonly int Count;

            public AxisContribution(float value, int count)
            {
                Value = value;
                Count = count;
            }

            /// <summary>
            /// Returns a new instance rather than mutating, so callers must store the result back
            /// into the dictionary.
            /// </summary>
            public AxisContribution Add(float value)
            {
                return new AxisContribution(Value + value, Count + 1);
            }
        }

        /// <summary>
        /// A null inventory is treated as zero pity, zero forges and no contributions. The result
        /// may hold fewer than count options when the pool runs out.
        /// </summary>
        public static ForgeRollSet RollOptions(StatForgeInventory inv, int count = 3)
        {
            StatForgeConfig config = ConfigInitSingleton<StatForgeConfig>.Current;
            System.Random rng = RngUtility.StatsRng;
            if (rng == null)
            {
                Debug.LogWarning(MissingStatsRngWarning);
                // An unseeded local Random means this roll cannot be reproduced from the shared
                // stats seed.
                rng = new System.Random();
            }

            int pityCounter = inv?.PityCounter ?? 0;
            int forgeCount = inv?.Forged?.Count ?? 0;
            Dictionary<AxisKey, AxisContribution> axisContributions = BuildAxisContributions(inv?.Forged);
            // Axis totals are computed once and shared by pool filtering, selection weighting and
            // value saturation, so all three see the same pre-roll state.
            List<StatForgeDefinition> candidates = BuildCandidatePool(config, inv, forgeCount, rng, axisContributions);
            return new ForgeRollSet(SelectOptions(config, candidates, axisContributions, pityCounter, count, rng), pityCounter);
        }

        /// <summary>
        /// Rolls one value per non-null stat range of the definition, in list order. A null
        /// definition yields an empty id and no entries, and null stat ranges are skipped.
        /// </summary>
        internal static ForgedStat RollForgedStat(StatForgeDefinition def, System.Random rng)
        {
            ForgedStat forged = new ForgedStat
            {
                DefinitionId = def != null ? def.Id : string.Empty,
                Entries = new List<ForgedEntry>()
            };

            if (def?.Stats == null)
            {
                return forged;
            }

            foreach (ForgeStatRange stat in def.Stats)
            {
                if (stat == null)
                {
                    continue;
                }

                forged.Entries.Add(new ForgedEntry
                {
                    StatType = stat.StatType,
                    ModType = stat.ModType,
                    Value = stat.Range.GetRandom(rng)
                });
            }

            return forged;
        }

        /// <summary>
        /// Resets to 0 when the chosen option's rarity is at or above the pity threshold; otherwise
        /// adds one. For example, counter 4 with a below-threshold pick gives 5. An option with no
        /// definition always counts as a miss.
        /// </summary>
        public static int CalculateNextPityCounter(int currentPityCounter, ItemRarity pityThreshold, ForgeOption selectedOption)
        {
            return selectedOption.Def != null && selectedOption.Def.Rarity >= pityThreshold
                ? 0
                : currentPityCounter + 1;
        }

        /// <summary>
        /// Resets when any offered option reaches the threshold, not just a chosen one. A null
        /// sequence counts as a miss and increments.
        /// </summary>
        public static int CalculateNextPityCounter(int currentPityCounter, ItemRarity pityThreshold, IEnumerable<ForgeOption> options)
        {
            return options != null && options.Any(option => option.Def != null && option.Def.Rarity >= pityThreshold)
                ? 0
                : currentPityCounter + 1;
        }

        /// <summary>
        /// Returns an empty pool when the config has no definitions, which makes SelectOptions
        /// return no options.
        /// </summary>
        private static List<StatForgeDefinition> BuildCandidatePool(
            StatForgeConfig config,
            StatForgeInventory inv,
            int forgeCount,
            System.Random rng,
            Dictionary<AxisKey, AxisContribution> contributions)
        {
            if (config?.Definitions == null)
            {
                return new List<StatForgeDefinition>();
            }

            HashSet<string> consumedUniqueIds = BuildConsumedUniqueDefinitionIds(inv);
            List<StatForgeDefinition> normalPool = BuildFilteredDefinitions(config.Definitions, false, forgeCount, consumedUniqueIds);
            List<StatForgeDefinition> ultimatePool = BuildFilteredDefinitions(config.Definitions, true, forgeCount, consumedUniqueIds);

            List<StatForgeDefinition> candidates = new List<StatForgeDefinition>(normalPool);
            // The ultimate pool is added all at once with a single chance roll per call. This
            // happens only after the forge count reaches the unlock count, and the RNG is consumed
            // only when the first two conditions hold.
            if (forgeCount >= config.UltimateUnlockForgeCount &&
                ultimatePool.Count > 0 &&
                rng.NextDouble() < config.UltimateChance)
            {
                candidates.AddRange(ultimatePool);
            }

            // Hard-cap removal runs after merging so it applies to ultimate definitions too.
            RemoveHardCappedCandidates(candidates, config, contributions);
            return candidates;
        }

        /// <summary>
        /// Collects every non-blank definition id found among forged stats. The filter below
        /// consults the set only for definitions flagged unique.
        /// </summary>
        private static HashSet<string> BuildConsumedUniqueDefinitionIds(StatForgeInventory inv)
        {
            HashSet<string> consumedUniqueIds = new HashSet<string>();
            if (inv?.Forged == null)
            {
                return consumedUniqueIds;
            }

            foreach (ForgedStat forged in inv.Forged)
            {
                if (!string.IsNullOrWhiteSpace(forged?.DefinitionId))
                {
                    consumedUniqueIds.Add(forged.DefinitionId);
                }
            }

            return consumedUniqueIds;
        }

        /// <summary>
        /// Keeps non-null definitions that match the requested ultimate flag and whose minimum
        /// forge count is reached. Unique definitions whose id was already forged are dropped.
        /// </summary>
        private static List<StatForgeDefinition> BuildFilteredDefinitions(
            IEnumerable<StatForgeDefinition> definitions,
            bool isUltimate,
            int forgeCount,
            HashSet<string> consumedUniqueIds)
        {
            List<StatForgeDefinition> filteredDefinitions = new List<StatForgeDefinition>();
            if (definitions == null)
            {
                return filteredDefinitions;
            }

            foreach (StatForgeDefinition def in definitions)
            {
                if (def == null)
                {
                    continue;
                }

                if (def.IsUltimate != isUltimate)
                {
                    continue;
                }

                if (forgeCount < def.MinForgeCount)
                {
                    continue;
                }

                // A unique definition with a blank id can never match the consumed set, so it
                // stays eligible.
                if (def.IsUnique &&
                    !string.IsNullOrWhiteSpace(def.Id) &&
                    consumedUniqueIds != null &&
                    consumedUniqueIds.Contains(def.Id))
                {
                    continue;
                }

                // Deduplicates by instance, so the same object listed twice appears once. Distinct
                // objects that share an id are both kept.
                if (!filteredDefinitions.Any(existing => ReferenceEquals(existing, def)))
                {
                    filteredDefinitions.Add(def);
                }
            }

            return filteredDefinitions;
        }

        /// <summary>
        /// Each iteration picks one definition, removes it from the local copy so it cannot repeat,
        /// rolls it, and saturates the values. The input list is left unchanged.
        /// </summary>
        private static List<ForgeOption> SelectOptions(
            StatForgeConfig config,
            List<StatForgeDefinition> candidates,
            Dictionary<AxisKey, AxisContribution> contributions,
            int pityCounter,
            int count,
            System.Random rng)
        {
            List<ForgeOption> options = new List<ForgeOption>();
            if (config == null || candidates == null || count <= 0)
            {
                return options;
            }

            List<StatForgeDefinition> availableCandidates = new List<StatForgeDefinition>(candidates);
            while (availableCandidates.Count > 0 && options.Count < count)
            {
                StatForgeDefinition selectedDefinition = SelectDefinition(config, availableCandidates, contributions, pityCounter, rng);
                if (selectedDefinition == null)
                {
                    // Null means no rarity had any candidates, so no further options are possible.
                    break;
                }

                availableCandidates.Remove(selectedDefinition);
                ForgedStat forgedStat = RollForgedStat(selectedDefinition, rng);
                // Saturation uses only inventory totals, so two options on the same axis in one
                // roll are each scaled against the same current value.
                ApplySaturation(forgedStat, config, contributions);
                options.Add(new ForgeOption(selectedDefinition, forgedStat));
            }

            return options;
        }

        /// <summary>
        /// Two-stage pick: a weighted rarity first, then a definition of that rarity. The filtered
        /// list is never empty because the rarity came from the candidates themselves.
        /// </summary>
        private static StatForgeDefinition SelectDefinition(
            StatForgeConfig config,
            List<StatForgeDefinition> candidates,
            Dictionary<AxisKey, AxisContribution> contributions,
            int pityCounter,
            System.Random rng)
        {
            Dictionary<ItemRarity, float> rarityWeights = BuildAvailableRarityWeights(config, candidates, pityCounter);
            if (rarityWeights.Count == 0)
            {
                return null;
            }

            ItemRarity selectedRarity = SelectWeightedRarity(rarityWeights, rng);
            List<StatForgeDefinition> rarityCandidates = candidates.Where(def => def.Rarity == selectedRarity).ToList();
            return SelectDefinitionWithinRarity(
                config,
                rarityCandidates,
                contributions,
                rng);
        }

        /// <summary>
        /// Returns weights only for rarities present among candidates. An empty result means no
        /// candidates.
        /// </summary>
        private static Dictionary<ItemRarity, float> BuildAvailableRarityWeights(StatForgeConfig config, IEnumerable<StatForgeDefinition> candidates, int pityCounter)
        {
            Dictionary<ItemRarity, float> rarityWeights = new Dictionary<ItemRarity, float>();
            // Pity activates once the counter reaches PityCount, for example counter 10 with
            // PityCount 10.
            bool pityActive = pityCounter >= config.PityCount;
            List<ItemRarity> candidateRarities = candidates
                .Select(def => def.Rarity)
                .Distinct()
                .ToList();

            List<ItemRarity> availableRarities = pityActive
                ? candidateRarities.Where(rarity => rarity >= config.PityThresholdRarity).ToList()
                : candidateRarities;

            // When pity is active but no candidate meets the threshold, all candidate rarities are
            // used instead, so the roll still produces options.
            if (pityActive && availableRarities.Count == 0)
            {
                if (!loggedPityFallbackWarning)
                {
                    Debug.LogWarning(PityFallbackWarning);
                    loggedPityFallbackWarning = true;
                }

                availableRarities = candidateRarities;
            }

            if (availableRarities.Count == 0)
            {
                return rarityWeights;
            }

            foreach (ItemRarity rarity in availableRarities)
            {
                float weight = 1f;
                // A rarity missing from the weight table defaults to 1. Weights of zero or below
                // drop the rarity.
                if (config.RarityWeight != null && config.RarityWeight.TryGetValue(rarity, out float configuredWeight))
                {
                    weight = configuredWeight;
                }

                if (weight > 0f)
                {
                    rarityWeights[rarity] = weight;
                }
            }

            // If every available rarity had a non-positive weight, all of them get weight 1 so a
            // pick is still possible.
            if (rarityWeights.Count == 0)
            {
                foreach (ItemRarity rarity in availableRarities)
                {
                    rarityWeights[rarity] = 1f;
                }
            }

            return rarityWeights;
        }

        /// <summary>
        /// Cumulative weighted pick in dictionary iteration order. With weights A=3 and B=1 the
        /// total is 4; a roll of 2.5 hits A (cumulative 3) and a roll of 3.5 hits B (cumulative 4).
        /// </summary>
        private static ItemRarity SelectWeightedRarity(Dictionary<ItemRarity, float> rarityWeights, System.Random rng)
        {
            float totalWeight = rarityWeights.Values.Sum();
            float roll = (float)(rng.NextDouble() * totalWeight);
            float cumulative = 0f;
            foreach (KeyValuePair<ItemRarity, float> kv in rarityWeights)
            {
                cumulative += kv.Value;
                if (roll <= cumulative)
                {
                    return kv.Key;
                }
            }

            // Guards against float rounding leaving the roll just above the final cumulative sum.
            return rarityWeights.Keys.Last();
        }

        private static Dictionary<AxisKey, AxisContribution> BuildAxisContributions(IEnumerable<ForgedStat> forgedStats)
        {
            Dictionary<AxisKey, AxisContribution> contributions = new Dictionary<AxisKey, AxisContribution>();
            if (forgedStats == null)
            {
                return contributions;
            }

            foreach (ForgedStat forged in forgedStats)
            {
                if (forged?.Entries == null)
                {
                    continue;
                }

                foreach (ForgedEntry entry in forged.Entries)
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    AxisKey key = new AxisKey(entry.StatType, entry.ModType);
                    // A missing key leaves current at default (0, 0), so the first entry starts
                    // the axis at count 1 and its own value.
                    contributions.TryGetValue(key, out AxisContribution current);
                    contributions[key] = current.Add(entry.Value);
                }
            }

            return contributions;
        }

        /// <summary>
        /// Iterates backwards so RemoveAt does not shift indices that have not been visited yet.
        /// With no axis policies nothing is removed.
        /// </summary>
        private static void RemoveHardCappedCandidates(List<StatForgeDefinition> candidates, StatForgeConfig config, Dictionary<AxisKey, AxisContribution> contributions)
        {
            if (candidates == null || candidates.Count == 0)
            {
                return;
            }

            IReadOnlyList<StatForgeAxisPolicy> policies = GetAxisPolicies(config);
            if (policies.Count == 0)
            {
                return;
            }

            for (int i = candidates.Count - 1; i >= 0; i--)
            {
                if (ShouldExcludeAtHardCap(candidates[i], policies, contributions))
                {
                    candidates.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Excludes a definition only when every stat has a policy with the exclude flag and every
        /// one of those axes is at its hard cap. A single null stat, an axis without a policy, or
        /// an axis under its cap keeps it; an empty stat list keeps it too.
        /// </summary>
        private static bool ShouldExcludeAtHardCap(
            StatForgeDefinition def,
            IReadOnlyList<StatForgeAxisPolicy> policies,
            Dictionary<AxisKey, AxisContribution> contributions)
        {
            if (def?.Stats == null || def.Stats.Count == 0)
            {
                return false;
            }

            bool hasAnyExcludedAxis = false;
            foreach (ForgeStatRange stat in def.Stats)
            {
                if (stat == null)
                {
                    return false;
                }

                StatForgeAxisPolicy policy = ResolvePolicy(policies, stat.StatType, stat.ModType);
                if (policy == null || !HasFlag(policy.Flags, StatForgeSaturationFlags.ExcludeWhenAtHardCap))
                {
                    return false;
                }

                hasAnyExcludedAxis = true;
                if (!IsAtHardCap(policy, contributions))
                {
                    return false;
                }
            }

            return hasAnyExcludedAxis;
        }

        /// <summary>
        /// Falls back to a uniform pick when there are no policies, when no candidate's weight was
        /// adjusted, or when all weights are zero.
        /// </summary>
        private static StatForgeDefinition SelectDefinitionWithinRarity(
            StatForgeConfig config,
            List<StatForgeDefinition> rarityCandidates,
            Dictionary<AxisKey, AxisContribution> contributions,
            System.Random rng)
        {
            if (rarityCandidates == null || rarityCandidates.Count == 0)
            {
                return null;
            }

            IReadOnlyList<StatForgeAxisPolicy> policies = GetAxisPolicies(config);
            if (policies.Count == 0)
            {
                return RandomHelper.PickOne(rarityCandidates, rng);
            }

            bool adjusted = false;
            List<(StatForgeDefinition Def, float Weight)> weightedCandidates = new List<(StatForgeDefinition Def, float Weight)>(rarityCandidates.Count);
            foreach (StatForgeDefinition def in rarityCandidates)
            {
                float weight = CalculateCandidateWeight(
                    def,
                    policies,
                    contributions,
                    out bool candidateAdjusted);
                adjusted |= candidateAdjusted;
                weightedCandidates.Add((def, weight));
            }

            if (!adjusted)
            {
                return RandomHelper.PickOne(rarityCandidates, rng);
            }

            // Negative weights are treated as zero both here and in the cumulative walk, so they
            // can never be chosen.
            float totalWeight = weightedCandidates.Sum(item => Mathf.Max(0f, item.Weight));
            if (totalWeight <= 0f)
            {
                return RandomHelper.PickOne(rarityCandidates, rng);
            }

            float roll = (float)(rng.NextDouble() * totalWeight);
            float cumulative = 0f;
            foreach ((StatForgeDefinition def, float weight) in weightedCandidates)
            {
                cumulative += Mathf.Max(0f, weight);
                if (roll <= cumulative)
                {
                    return def;
                }
            }

            // Covers rounding where the roll exceeds the final cumulative sum.
            return weightedCandidates.Last().Def;
        }

        /// <summary>
        /// Starts at 1 and multiplies once per stat whose policy enables duplicate down-weighting
        /// and whose axis count reaches the soft count. A definition listing the same axis twice is
        /// penalised twice.
        /// </summary>
        private static float CalculateCandidateWeight(
            StatForgeDefinition def,
            IReadOnlyList<StatForgeAxisPolicy> policies,
            Dictionary<AxisKey, AxisContribution> contributions,
            out bool adjusted)
        {
            adjusted = false;
            if (def?.Stats == null)
            {
                return 1f;
            }

            float weight = 1f;
            foreach (ForgeStatRange stat in def.Stats)
            {
                if (stat == null)
                {
                    continue;
                }

                StatForgeAxisPolicy policy = ResolvePolicy(policies, stat.StatType, stat.ModType);
                if (policy == null || !HasFlag(policy.Flags, StatForgeSaturationFlags.DownweightAfterDuplicateCount))
                {
                    continue;
                }

                int forgedCount = GetContribution(policy, contributions).Count;
                // Overflow counts the forges at or past the soft count. With soft count 2 and 3
                // forged, overflow is 2; with 1 forged, overflow is 0 and the weight is unchanged.
                int overflowCount = Mathf.Max(0, forgedCount - policy.DuplicateSoftCount + 1);
                if (overflowCount <= 0)
                {
                    continue;
                }

                adjusted = true;
                float duplicateWeightMultiplier = Mathf.Clamp01(policy.DuplicateWeightMultiplier);
                // With a multiplier of 0.5 and overflow 2, the weight becomes 0.25. Clamping to
                // 0..1 means repeats can only lower the weight.
                weight *= Mathf.Pow(duplicateWeightMultiplier, overflowCount);
            }

            return weight;
        }

        /// <summary>
        /// Rewrites each entry's rolled value in place using the policy for its axis. Entries
        /// without a policy keep their rolled value.
        /// </summary>
        private static void ApplySaturation(
            ForgedStat forged,
            StatForgeConfig config,
            Dictionary<AxisKey, AxisContribution> contributions)
        {
            if (forged?.Entries == null || forged.Entries.Count == 0)
            {
                return;
            }

            IReadOnlyList<StatForgeAxisPolicy> policies = GetAxisPolicies(config);
            if (policies.Count == 0)
            {
                return;
            }

            foreach (ForgedEntry entry in forged.Entries)
            {
                if (entry == null)
                {
                    continue;
                }

                StatForgeAxisPolicy policy = ResolvePolicy(policies, entry.StatType, entry.ModType);
                if (policy == null)
                {
                    continue;
                }

                float current = GetContribution(policy, contributions).Value;
                entry.Value = ApplySaturation(entry.Value, policy, current);
            }
        }

        /// <summary>
        /// Applies soft-cap scaling first and then hard-cap clamping, so the clamp sees the already
        /// scaled value.
        /// </summary>
        private static float ApplySaturation(float incoming, StatForgeAxisPolicy policy, float current)
        {
            float value = incoming;
            float localHardCap = policy.LocalHardCap;
            float localSoftCap = policy.LocalSoftCap;

            if (HasFlag(policy.Flags, StatForgeSaturationFlags.ScaleRolledValuePastSoftCap) &&
                current >= localSoftCap &&
                localHardCap > localSoftCap)
            {
                // Soft 10, hard 20, current 18 and min scale 0.25 give remaining 0.2 and scale
                // 0.25 + 0.75 × 0.2 = 0.4, so a roll of 4 becomes 1.6. At or past the hard cap the
                // scale bottoms out at the min scale.
                float remaining = Mathf.Clamp01((localHardCap - current) / (localHardCap - localSoftCap));
                float minScale = Mathf.Clamp01(policy.MinRollScale);
                float scale = Mathf.Lerp(minScale, 1f, remaining);
                value *= scale;
            }

            // Only non-negative values are clamped, and a hard cap of zero or below disables
            // clamping. Continuing the example, the room left is 20 - 18 = 2, so 1.6 is kept,
            // while a value of 3 would become 2.
            if (HasFlag(policy.Flags, StatForgeSaturationFlags.ClampRolledValueToRemainingHardCap) &&
                localHardCap > 0f &&
                value >= 0f)
            {
                float remaining = Mathf.Max(0f, localHardCap - current);
                value = Mathf.Clamp(value, 0f, remaining);
            }

            return value;
        }

        /// <summary>
        /// Returns an empty array for a null config or an empty list, so callers can simply test
        /// Count.
        /// </summary>
        private static IReadOnlyList<StatForgeAxisPolicy> GetAxisPolicies(StatForgeConfig config)
        {
            return config?.AxisPolicies is { Count: > 0 }
                ? config.AxisPolicies
                : System.Array.Empty<StatForgeAxisPolicy>();
        }

        /// <summary>
        /// Linear search where the first policy matching both stat and modifier type wins, so later
        /// duplicates are ignored.
        /// </summary>
        private static StatForgeAxisPolicy ResolvePolicy(IReadOnlyList<StatForgeAxisPolicy> policies, global::StatType statType, StatModType modType)
        {
            if (policies == null)
            {
                return null;
            }

            foreach (StatForgeAxisPolicy policy in policies)
            {
                if (policy != null && policy.StatType == statType && policy.ModType == modType)
                {
                    return policy;
                }
            }

            return null;
        }

        /// <summary>
        /// Returns (0, 0) for an axis with no forged entries, or when the policy or dictionary is
        /// null.
        /// </summary>
        private static AxisContribution GetContribution(StatForgeAxisPolicy policy, Dictionary<AxisKey, AxisContribution> contributions)
        {
            if (policy == null || contributions == null)
            {
                return default;
            }

            contributions.TryGetValue(new AxisKey(policy.StatType, policy.ModType), out AxisContribution contribution);
            return contribution;
        }

        /// <summary>
        /// A hard cap of zero or below means the axis is never considered capped.
        /// </summary>
        private static bool IsAtHardCap(StatForgeAxisPolicy policy, Dictionary<AxisKey, AxisContribution> contributions)
        {
            return policy != null && policy.LocalHardCap > 0f && GetContribution(policy, contributions).Value >= policy.LocalHardCap;
        }

        /// <summary>
        /// True only when every bit of flag is set in flags.
        /// </summary>
        private static bool HasFlag(StatForgeSaturationFlags flags, StatForgeSaturationFlags flag)
        {
            return (flags & flag) == flag;
        }
    }
}
