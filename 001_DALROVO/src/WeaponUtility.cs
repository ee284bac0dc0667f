/*
 * Builds weapon states from the catalog in two ways: a fresh random weapon filtered by type and
 * rarity, and a reroll that swaps a weapon for another unlocked one of the same type. Both pick a
 * rarity by configured weight, retrying without any rarity that has no candidates, then pick an
 * entry uniformly from a list sorted by ID. The affix pool is readied before the asset loads. A
 * reroll also readies the forge pool and rolls enhancement level, affix count and forge count from
 * decaying weights that player luck tilts up or down. Ban checks follow the active mode: weekly
 * challenge first, then endless, then the player's own bans.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = System.Random;
using DALROVO.Managers;
using DALROVO.Weapons;
using DALROVO.CoreSystem;
using Cysharp.Threading.Tasks;
using System.Threading;

namespace DALROVO
{
    public static class WeaponUtility
    {
        /// <summary>
        /// Each access reads the current config instance; nothing is cached in this class.
        /// </summary>
        private static WeaponConfig weaponConfig => POBAssets.WeaponConfig;
        private static TextConfig textConfig => ConfigInitSingleton<TextConfig>.Current;
        private static PickupConfig pickupConfig => ConfigInitSingleton<PickupConfig>.Current;
        private static SelectorConfig selectorConfig => ConfigInitSingleton<SelectorConfig>.Current;
        /// <summary>
        /// Each step above the minimum multiplies a value's weight by this factor. Enhancement
        /// levels fall off slowly, while affix and forge counts roughly halve per step before luck
        /// is applied.
        /// </summary>
        private const float RerollEnhancementDecay = 0.93f;
        private const float RerollAffixCountDecay = 0.55f;
        private const float RerollForgeCountDecay = 0.55f;

        /// <summary>
        /// 根据类型和稀有度随机生成武器
        /// </summary>
        /// <param name="status">要初始化的武器状态</param>
        /// <param name="types">武器类型列表，null 表示使用所有武器类型</param>
        /// <param name="rarities">稀有度列表，null 表示使用所有稀有度</param>
        /// <param name="keepAffixes">是否保留额外词条的占位</param>
        /// <returns>生成的武器状态</returns>
        public static async UniTask<WeaponStatus> GetRandomStatusAsync(WeaponStatus status, WeaponType[] types, IEnumerable<ItemRarity> rarities, bool keepAffixes = false)
        {
            // When no entry is chosen or the asset fails to load, the status comes back unchanged
            // instead of null.
            status ??= new WeaponStatus(); // 确保 status 不为 null
            var selectedEntry = SelectRandomWeaponEntry(types, rarities);
            if (selectedEntry == null)
            {
                return status;
            }

            // The series' affix pool must be ready before GetRandomAffixes runs on the loaded
            // data.
            await WeaponModDataProvider.EnsureAffixPoolReadyAsync(selectedEntry.WeaponSeries);
            var selectedWeapon = await WeaponDataProvider.LoadWeaponAsync(selectedEntry.ID);
            if (!selectedWeapon)
            {
                return status;
            }

            status.SetData(selectedWeapon);
            status.GetRandomAffixes(keepAffixes);
            return status;
        }

        /// <summary>
        /// 根据具体类型和稀有度随机生成武器
        /// </summary>
        /// <param name="status">要初始化的武器状态</param>
        /// <param name="type">指定的武器类型</param>
        /// <param name="rarity">指定的稀有度</param>
        /// <param name="keepAffixes">是否保留额外词条的占位</param>
        /// <returns>生成的武器状态</returns>
        public static async UniTask<WeaponStatus> GetRandomStatusAsync(WeaponStatus status, WeaponType type, ItemRarity rarity, bool keepAffixes)
        {
            status ??= new WeaponStatus(); // 确保 status 不为 null
            // Wraps the single type and rarity in one-element arrays and then follows the same
            // path as the overload above.
            var selectedEntry = SelectRandomWeaponEntry(new[] { type }, new[] { rarity });
            if (selectedEntry == null)
            {
                return status;
            }

            await WeaponModDataProvider.EnsureAffixPoolReadyAsync(selectedEntry.WeaponSeries);
            var selectedWeapon = await WeaponDataProvider.LoadWeaponAsync(selectedEntry.ID);
            if (!selectedWeapon)
            {
                return status;
            }

            status.SetData(selectedWeapon);
            status.GetRandomAffixes(keepAffixes);
            return status;
        }

        /// <summary>
        /// 根据类型和稀有度随机选择武器条目
        /// </summary>
        /// <param name="types">武器类型列表，null 表示使用所有武器类型</param>
        /// <param name="rarities">稀有度列表，null 表示使用所有稀有度</param>
        /// <returns>选中的武器条目，如果没有可用武器则返回 null</returns>
        private static WeaponCatalogEntry SelectRandomWeaponEntry(IReadOnlyCollection<WeaponType> types, IEnumerable<ItemRarity> rarities)
        {
            // Uses the shared weapon RNG, so the result depends on its current state.
            var random = RngUtility.WeaponRng;
            WeaponUnlockState.EnsureReady();

            // 如果 types 为 null，则使用所有武器类型
            types ??= Array.Empty<WeaponType>();
            var availableRarities = rarities?.ToList() ?? new List<ItemRarity>();

            // Banned entries are removed, and sorting by ID gives a fixed order whatever order the
            // provider returns. Each pick therefore depends only on the RNG state.
            var candidateEntries = WeaponDataProvider.GetPickupCandidates(types, availableRarities)
                .Where(entry => !IsWeaponBanned(entry))
                .OrderBy(entry => entry.ID)
                .ToList();

            if (selectorConfig?.WeaponRarityWeight == null)
            {
                Debug.LogWarning("[WeaponUtility] SelectorConfig rarity weights are not ready.");
                return null;
            }

            // With no rarities requested, only rarities that actually have candidates are
            // weighted. A requested rarity with no weight in the config is never drawn.
            var availableRaritySet = availableRarities.Count > 0
                ? availableRarities.ToList()
                : candidateEntries.Select(entry => entry.Rarity).Distinct().ToList();

            // 按可用稀有度过滤 rarityWeights
            var rarityWeights = selectorConfig.WeaponRarityWeight
                .Where(kvp => availableRaritySet.Contains(kvp.Key))
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value);

            // Example: the weights are Common 60, Rare 30 and Epic 10, but there is no Epic
            // candidate. If Epic is drawn it is removed, and the next draw is between Common and
            // Rare. The loop ends with null only after every weighted rarity turns out empty.
            while (rarityWeights.Count > 0)
            {
                var selectedRarity = RandomHelper.SelectRarity(rarityWeights, random);
                var sameRarityEntries = candidateEntries
                    .Where(entry => entry.Rarity == selectedRarity)
                    .OrderBy(entry => entry.ID)
                    .ToList();

                if (sameRarityEntries.Count > 0)
                {
                    return RandomHelper.PickOne(sameRarityEntries, random);
                }

                rarityWeights.Remove(selectedRarity);
            }

            Debug.LogWarning("[WeaponUtility] No catalog weapon candidate was available.");
            return null;
        }

        public static List<WeaponCatalogEntry> GetRerollCandidateEntries(WeaponStatus source)
        {
            if (source?.WeaponData == null)
            {
                return new List<WeaponCatalogEntry>();
            }

            WeaponUnlockState.EnsureReady();

            var currentWeapon = source.WeaponData;
            // Passing an empty rarity array makes every rarity eligible. The current weapon's ID
            // is excluded, so an unlocked pool holding only that weapon gives no reroll.
            return WeaponDataProvider.GetPickupCandidates(new[] { currentWeapon.WeaponType }, Array.Empty<ItemRarity>())
                .Where(WeaponUnlockState.IsUnlocked)
                .Where(entry => entry.ID != currentWeapon.ID)
                .Where(entry => !IsWeaponBanned(entry))
                .OrderBy(entry => entry.ID)
                .ToList();
        }

        public static async UniTask<WeaponStatus> TryCreateRerolledStatusAsync(WeaponStatus source, Core core = null, CancellationToken cancellationToken = default)
        {
            var candidates = GetRerollCandidateEntries(source);
            if (candidates.Count == 0)
            {
                return null;
            }

            // Missing RNGs are created unseeded, so a reroll still works before any run has seeded
            // them.
            RngUtility.WeaponRng ??= new Random();
            RngUtility.EnhancementRng ??= new Random();
            RngUtility.AffixRng ??= new Random();
            var luck = GetRerollLuck(core);
            var selectedEntry = SelectRerollCandidate(candidates, luck);
            if (selectedEntry == null)
            {
                return null;
            }

            // Cancelling the token ends these awaits early with an OperationCanceledException. Any
            // candidate choice and any RNG draws already made are not undone.
            await WeaponModDataProvider.EnsureAffixPoolReadyAsync(selectedEntry.WeaponSeries)
                .AttachExternalCancellation(cancellationToken);
            await WeaponModDataProvider.EnsureForgePoolReadyAsync(selectedEntry.WeaponSeries)
                .AttachExternalCancellation(cancellationToken);

            var selectedWeapon = await WeaponDataProvider.LoadWeaponAsync(selectedEntry.ID)
                .AttachExternalCancellation(cancellationToken);
            if (!selectedWeapon)
            {
                return null;
            }

            var rolledStatus = new WeaponStatus();
            rolledStatus.SetData(selectedWeapon);

            // Enhancement is rolled first because the maximum affix count and the maximum forge
            // count both depend on the enhancement level read back from the status.
            var maxEnhancementLevel = weaponConfig.GetMaxEnhancementLevel(selectedWeapon.Rarity);
            var enhancementLevel = RollRerollCount(
                minInclusive: 0,
                maxInclusive: maxEnhancementLevel,
                decay: RerollEnhancementDecay,
                luck,
                RngUtility.EnhancementRng);
            if (enhancementLevel > 0)
            {
                rolledStatus.AddEnhancementLevel(enhancementLevel);
            }

            var affixCount = RollRerollAffixCount(selectedWeapon.Rarity, rolledStatus.EnhancementLevel, luck);
            rolledStatus.AddAffixes(affixCount);

            var maxForgeCount = weaponConfig.GetMaxForgeCount(rolledStatus.EnhancementLevel, selectedWeapon.Rarity);
            var forgeCount = RollRerollCount(
                minInclusive: 0,
                maxInclusive: maxForgeCount,
                decay: RerollForgeCountDecay,
                luck,
                RngUtility.AffixRng);
            // The forge count comes from the affix RNG, and SelectForges then picks that many
            // forges for the status.
            rolledStatus.SetForges(rolledStatus.SelectForges(forgeCount));

            return rolledStatus;
        }

        private static WeaponCatalogEntry SelectRerollCandidate(IReadOnlyList<WeaponCatalogEntry> candidates, float luck)
        {
            var availableRaritySet = candidates.Select(entry => entry.Rarity).Distinct().ToList();
            var rarityWeights = new Dictionary<ItemRarity, float>();
            foreach (var rarity in availableRaritySet)
            {
                // A rarity missing from the config weighs 1. A configured weight of zero or less
                // drops that rarity from the weighted draw.
                var weight = 1f;
                if (selectorConfig?.WeaponRarityWeight != null &&
                    selectorConfig.WeaponRarityWeight.TryGetValue(rarity, out var configuredWeight))
                {
                    weight = configuredWeight;
                }

                if (weight > 0f)
                {
                    rarityWeights[rarity] = weight;
                }
            }

            while (rarityWeights.Count > 0)
            {
                // This overload also takes the config and luck, unlike the draw for fresh weapons.
                var selectedRarity = RandomHelper.SelectRarity(rarityWeights, RngUtility.WeaponRng, selectorConfig, luck);
                var sameRarityEntries = candidates
                    .Where(entry => entry.Rarity == selectedRarity)
                    .OrderBy(entry => entry.ID)
                    .ToList();

                if (sameRarityEntries.Count > 0)
                {
                    return RandomHelper.PickOne(sameRarityEntries, RngUtility.WeaponRng);
                }

                rarityWeights.Remove(selectedRarity);
            }

            // Reached when every rarity had a non-positive weight. It then falls back to a uniform
            // pick over all candidates.
            if (candidates.Count <= 0)
            {
                return null;
            }

            var random = RngUtility.WeaponRng ?? (RngUtility.WeaponRng = new Random());
            return candidates[random.Next(candidates.Count)];
        }

        private static int RollRerollAffixCount(ItemRarity rarity, int enhancementLevel, float luck)
        {
            // A rarity missing from AffixesRange gives zero affixes. The configured minimum is
            // raised to at least 0 and lowered to the maximum if it exceeds it.
            var rarityRange = selectorConfig?.AffixesRange;
            if (rarityRange == null || !rarityRange.TryGetValue(rarity, out var affixRange))
            {
                return 0;
            }

            var minAffixes = Mathf.Max(0, affixRange.Min);
            var maxAffixes = weaponConfig.GetMaxAffixCount(rarity, enhancementLevel);
            if (maxAffixes <= 0)
            {
                return 0;
            }

            if (minAffixes > maxAffixes)
            {
                minAffixes = maxAffixes;
            }

            return RollRerollCount(
                minAffixes,
                maxAffixes,
                RerollAffixCountDecay,
                luck,
                RngUtility.AffixRng);
        }

        private static int RollRerollCount(int minInclusive, int maxInclusive, float decay, float luck, Random rng)
        {
            // A range of one value (or an inverted one) returns its lower bound without using the
            // RNG, and never a value below 0.
            if (maxInclusive <= minInclusive)
            {
                return Mathf.Max(0, minInclusive);
            }

            rng ??= new Random();

            var totalWeight = 0f;
            var weights = new float[maxInclusive - minInclusive + 1];
            var luckScale = selectorConfig ? selectorConfig.LuckScale : 300f;
            var luckStrength = selectorConfig ? selectorConfig.LuckStrength : 1.5f;
            // The log curve grows slowly with luck. With the default scale of 300, luck 300 gives
            // about 0.69 and luck 3000 about 2.40, and negative luck mirrors this below zero.
            var luckCurve = Mathf.Sign(luck) * Mathf.Log(1f + Mathf.Abs(luck) / Mathf.Max(0.000001f, luckScale));
            var range = maxInclusive - minInclusive;

            for (var i = 0; i < weights.Length; i++)
            {
                var value = minInclusive + i;
                var normalized = range > 0 ? (float)(value - minInclusive) / range : 0f;
                // Values below the middle of the range are scaled down and values above it scaled
                // up when luck is positive, and the reverse when it is negative. Example with
                // 0..2, decay 0.55 and strength 1.5: luck 0 gives weights 1, 0.55, 0.30 (value 0
                // about 54%), while luck 300 gives 0.59, 0.55, 0.51, nearly even.
                var valueLuckMultiplier = Mathf.Exp(luckStrength * luckCurve * (normalized - 0.5f));
                // A decay of 0 gives weight 1 only to the minimum (0^0 is 1), so the result is
                // always the minimum.
                var decayWeight = Mathf.Pow(Mathf.Clamp01(decay), value - minInclusive);
                weights[i] = Mathf.Max(0f, decayWeight * valueLuckMultiplier);
                totalWeight += weights[i];
            }

            if (totalWeight <= 0f)
            {
                return minInclusive;
            }

            // The roll falls in [0, total). The first value whose running sum reaches it wins, and
            // the final return of the maximum covers float rounding.
            var roll = (float)(rng.NextDouble() * totalWeight);
            var cumulative = 0f;
            for (var i = 0; i < weights.Length; i++)
            {
                cumulative += weights[i];
                if (roll <= cumulative)
                {
                    return minInclusive + i;
                }
            }

            return maxInclusive;
        }

        private static float GetRerollLuck(Core core)
        {
            // The given core's stats take precedence. Without a core it falls back to the
            // persistent player, and with neither it returns 0, which leaves the weights unbiased.
            if (core && core.TryGetCoreComponent<Stats>(out var coreStats))
            {
                return coreStats.GetMax(global::StatType.Luck);
            }

            if (!global::PersistentSingleton<Player>.Instance || !global::PersistentSingleton<Player>.Instance.Stats)
            {
                return 0f;
            }

            return global::PersistentSingleton<Player>.Instance.Stats.GetMax(global::StatType.Luck);
        }

        private static string FormatCollection<T>(IEnumerable<T> values)
        {
            if (values == null)
            {
                return "<null>";
            }

            // Null items and items whose text is empty are dropped. "<empty>" then means nothing
            // printable was left, which differs from "<null>" for a null collection.
            var list = values.Select(value => value?.ToString()).Where(value => !string.IsNullOrEmpty(value)).ToList();
            return list.Count > 0 ? string.Join(", ", list) : "<empty>";
        }

        /// <summary>
        /// 检查武器是否被禁用
        /// </summary>
        public static bool IsWeaponBanned(WeaponDataSO weaponData)
        {
            // Null counts as banned, which keeps null out of candidate lists.
            if (weaponData == null) return true;

            // 挑战运行中：只看挑战 ban
            var wcm = MonoSingleton<WeeklyChallengeManager>.Instance;
            // The checks are exclusive in this order: an active weekly run uses only the challenge
            // bans, then an active endless run uses its snapshot, and the player's own bans apply
            // only outside both.
            if (wcm != null && wcm.HasActiveRun)
            {
                return wcm.IsWeaponSeriesBanned(weaponData.WeaponSeries);
            }

            if (EndlessUtilities.HasActiveEndless)
            {
                return EndlessUtilities.IsWeaponBannedInSnapshot(weaponData.WeaponSeries);
            }

            // 常规：仅看个人 ban
            var series = weaponData.WeaponSeries;
            return CollectionBanAccess.IsPlayerWeaponBanned(series);
        }

        public static bool IsWeaponBanned(WeaponCatalogEntry entry)
        {
            // Same precedence as the overload above, keyed by the entry's series. The two
            // overloads must be kept in step.
            if (entry == null)
            {
                return true;
            }

            var wcm = MonoSingleton<WeeklyChallengeManager>.Instance;
            if (wcm != null && wcm.HasActiveRun)
            {
                return wcm.IsWeaponSeriesBanned(entry.WeaponSeries);
            }

            if (EndlessUtilities.HasActiveEndless)
            {
                return EndlessUtilities.IsWeaponBannedInSnapshot(entry.WeaponSeries);
            }

            return CollectionBanAccess.IsPlayerWeaponBanned(entry.WeaponSeries);
        }

        /// <summary>
        /// 检查武器是否在收藏列表中
        /// </summary>
        public static bool IsWeaponCollected(WeaponDataSO weaponData)
        {
            if (weaponData == null) return false;
            // Without a loaded collection list, no weapon counts as collected.
            if (SaveUtilities.CollectedWeaponIDs == null) return false;

            return SaveUtilities.CollectedWeaponIDs.Contains(weaponData.ID);
        }
    }
}
