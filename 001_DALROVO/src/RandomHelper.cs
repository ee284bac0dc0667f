/*
 * Gathers the random helpers used for game selection: extension methods over System.Random for
 * floats, ints, bools and in-place shuffles, plus weighted pickers that use either a supplied
 * System.Random or UnityEngine.Random. Every weighted picker sums the weights, scales a roll by
 * that total, then walks the items adding weights until the roll is at or below the running sum,
 * with a uniform fallback if nothing matches. The rarity-and-candidate picker groups candidates by
 * rarity and picks a rarity through SelectRarity. SelectRarity reshapes rarity weights by luck
 * with an exponential factor, and the weighted list picker then chooses within that rarity's
 * group. Luck settings come from a SelectorConfig that is passed in or from the shared config
 * singleton.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    public static class RandomHelper
    {
        // -------------------------
        // Extension methods for System.Random
        // -------------------------

        /// <summary>
        /// Returns a float in [0, 1)
        /// </summary>
        public static float NextFloat(this System.Random rng) => (float)rng.NextDouble();

        /// <summary>
        /// Returns a float within [min, max)
        /// </summary>
        public static float NextFloat(this System.Random rng, float min, float max) => Mathf.Lerp(min, max, (float)rng.NextDouble());

        /// <summary>
        /// Returns an int in [0, maxExclusive)
        /// </summary>
        public static int NextInt(this System.Random rng, int maxExclusive) => rng.Next(maxExclusive);

        /// <summary>
        /// Returns an int in [minInclusive, maxExclusive)
        /// </summary>
        public static int NextInt(this System.Random rng, int minInclusive, int maxExclusive) => rng.Next(minInclusive, maxExclusive);


        /// <summary>
        /// Returns true or false randomly (50% chance)
        /// </summary>
        public static bool NextBool(this System.Random rng) => rng.Next(0, 2) == 0;

        // -------------------------
        // Extended utilities
        // -------------------------

        /// <summary>
        /// Returns a random float within a Vector2 range: x = min, y = max
        /// </summary>
        public static float NextFloat(this System.Random rng, Vector2 range)
        {
            // Lerp clamps t to [0, 1], so the result lies between range.x and range.y. For
            // example, range (2, 6) with t 0.25 gives 3. If x is greater than y, the value still
            // lands between them, counted down from x.
            float t = (float)rng.NextDouble();
            return Mathf.Lerp(range.x, range.y, t);
        }

        /// <summary>
        /// Returns a random int within a Vector2Int range: x = min (inclusive), y = max (inclusive)
        /// </summary>
        public static int NextInt(this System.Random rng, Vector2Int rangeInclusive)
            => rng.Next(rangeInclusive.x, rangeInclusive.y + 1);

        /// <summary>
        /// Throws ArgumentException instead of returning default when there is nothing to pick. The
        /// index comes from rng, so the pick follows the seed of the supplied generator.
        /// </summary>
        public static T PickOne<T>(this IList<T> list, System.Random rng)
        {
            if (list == null || list.Count == 0)
                throw new System.ArgumentException("Cannot pick from an empty or null list.");

            int index = rng.Next(list.Count);  // returns index in [0, Count)
            return list[index];
        }

        /// <summary>
        /// Shuffles the list in-place using Fisher-Yates algorithm with the provided RNG.
        /// </summary>
        public static void Shuffle<T>(this System.Random rng, IList<T> list)
        {
            // Walks n down from Count-1 to 1, swapping slot n with a random k in [0, n], so each
            // slot from the end is settled once. For 3 items, n=2 draws k from 0..2, then n=1
            // draws k from 0..1. Lists of 0 or 1 items are left untouched.
            int n = list.Count;
            while (n > 1)
            {
                n--;
                int k = rng.Next(n + 1);
                (list[k], list[n]) = (list[n], list[k]);
            }
        }

        /// <summary>
        /// Returns count distinct indices from 0..poolSize-1, drawn with UnityEngine.Random rather
        /// than a supplied generator. Non-positive inputs give an empty list. A count at or above
        /// poolSize gives every index in ascending order, unshuffled.
        /// </summary>
        public static List<int> SelectRandom(int poolSize, int count)
        {
            var indices = new List<int>(count);
            if (poolSize <= 0 || count <= 0)
                return indices;

            if (count >= poolSize)
            {
                // 无重复，直接返回
                for (int i = 0; i < poolSize; i++)
                    indices.Add(i);
                return indices;
            }

            // Fisher-Yates part
            var list = new List<int>(poolSize);
            for (int i = 0; i < poolSize; i++)
                list.Add(i);

            // This is a partial Fisher-Yates. Step i swaps a random element from the unpicked tail
            // [i, poolSize) into slot i and records it, so no index repeats. For example, poolSize
            // 5 and count 2 run only two steps. Random.Range with int arguments excludes its upper
            // bound.
            for (int i = 0; i < count; i++)
            {
                int j = UnityEngine.Random.Range(i, poolSize);
                (list[i], list[j]) = (list[j], list[i]);
                indices.Add(list[i]);
            }

            return indices;
        }

        // -------- 无 RNG 版本（使用 Unity Random）--------

        /// <summary>
        /// 从 List 中按权重随机选择一个项（不依赖 RNG）
        /// </summary>
        public static T SelectRandom<T>(List<T> items, Func<T, float> weightSelector)
        {
            // A null list gives a total of 0, so SelectInternal logs the empty-list warning and
            // returns default.
            float totalWeight = items?.Sum(weightSelector) ?? 0;
            float randomPoint = UnityEngine.Random.value * totalWeight;
            return SelectInternal(items, weightSelector, randomPoint);
        }

        // -------- 有 RNG 版本 --------

        public static T SelectRandom<T>(List<T> items, Func<T, float> weightSelector, System.Random rng)
        {
            // Works like the Unity version, but both the roll and the fallback index come from
            // rng, so a seeded generator reproduces the pick.
            float totalWeight = items?.Sum(weightSelector) ?? 0;
            float randomPoint = (float)(rng.NextDouble() * totalWeight);
            return SelectInternal(items, weightSelector, randomPoint, rng);
        }

        /// <summary>
        /// 根据 System.Random 随机数生成器，从带权重的字典中选择一个键。
        /// </summary>
        public static TKey SelectRandom<TKey>(Dictionary<TKey, float> weightedItems, System.Random rng)
        {
            // The dictionary must be non-null, because Values is read before any check. The walk
            // in SelectInternal uses the same enumeration order as this sum. For example, {A:1,
            // B:3} with roll 2.5 passes A at 1 and returns B at 4.
            float totalWeight = weightedItems.Values.Sum();
            float roll = (float)(rng.NextDouble() * totalWeight);
            // The fallback lambda draws a uniformly random key. It is used when the roll is zero
            // or exceeds every running sum.
            return SelectInternal(weightedItems, roll, () => weightedItems.Keys.ElementAt(rng.Next(weightedItems.Count)));
        }

        /// <summary>
        /// 先按稀有度章随机: Dictionary<ItemRarity,float> rarityWeights,然后再从同稀度的候选对象中按权重抽选一个对象返回。
        /// </summary>
        public static T SelectRandom<T>(
            Dictionary<ItemRarity, float> rarityChance,
            IReadOnlyList<T> candidates,
            Func<T, ItemRarity> getRarity,
            Func<T, float> getWeight,
            System.Random rng)
        {
            // An empty or null candidate list returns default without drawing from rng.
            if (candidates == null || candidates.Count == 0)
                return default;

            // Groups candidates by getRarity, keeping their original order within each group. Only
            // rarities with at least one candidate become keys, so a rarity configured in
            // rarityChance with no candidates is never chosen.
            var bucketByRarity = new Dictionary<ItemRarity, List<T>>();
            foreach (var candidate in candidates)
            {
                var rarity = getRarity(candidate);
                if (!bucketByRarity.TryGetValue(rarity, out var bucket))
                {
                    bucket = new List<T>();
                    bucketByRarity[rarity] = bucket;
                }
                bucket.Add(candidate);
            }

            var availableRarityWeights = new Dictionary<ItemRarity, float>();
            foreach (var rarity in bucketByRarity.Keys)
            {
                // A rarity missing from rarityChance, or a null rarityChance, gets weight 1. A
                // configured weight of zero or less drops the rarity.
                float weight = 1f;
                if (rarityChance != null && rarityChance.TryGetValue(rarity, out var configuredWeight))
                    weight = configuredWeight;
                if (weight > 0f)
                    availableRarityWeights[rarity] = weight;
            }

            // If every present rarity was dropped, all of them get equal weight 1 so that a pick
            // is still made.
            if (availableRarityWeights.Count == 0)
            {
                foreach (var rarity in bucketByRarity.Keys)
                    availableRarityWeights[rarity] = 1f;
            }

            // No luck is passed here, so SelectRarity reads the player's max Luck stat. The chosen
            // rarity is always a group key, because both the weighted walk and the fallback only
            // see keys from availableRarityWeights.
            var selectedRarity = SelectRarity(availableRarityWeights, rng);
            // Within the chosen group, getWeight drives the cumulative walk, and rng serves as the
            // fallback.
            return SelectRandom(bucketByRarity[selectedRarity], getWeight, rng);
        }

        /// <summary>
        /// 根据 Unity.Random生成器，从带权重的字典中选择一个key。
        /// </summary>
        public static TKey SelectRandom<TKey>(Dictionary<TKey, float> weightedItems)
        {
            // This is the UnityEngine.Random counterpart of the keyed picker. The fallback draws
            // an index with Random.Range(0, Count), whose int upper bound is exclusive.
            float totalWeight = weightedItems.Values.Sum();
            float roll = UnityEngine.Random.value * totalWeight;
            return SelectInternal(weightedItems, roll, () => weightedItems.Keys.ElementAt(UnityEngine.Random.Range(0, weightedItems.Count)));
        }

        /// <summary>
        /// Returns the first key whose running weight sum reaches roll. A roll of zero or less, or
        /// one above the final sum, returns the fallback's uniform key instead, so a table whose
        /// weights sum to zero still yields a key. For example, {A:2, B:0, C:3} with roll 2 returns
        /// A (2 &lt;= 2). Roll 2.1 skips B, whose sum stays 2, and returns C at 5.
        /// </summary>
        private static TKey SelectInternal<TKey>(Dictionary<TKey, float> weightedItems, float roll, Func<TKey> fallback)
        {
            if (weightedItems == null || weightedItems.Count == 0)
            {
                Debug.LogWarning("[SelectRandom] Empty weightedItems dictionary.");
                return default;
            }

            if (roll <= 0)
                return fallback();

            float sum = 0f;
            foreach (var kv in weightedItems)
            {
                sum += kv.Value;
                if (roll <= sum)
                    return kv.Key;
            }

            return fallback();
        }

        /// <summary>
        /// Uses the same walk for lists but without the zero-roll shortcut, so a roll of 0 returns
        /// the first item even if its weight is 0 (0 &lt;= 0). If nothing matches, fallbackRng
        /// picks uniformly when given; otherwise UnityEngine.Random does.
        /// </summary>
        private static T SelectInternal<T>(List<T> items, Func<T, float> weightSelector, float randomPoint, System.Random fallbackRng = null)
        {
            if (items == null || items.Count == 0)
            {
                Debug.LogWarning("[SelectRandom] Empty item list.");
                return default;
            }

            float sum = 0f;
            foreach (var item in items)
            {
                sum += weightSelector(item);
                if (randomPoint <= sum)
                    return item;
            }

            return fallbackRng != null
                ? items[fallbackRng.Next(items.Count)]          // 使用 System.Random
                : items[UnityEngine.Random.Range(0, items.Count)]; // 使用 Unity Random
        }

        /// <summary>
        /// Compresses luck to sign(luck) * ln(1 + |luck| / scale), so large values grow slowly.
        /// With scale 10, luck 10 gives about 0.693, luck -10 gives -0.693, and luck 0 gives 0. The
        /// scale is floored at 1e-6 so that the division never uses zero or a negative.
        /// </summary>
        private static float GetLuckCurveParams(float luckScale, float luck)
        {
            float safeScale = Mathf.Max(1e-6f, luckScale);
            return Mathf.Sign(luck) * Mathf.Log(1f + Mathf.Abs(luck) / safeScale);
        }

        /// <summary>
        /// Divides the rarity's integer value by the largest enum value and subtracts 0.5, centring
        /// rarities on zero. With values 0 to 4, value 0 gives -0.5, 2 gives 0 and 4 gives 0.5. The
        /// maximum is floored at 1, so an enum whose largest value is 0 does not divide by zero.
        /// </summary>
        private static float GetRarityCentered(ItemRarity rarity)
        {
            var rarities = (ItemRarity[])Enum.GetValues(typeof(ItemRarity));
            int maxValue = Math.Max(1, rarities.Max(r => (int)r));
            int index = (int)rarity;
            return (float)index / maxValue - 0.5f; // [-0.5, 0.5]
        }

        /// <summary>
        /// 计算乘针（幂曲线）
        /// </summary>
        private static float CalculateLuckFactor(ItemRarity rarity, float effect, float strength)
        {
            float rarityCentered = GetRarityCentered(rarity);
            // exp(strength * effect * centred) is 1 when luck is 0. With positive strength and
            // luck, it is above 1 for rarities above the midpoint and below 1 for those under it;
            // negative luck reverses this. For example, strength 2, effect 0.693 and centred 0.5
            // give exp(0.693) ≈ 2, which doubles the weight, while centred -0.5 halves it.
            return Mathf.Exp(strength * effect * rarityCentered);
        }

        /// <summary>
        /// Takes raw luck, compresses it with the log curve, then applies the exponential factor
        /// for the given rarity.
        /// </summary>
        public static float CalculateLuckFactor(ItemRarity rarity, float luckScale, float strength, float luck)
        {
            float luckSignedLog = GetLuckCurveParams(luckScale, luck);
            return CalculateLuckFactor(rarity, luckSignedLog, strength);
        }

        /// <summary>
        /// Read on each access, so SelectRarity sees whichever SelectorConfig the singleton holds
        /// at that moment.
        /// </summary>
        private static SelectorConfig selectorConfig => ConfigInitSingleton<SelectorConfig>.Current;

        /// <summary>
        /// 因幸运而调整权重后，按稀有度进行随机选择。
        /// 当幸运为 0 时，权重保持不变。
        /// </summary>
        public static ItemRarity SelectRarity(
            Dictionary<ItemRarity, float> weightedItems,
            System.Random rng,
            SelectorConfig config = null,
            float? luck = null)
        {
            // An empty or null table logs a warning and returns ItemRarity.I without drawing from
            // rng.
            if (weightedItems == null || weightedItems.Count == 0)
            {
                Debug.LogWarning("[SelectRarity] Empty rarity table.");
                return ItemRarity.I;
            }

            // Converting config to bool decides whether the passed config or the shared
            // SelectorConfig supplies strength and scale.
            float luckStrength = (bool)config ? config.LuckStrength : selectorConfig.LuckStrength;
            float luckScale = (bool)config ? config.LuckScale : selectorConfig.LuckScale;
            // Without an explicit luck value, the player's max Luck stat is read, so the Player
            // instance must exist.
            float luckNow = luck ?? PersistentSingleton<Player>.Instance.Stats.GetMax(StatType.Luck);

            float luckSignedLog = GetLuckCurveParams(luckScale, luckNow);

            var adjusted = new Dictionary<ItemRarity, float>(weightedItems.Count);
            foreach (var (rarity, weight) in weightedItems)
            {
                // Non-positive weights are stored as 0 rather than removed. The rarity stays in
                // the key set, so the uniform fallback can still pick it, but a positive roll
                // never lands on it.
                if (weight <= 0f)
                {
                    adjusted[rarity] = 0f;
                    continue;
                }

                float luckFactor = CalculateLuckFactor(rarity, luckSignedLog, luckStrength);
                // Multiplies each positive weight by its luck factor; for example, weight 10 with
                // factor 2 becomes 20.
                adjusted[rarity] = weight * Mathf.Max(0f, luckFactor);
            }

            float total = adjusted.Values.Sum();
            // If the adjusted weights sum to zero, the unadjusted table is used instead. If that
            // also sums to zero or less, any key is chosen uniformly.
            if (total <= 0f)
            {
                total = weightedItems.Values.Sum();
                if (total <= 0f)
                    return weightedItems.Keys.ElementAt(rng.Next(weightedItems.Count));
                return SelectInternal(
                    weightedItems,
                    (float)(rng.NextDouble() * total),
                    () => weightedItems.Keys.ElementAt(rng.Next(weightedItems.Count)));
            }

            // In the normal path the roll covers the luck-adjusted total. For example, {a:20, b:5}
            // with roll 22 passes a at 20 and returns b at 25.
            float roll = (float)(rng.NextDouble() * total);
            return SelectInternal(
                adjusted,
                roll,
                () => adjusted.Keys.ElementAt(rng.Next(adjusted.Count)));
        }
    }
}
