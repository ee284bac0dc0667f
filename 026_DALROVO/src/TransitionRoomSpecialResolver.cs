/*
 * Decides whether a transition room gets a special spawn and, if so, which configured entry and
 * which spawn point. Roll first rejects bad input, then makes an overall chance roll. It filters
 * entries through IsCandidate, which checks enabled state, weight, conditions and affordability
 * against a player snapshot. It then picks one candidate by weight and a uniform spawn point
 * index. All randomness comes from the one Random passed in, drawn in a fixed order (chance,
 * weight, spawn index), so the same seed and inputs give the same result. The class keeps no
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    public static class TransitionRoomSpecialResolver
    {
        /// <summary>
        /// Returns RollResult.None whenever no spawn happens, so callers only need to check
        /// ShouldSpawn.
        /// </summary>
        public static TransitionRoomSpecialRollResult Roll(
            float overallChance,
            IReadOnlyList<TransitionRoomSpecialEntry> entries,
            TransitionRoomSpecialPlayerSnapshot snapshot,
            int spawnPointCount,
            Random rng)
        {
            if (rng == null || spawnPointCount <= 0 || entries == null || entries.Count == 0)
                return TransitionRoomSpecialRollResult.None;

            // Clamping keeps the chance in [0, 1]: 1.5 becomes 1, which always passes because
            // NextDouble is below 1, and -0.2 becomes 0.
            float clampedChance = Math.Max(0f, Math.Min(1f, overallChance));
            // The zero check returns before drawing, so a zero chance consumes no random number.
            // With chance 0.3, a draw of 0.25 passes and 0.31 fails.
            if (clampedChance <= 0f || rng.NextDouble() > clampedChance)
                return TransitionRoomSpecialRollResult.None;

            List<TransitionRoomSpecialEntry> candidates = entries
                .Where(entry => IsCandidate(entry, snapshot))
                .ToList();

            if (candidates.Count == 0)
                return TransitionRoomSpecialRollResult.None;

            // The candidate filter already drops weights of zero or less, so the null check only
            // guards against SelectWeighted finding no usable total.
            TransitionRoomSpecialEntry selected = SelectWeighted(candidates, rng);
            if (selected == null)
                return TransitionRoomSpecialRollResult.None;

            // The upper bound of Next is exclusive, so the index falls in 0 to spawnPointCount -
            // 1, which is valid because the count was checked to be positive.
            int spawnPointIndex = rng.Next(0, spawnPointCount);
            return new TransitionRoomSpecialRollResult(true, selected, spawnPointIndex);
        }

        private static bool IsCandidate(
            TransitionRoomSpecialEntry entry,
            TransitionRoomSpecialPlayerSnapshot snapshot)
        {
            // An entry is a candidate only if it is non-null, enabled and has positive weight, its
            // conditions match, and, when RequiresAffordable is set, the player can pay its price.
            if (entry == null || !entry.Enabled || entry.Weight <= 0f)
                return false;

            if (!MatchesConditions(entry, snapshot))
                return false;

            if (entry.RequiresAffordable && !CanAfford(entry, snapshot))
                return false;

            return true;
        }

        private static bool MatchesConditions(
            TransitionRoomSpecialEntry entry,
            TransitionRoomSpecialPlayerSnapshot snapshot)
        {
            List<TransitionRoomSpecialCondition> conditions = entry.Conditions;
            if (conditions == null || conditions.Count == 0)
                return true;

            // Under Any, null conditions are skipped, so a list holding only nulls fails. Every
            // other logic value falls through to the All loop below.
            if (entry.ConditionLogic == TransitionRoomSpecialConditionLogic.Any)
            {
                foreach (TransitionRoomSpecialCondition condition in entry.Conditions)
                {
                    if (condition != null && Matches(condition, snapshot))
                        return true;
                }

                return false;
            }

            // Under All, Matches treats a null condition as passing, so nulls never block an entry
            // here.
            foreach (TransitionRoomSpecialCondition condition in entry.Conditions)
            {
                if (!Matches(condition, snapshot))
                    return false;
            }

            return true;
        }

        private static bool CanAfford(
            TransitionRoomSpecialEntry entry,
            TransitionRoomSpecialPlayerSnapshot snapshot)
        {
            // Each price with a positive amount must be covered by the snapshot. Null and
            // zero-amount prices are ignored, and a resource missing from the snapshot counts as
            // 0.
            List<TransitionRoomSpecialResourcePrice> resourcePrices = entry.BasePriceOverride;
            if (resourcePrices != null && resourcePrices.Count > 0)
            {
                foreach (TransitionRoomSpecialResourcePrice price in entry.BasePriceOverride)
                {
                    if (price == null || price.Amount <= 0)
                        continue;

                    if (snapshot.GetResource(price.ResourceType) < price.Amount)
                        return false;
                }
            }

            if (entry.HealthPercentPriceOverride > 0f)
            {
                // The health cost is floored, and the player must keep strictly more than that
                // amount. For example, 0.3 × 55 = 16.5 floors to 16, so 17 current health is
                // needed.
                int requiredHealth = (int)Math.Floor(entry.HealthPercentPriceOverride * snapshot.MaxHealth);
                if (snapshot.CurrentHealth <= requiredHealth)
                    return false;
            }

            return true;
        }

        private static bool Matches(
            TransitionRoomSpecialCondition condition,
            TransitionRoomSpecialPlayerSnapshot snapshot)
        {
            // A null condition counts as a match.
            if (condition == null)
                return true;

            bool matched;
            switch (condition.Type)
            {
                case TransitionRoomSpecialConditionType.Always:
                    matched = true;
                    break;
                case TransitionRoomSpecialConditionType.HpPercentLessOrEqual:
                    // HealthPercent is compared directly with PercentValue, which is limited to
                    // 0–1, so the snapshot must use the same scale. For example, 0.4 ≤ 0.5
                    // matches.
                    matched = snapshot.HealthPercent <= condition.PercentValue;
                    break;
                case TransitionRoomSpecialConditionType.HpPercentGreaterOrEqual:
                    matched = snapshot.HealthPercent >= condition.PercentValue;
                    break;
                case TransitionRoomSpecialConditionType.ResourceAtLeast:
                    matched = snapshot.GetResource(condition.ResourceType) >= condition.IntValue;
                    break;
                case TransitionRoomSpecialConditionType.ResourceAtMost:
                    matched = snapshot.GetResource(condition.ResourceType) <= condition.IntValue;
                    break;
                case TransitionRoomSpecialConditionType.CardCountAtLeast:
                    matched = snapshot.CardCount >= condition.IntValue;
                    break;
                case TransitionRoomSpecialConditionType.RelicCountAtLeast:
                    matched = snapshot.RelicCount >= condition.IntValue;
                    break;
                case TransitionRoomSpecialConditionType.WeaponCountAtLeast:
                    matched = snapshot.WeaponCount >= condition.IntValue;
                    break;
                case TransitionRoomSpecialConditionType.NumericComparison:
                    // The chosen numeric source is tested against Threshold using the configured
                    // Comparison.
                    matched = GetNumericValue(condition, snapshot).CheckThreshold(
                        condition.Comparison,
                        condition.Threshold);
                    break;
                // An unrecognized type fails, though Negate below can still turn it into a match.
                default:
                    matched = false;
                    break;
            }

            // Negate applies after evaluation. For example, ResourceAtLeast 50 with 30 held gives
            // false, which Negate turns into true.
            return condition.Negate ? !matched : matched;
        }

        private static float GetNumericValue(
            TransitionRoomSpecialCondition condition,
            TransitionRoomSpecialPlayerSnapshot snapshot)
        {
            // Integer sources widen to float, and an unrecognized source reads as 0.
            return condition.NumericSource switch
            {
                TransitionRoomSpecialNumericSource.HealthPercent => snapshot.HealthPercent,
                TransitionRoomSpecialNumericSource.CurrentHealth => snapshot.CurrentHealth,
                TransitionRoomSpecialNumericSource.MaxHealth => snapshot.MaxHealth,
                TransitionRoomSpecialNumericSource.ResourceAmount => snapshot.GetResource(condition.ResourceType),
                TransitionRoomSpecialNumericSource.CardCount => snapshot.CardCount,
                TransitionRoomSpecialNumericSource.RelicCount => snapshot.RelicCount,
                TransitionRoomSpecialNumericSource.WeaponCount => snapshot.WeaponCount,
                _ => 0f
            };
        }

        /// <summary>
        /// The pick walks a running weight sum. With weights 1 and 3 (total 4), a roll of 0.5 picks
        /// the first entry and 2.2 picks the second. A roll exactly on a boundary goes to the
        /// earlier entry.
        /// </summary>
        private static TransitionRoomSpecialEntry SelectWeighted(
            IReadOnlyList<TransitionRoomSpecialEntry> candidates,
            Random rng)
        {
            float totalWeight = 0f;
            foreach (TransitionRoomSpecialEntry candidate in candidates)
            {
                totalWeight += Math.Max(0f, candidate.Weight);
            }

            if (totalWeight <= 0f)
                return null;

            double roll = rng.NextDouble() * totalWeight;
            double cumulative = 0d;
            foreach (TransitionRoomSpecialEntry candidate in candidates)
            {
                cumulative += Math.Max(0f, candidate.Weight);
                if (roll <= cumulative)
                    return candidate;
            }

            // The total is summed in float but the running sum is kept in double. If rounding
            // leaves the roll above the last running sum, the last candidate is returned.
            return candidates[candidates.Count - 1];
        }
    }
}
