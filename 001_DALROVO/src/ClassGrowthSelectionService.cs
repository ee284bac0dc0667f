/*
 * Runs class-growth choices on top of buff stacks. A growth counter buff records how many choices
 * were earned, and each chosen option is itself a buff held at one stack. Pending choices are
 * therefore derived rather than stored: earned counter stacks minus configured options already
 * held. Grant adds a counter stack and open sends a request to the selection router. Candidates
 * then draws two distinct unheld options, and commit applies the chosen option, which lowers
 * pending without touching the counter.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 职业成长选择的唯一运行时逻辑。候选面板和共享拾取物都通过它解决请求，
    /// 禁止在 UI 或掉落物内复制候选、队列和属性应用规则。
    /// </summary>
    public static class ClassGrowthSelectionService
    {
        /// <summary>
        /// The number of options offered per choice. TryGetCandidates succeeds only when exactly
        /// this many are found.
        /// </summary>
        public const int ChoiceCount = 2;

        /// <summary>
        /// 授予一次成长计数。若计数已满或授予未生效，返回 false。
        /// </summary>
        public static bool TryGrantEntitlement(Core core, BuffType growthCounterBuffType)
        {
            // A max of 0 means the buff data could not be resolved, so the grant is refused rather
            // than applying an unknown buff.
            int maxStacks = GetConfiguredMaxStacks(growthCounterBuffType);
            int before = GetCurrentStacks(core, growthCounterBuffType);
            if (maxStacks <= 0 || before >= maxStacks)
            {
                return false;
            }

            ApplyOneStack(core, growthCounterBuffType, nameof(ClassGrowthSelectionService));
            // ApplyOneStack only raises an event, so success is checked by re-reading the stack
            // count. For example, before=1 and after=2 returns true; an unchanged count is logged
            // and returns false.
            if (GetCurrentStacks(core, growthCounterBuffType) > before)
            {
                return true;
            }

            LogFailure("GrantEntitlement", core, growthCounterBuffType, before, candidateCount: 0);
            return false;
        }

        /// <summary>
        /// 选择数量始终为一；只有候选成功打开后返回 true。
        /// </summary>
        public static bool TryOpenPickupSelection(Core core, BuffType growthCounterBuffType)
        {
            if (!TryGetContext(core, growthCounterBuffType, out ClassTierData tierData, out int pending) || pending <= 0)
            {
                return false;
            }

            // A pickup always requests a single choice, even if several are pending.
            return GameplaySelectionPanelRouter.TryOpenClassGrowthSelection(
                new ClassGrowthSelectionRequest(core, growthCounterBuffType, 1));
        }

        /// <summary>
        /// 一次性打开全部待选次数。
        /// </summary>
        public static bool TryOpenAllPending(Core core)
        {
            Player player = PersistentSingleton<Player>.Instance;
            ClassTierData tierData = player ? player.CurrentTierData : null;
            // The counter type is taken from the player's current tier here, not from a caller.
            // The request then covers the whole pending count at once.
            if (!player || player.Core != core || tierData == null || !tierData.HasGrowth)
            {
                return false;
            }

            BuffType counter = tierData.GrowthBuffType;
            if (!TryGetContext(core, counter, out _, out int pending) || pending <= 0)
            {
                return false;
            }

            return GameplaySelectionPanelRouter.TryOpenClassGrowthSelection(
                new ClassGrowthSelectionRequest(core, counter, pending));
        }

        public static bool TryGetCandidates(Core core, BuffType growthCounterBuffType, out IReadOnlyList<BuffType> candidates)
        {
            // Callers always receive a non-null list, which stays empty on every early failure.
            candidates = Array.Empty<BuffType>();
            if (!TryGetContext(core, growthCounterBuffType, out ClassTierData tierData, out int pending) || pending <= 0)
            {
                return false;
            }

            HashSet<BuffType> selectedOptions = GetSelectedOptions(core, tierData.GrowthOptions);
            // One shared generator is created lazily and reused across calls. Assigning it inside
            // the ?? stores it for later calls.
            System.Random rng = RngUtility.ClassGrowthRng ?? (RngUtility.ClassGrowthRng = new System.Random());
            // Options already held and options whose buff data cannot be resolved are both
            // excluded before the draw.
            candidates = SelectCandidates(tierData.GrowthOptions, selectedOptions, ChoiceCount, rng, IsOptionDataAvailable);
            if (candidates.Count == ChoiceCount)
            {
                return true;
            }

            LogFailure("ResolveCandidates", core, growthCounterBuffType, GetCurrentStacks(core, growthCounterBuffType), candidates.Count);
            return false;
        }

        public static bool TryCommitOption(Core core, BuffType growthCounterBuffType, BuffType optionBuffType)
        {
            if (!TryGetContext(core, growthCounterBuffType, out ClassTierData tierData, out int pending) || pending <= 0)
            {
                return false;
            }

            // The option must be one of the current tier's configured options. Otherwise an
            // arbitrary buff could be applied through this path.
            if (tierData.GrowthOptions == null || !tierData.GrowthOptions.Contains(optionBuffType))
            {
                return false;
            }

            if (!IsOptionDataAvailable(optionBuffType))
            {
                return false;
            }

            // An option already held is refused. Each option can be chosen at most once, which
            // keeps the selected count in TryGetContext equal to the number of commits.
            if (GetCurrentStacks(core, optionBuffType) > 0)
            {
                return false;
            }

            ApplyOneStack(core, optionBuffType, nameof(ClassGrowthSelectionService));
            // Success requires the stack to be exactly 1 after applying. The earned count logged
            // on failure is the counter's stacks, not the option's.
            if (GetCurrentStacks(core, optionBuffType) == 1)
            {
                return true;
            }

            LogFailure("CommitOption", core, growthCounterBuffType, GetCurrentStacks(core, growthCounterBuffType), 0);
            return false;
        }

        public static int GetPendingCount(Core core, BuffType growthCounterBuffType)
        {
            return TryGetContext(core, growthCounterBuffType, out _, out int pending) ? pending : 0;
        }

        public static int GetCurrentStacks(Core core, BuffType buffType)
        {
            if (!core || !core.TryGetCoreComponent(out BuffReceiver receiver))
            {
                return 0;
            }

            return receiver.GetTotalStacks(buffType);
        }

        public static int GetConfiguredMaxStacks(BuffType buffType)
        {
            if (!POBAssets.BuffByType.TryGetValue(buffType, out var data) || !data)
            {
                Debug.LogWarning($"[ClassGrowth] BuffByType cannot resolve {buffType}; check Buff Addressables registration.");
                return 0;
            }

            // The value is truncated by the int cast, so a configured 2.9 yields 2.
            int maxStacks = (int)data.GetBuffValue(BuffStatType.MaxStacks);
            // 未配置 MaxStacks 时上限按 1 处理。
            return maxStacks > 0 ? maxStacks : 1;
        }

        public static bool TryGetOptionData(BuffType optionBuffType, out BuffData buffData)
        {
            // Fails both when the type is not registered and when the registered asset is null or
            // destroyed.
            return POBAssets.BuffByType.TryGetValue(optionBuffType, out buffData) && buffData;
        }

        /// <summary>
        /// 纯候选逻辑（可测试）：按随机次序取前 choiceCount 个不同且有效的
        /// 未选候选；数量不足时只以无副作用方式返回空序列。
        /// </summary>
        public static IReadOnlyList<BuffType> SelectCandidates(
            IEnumerable<BuffType> configuredOptions,
            ISet<BuffType> selectedOptions,
            int choiceCount,
            System.Random rng,
            Func<BuffType, bool> isAvailable = null)
        {
            // Invalid input returns the shared empty array, so nothing is allocated and the
            // generator is not advanced.
            if (configuredOptions == null || choiceCount <= 0 || rng == null)
            {
                return Array.Empty<BuffType>();
            }

            var available = new List<BuffType>();
            var configured = new HashSet<BuffType>();
            foreach (BuffType option in configuredOptions)
            {
                // HashSet.Add returns false for repeats, so duplicate configured entries are
                // counted once. A null selected set or a null filter means nothing is excluded on
                // that test.
                if (configured.Add(option)
                    && (selectedOptions == null || !selectedOptions.Contains(option))
                    && (isAvailable == null || isAvailable(option)))
                {
                    available.Add(option);
                }
            }

            // With fewer eligible options than requested, the result is empty rather than partial,
            // and the generator is left untouched.
            if (available.Count < choiceCount)
            {
                return Array.Empty<BuffType>();
            }

            // A partial Fisher–Yates shuffle fixes only the first choiceCount slots. For example,
            // with [A,B,C,D], Next(0,4)=2 gives [C,B,A,D], then Next(1,4)=3 gives [C,D,A,B], so
            // [C,D] is returned.
            for (int i = 0; i < choiceCount; i++)
            {
                int swap = rng.Next(i, available.Count);
                (available[i], available[swap]) = (available[swap], available[i]);
            }

            return available.GetRange(0, choiceCount);
        }

        private static bool TryGetContext(Core core, BuffType growthCounterBuffType, out ClassTierData tierData, out int pending)
        {
            tierData = null;
            pending = 0;

            Player player = PersistentSingleton<Player>.Instance;
            if (!core || !player || player.Core != core)
            {
                return false;
            }

            tierData = player.CurrentTierData;
            // The counter must match the current tier's growth buff. A counter from another class
            // or tier yields no context and zero pending.
            if (tierData == null || !tierData.HasGrowth || tierData.GrowthBuffType != growthCounterBuffType)
            {
                return false;
            }

            int earned = GetCurrentStacks(core, growthCounterBuffType);
            int selected = GetSelectedOptions(core, tierData.GrowthOptions).Count;
            // For example, 3 counter stacks with 2 options held gives pending 1. Options held
            // beyond earned counts are clamped to 0 instead of going negative.
            pending = Mathf.Max(0, earned - selected);
            return true;
        }

        private static HashSet<BuffType> GetSelectedOptions(Core core, IEnumerable<BuffType> configuredOptions)
        {
            var selected = new HashSet<BuffType>();
            if (configuredOptions == null)
            {
                return selected;
            }

            foreach (BuffType option in configuredOptions)
            {
                // Any positive stack counts as selected. A null or missing core reads as 0 stacks,
                // so nothing counts.
                if (GetCurrentStacks(core, option) > 0)
                {
                    selected.Add(option);
                }
            }

            return selected;
        }

        private static bool IsOptionDataAvailable(BuffType option)
        {
            return TryGetOptionData(option, out _);
        }

        private static void ApplyOneStack(Core core, BuffType buffType, string source)
        {
            if (!core)
            {
                return;
            }

            var info = new BuffAbleInfo();
            info.SetStacks(1);
            // The stack is requested through a subject event addressed to this core with a
            // one-entry buff map. Whether it applied is only visible afterwards through
            // GetCurrentStacks.
            SubjectEvent<BuffEvent, Core, (string source, Core core, Dictionary<BuffType, BuffAbleInfo> dict)>.Trigger(
                core,
                (source, core, new Dictionary<BuffType, BuffAbleInfo> { [buffType] = info }));
        }

        private static void LogFailure(string stage, Core core, BuffType counter, int earned, int candidateCount)
        {
            Player player = PersistentSingleton<Player>.Instance;
            string classType = player ? player.CurrentClassType.ToString() : "None";
            string tier = player ? player.CurrentClassTier.ToString() : "None";
            // Selected and pending are recomputed at log time for diagnostics. With no player or
            // no core they are reported as 0.
            int selected = player && core ? GetSelectedOptions(core, player.CurrentTierData?.GrowthOptions).Count : 0;
            int pending = core ? GetPendingCount(core, counter) : 0;
            Debug.LogWarning($"[ClassGrowth] {stage} failed. Class={classType}, Tier={tier}, Counter={counter}, " +
                             $"Earned={earned}, Selected={selected}, Pending={pending}, CandidateCount={candidateCount}.");
        }
    }
}
