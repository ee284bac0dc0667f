/*
 * Folds reward grants into a resource-to-amount dictionary and raises IncreaseResourceEvent on the
 * player's Core. A batch is accepted only when every entry is valid and parses to Scrap.
 * TryApplyRewards treats a null or empty list as success with a zero report. It returns false
 * without raising the event when the payload cannot be built or no Core exists, and otherwise
 * reports the number of grants.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// 把结算成果折叠成资源字典后以 IncreaseResourceEvent 发出。
    /// 只入账 ResourceType.Scrap。
    /// </summary>
    public sealed class ExtractionMetaRewardEventApplier : IExtractionRewardApplier
    {
        public bool TryApplyRewards(List<ExtractionRewardGrant> rewards, out ExtractionRewardApplyReport report)
        {
            // Set to zero first so every false return leaves a count of 0.
            report = new ExtractionRewardApplyReport(0);
            if (rewards == null || rewards.Count == 0)
            {
                return true; // 无奖励视为成功。
            }

            if (!TryBuildMetaPayload(rewards, out var payload))
            {
                return false; // 整包原子拒绝。
            }

            // 无活动 Core 时返回 false。
            var core = global::PersistentSingleton<DALROVO.Player>.Instance != null
                ? global::PersistentSingleton<DALROVO.Player>.Instance.Core
                : null;
            if (core == null)
            {
                return false;
            }

            IncreaseResourceEvent.Trigger(core, payload);
            // Counts grant entries, not amounts: three Scrap grants of 5 give a count of 3 and one
            // payload entry of 15.
            report = new ExtractionRewardApplyReport(rewards.Count);
            return true;
        }

        /// <summary>纯函数：把成果列表折叠成 ResourceType→数量 字典。
        /// 含未知/非白名单条目则整体 false（原子拒绝）。</summary>
        internal static bool TryBuildMetaPayload(
            List<ExtractionRewardGrant> rewards,
            out Dictionary<global::ResourceType, int> payload)
        {
            // Created before the null check, so callers get an empty dictionary even on failure.
            payload = new Dictionary<global::ResourceType, int>();
            if (rewards == null)
            {
                return false;
            }

            foreach (var reward in rewards)
            {
                if (reward == null || !reward.IsValid)
                {
                    return false;
                }

                // RewardId 经此解析成 ResourceType（例如 "Scrap" -> ResourceType.Scrap）。
                if (!System.Enum.TryParse(reward.RewardId, out global::ResourceType resourceType))
                {
                    return false; // 未知资源 ID -> 原子拒绝整包。
                }

                // 白名单：只接受 Scrap。
                if (resourceType != global::ResourceType.Scrap)
                {
                    return false;
                }

                payload.TryGetValue(resourceType, out var current);
                // Grants for the same resource are summed into one entry.
                payload[resourceType] = current + reward.Quantity;
            }

            // 空列表时返回 false。
            return payload.Count > 0;
        }
    }
}
