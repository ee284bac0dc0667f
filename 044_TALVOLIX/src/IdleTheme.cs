/*
 * Defines an idle-mode theme asset holding an Addressable background prefab placed at a world
 * offset, an optional vision config and music, and resource rewards paid each cycle, with a cycle
 * length and an idle cap. BuildRewardsPerCycleDictionary folds the serialized reward list into a
 * lookup keyed by resource type.
 */
using DALROVO;
using Sirenix.OdinInspector;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    /// <summary>
    /// 挂机模式主题配置
    /// </summary>
    [CreateAssetMenu(fileName = "IdleTheme",menuName = "POB/IdleTheme")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class IdleTheme : SerializedScriptableObject
    {
        [Header("背景")] [Tooltip("背景预制体（Addressable 引用）")]
        public AssetReferenceGameObject BackgroundPrefab;

        [Tooltip("背景实例化到场景中的世界坐标偏移")]
        public Vector3 backgroundOffset = new Vector3(0, 500, 0);

        [Header("视觉")] [Tooltip("挂机模式视觉配置（光照/后处理/环境）。为空则使用 EffectsConfig.DefaultConfig")]
        public RoomVisionConfig visionConfig;

        [Header("音乐")] [Tooltip("挂机模式背景音乐。为空则不切换音乐")]
        public AudioReference music;

        [Header("收益")] [Tooltip("每周期发放的资源（ResourceType → 数量）")]
        public List<IdleRewardEntry> rewardsPerCycle = new List<IdleRewardEntry>() { new IdleRewardEntry() };

        [Tooltip("发放周期（秒）")] [Min(1f)]
        public float cycleSeconds = 60f;

        [Tooltip("最大挂机时长（秒）")] [Min(0f)]
        public float maxIdleSeconds = 8f * 3600f;

        /// <summary>将每周期奖励配置转为运行时字典</summary>
        public System.Collections.Generic.Dictionary<ResourceType, int> BuildRewardsPerCycleDictionary()
        {
            var dict = new System.Collections.Generic.Dictionary<ResourceType, int>();
            // A null list yields an empty dictionary instead of throwing.
            if (rewardsPerCycle == null)
            {
                return dict;
            }

            foreach (var entry in rewardsPerCycle)
            {
                // Null entries and zero or negative amounts are skipped, so they never create a
                // key.
                if (entry == null || entry.amount <= 0)
                {
                    continue;
                }

                // Duplicate resource types are summed: a missing key leaves current at 0, so
                // entries of 5 and 3 for one type give 8.
                dict.TryGetValue(entry.resourceType, out var current);
                dict[entry.resourceType] = current + entry.amount;
            }

            return dict;
        }
    }
}
