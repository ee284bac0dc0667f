/*
 * Quest reward that holds a list of resource type and amount entries. ToResourceDictionary merges
 * them into per-type totals, which drive the preview text, the HasAnyResource check and granting
 * through POBQuestRewardService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelnoLio.Quest;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// POB 任务资源奖励。
    /// POBQuestRewardService 检测到此类型后，将 Resources 中的资源增量通过
    /// SubjectEvent&lt;IncreaseResourceEvent, Core, Dictionary&lt;ResourceType,int&gt;&gt; 发放。
    /// </summary>
    [Serializable]
    public sealed class POBResourceReward : QuestReward
    {
        [Tooltip("POB resource amounts granted when this quest reward is paid out.")]
        public List<POBResourceRewardEntry> Resources = new();

        [Tooltip("Apply POB stat/resource modifiers before raising the resource gain event.")]
        public bool ApplyStatModifier = true;

        public override string RewardType => "POBResource";

        public override bool Grant() => POBQuestRewardService.GrantResourceReward(this, POBQuestRewardService.GetPlayerCore());

        public override string GetPreviewText()
        {
            var dict = ToResourceDictionary();
            if (dict.Count == 0)
            {
                return string.Empty;
            }

            // Types are sorted by enum name with ordinal comparison so the order is stable, and
            // each is rendered as the localized name followed by +amount, joined by spaces.
            return string.Join(" ", dict
                .OrderBy(pair => pair.Key.ToString(), StringComparer.Ordinal)
                .Select(pair => $"{POBQuestLocalization.ResolveResourceName(pair.Key)} +{pair.Value}"));
        }

        public bool HasAnyResource()
        {
            return ToResourceDictionary().Count > 0;
        }

        /// <summary>
        /// Null entries and amounts of zero or less are dropped, and duplicate types are summed,
        /// e.g. entries (T,2), (T,3), (T,0) give T → 5; a null list gives an empty dictionary.
        /// </summary>
        public Dictionary<ResourceType, int> ToResourceDictionary()
        {
            var result = new Dictionary<ResourceType, int>();
            if (Resources == null)
            {
                return result;
            }

            foreach (var entry in Resources)
            {
                if (entry == null || entry.Amount <= 0)
                {
                    continue;
                }

                result.TryGetValue(entry.ResourceType, out var current);
                result[entry.ResourceType] = current + entry.Amount;
            }

            return result;
        }
    }
}
