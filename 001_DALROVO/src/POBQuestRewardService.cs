/*
 * Grants quest rewards. A resource reward is turned into a ResourceType-to-amount dictionary,
 * optionally passed through the player's Stats component, and raised as an IncreaseResourceEvent
 * on the player's Core; any other reward calls its own Grant. The static helpers are also used by
 * POBResourceReward.Grant, so both routes give the same result.
 */
using System.Collections.Generic;
using TelnoLio.Quest;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// POB 任务奖励服务。
    /// 将 POBResourceReward 类型的奖励发放到玩家资源系统，其他奖励交由其自身的 Grant 处理。
    /// </summary>
    public sealed class POBQuestRewardService : IQuestRewardService
    {
        public bool Grant(QuestReward reward, QuestConfigSO quest)
        {
            if (reward is POBResourceReward pobResource)
            {
                return GrantResourceReward(pobResource, GetPlayerCore());
            }

            // A null reward counts as granted and returns true.
            return reward == null || reward.Grant();
        }

        public static CoreSystem.Core GetPlayerCore()
        {
            return PersistentSingleton<Player>.Instance != null
                ? PersistentSingleton<Player>.Instance.Core
                : null;
        }

        /// <summary>
        /// Returns false without raising an event when the reward has no positive amounts or no
        /// player Core is available.
        /// </summary>
        public static bool GrantResourceReward(POBResourceReward reward, CoreSystem.Core core)
        {
            if (reward == null || !reward.HasAnyResource())
            {
                return false;
            }

            if (core == null)
            {
                Debug.LogWarning("[Quest] Cannot grant POB resource reward because Player Core is unavailable.");
                return false;
            }

            var dict = reward.ToResourceDictionary();
            if (dict.Count == 0)
            {
                return false;
            }

            if (reward.ApplyStatModifier && core.TryGetCoreComponent<CoreSystem.Stats>(out var stats))
            {
                // GetModResource receives the same dictionary instance that is then passed to the
                // event.
                stats.GetModResource(dict);
            }

            SubjectEvent<IncreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>>.Trigger(core, dict);
            return true;
        }
    }
}
