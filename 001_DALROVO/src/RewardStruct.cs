/*
 * A serializable Sprite plus a RewardPrefabEntry list; default(RewardStruct) leaves the list null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>完成度奖励的完整数据：图标与场景 Inspector 中选择的奖励预制体（合并、按类型去重后运行时实例化）。</summary>
    [Serializable]
    public struct RewardStruct
    {
        public Sprite Image;
        public List<RewardPrefabEntry> Rewards;
    }
}
