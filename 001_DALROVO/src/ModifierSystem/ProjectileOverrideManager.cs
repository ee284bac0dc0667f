/*
 * Maps an original projectile data asset to replacement assets, each tagged with a source, a
 * priority and an optional set of weapon IDs. Register keeps each list sorted by ascending
 * priority. Resolve scans a list from the highest priority down and returns the first replacement
 * whose weapon scope matches the spawning object. Unregister removes every entry a source added.
 * Entries are immutable structs, and all state lives in one static dictionary shared by every
 * caller.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.Projectiles;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.ModifierSystem
{
    /// <summary>
    /// 抛射物数据覆盖注册表（Override Layer）——**局部直接替换**机制。
    ///
    /// 与 Stat 修饰符管线<b>正交</b>：Stat 系统（<see cref="ProjectileStatModifierManager"/>）
    /// 处理数值修饰符的挂载与计算；本类处理"<b>数据资产</b>"
    /// 层面的**身份替换**。二者目标不同：前者改的是抛射物实例最终产出的数值，
    /// 本类改的是"旧数据 SO → 新数据 SO"的解析身份。
    ///
    /// 生命周期：
    /// 1. 系统层把覆写写入本表（<see cref="ProjectileOverrideManager.Register"/>）；
    /// 2. 抛射物 spawn 时调用 <see cref="ProjectileOverrideManager.Resolve"/> 解析最终数据；
    /// 3. 覆写来源移除时调用 <see cref="ProjectileOverrideManager.Unregister"/> 回滚。
    /// </summary>
    public readonly struct OverrideEntry
    {
        public readonly ProjectileDataSO Replacement;
        public readonly object Source;
        public readonly int Priority;
        /// <summary>
        /// 作用条件（可空表示全局）：当前仅支持武器 ID 子集过滤。
        /// </summary>
        public readonly IReadOnlyCollection<string> ScopeWeaponIds;

        public OverrideEntry(ProjectileDataSO replacement,
            object source,
            int priority,
            IReadOnlyCollection<string> scopeWeaponIds)
        {
            Replacement = replacement;
            Source = source;
            Priority = priority;
            ScopeWeaponIds = scopeWeaponIds;
        }
    }

    public static class ProjectileOverrideManager
    {
        // Key = 原始 ProjectileDataSO（SO 实例身份）
        // Value = 按 priority 升序排序的覆写条目列表（解析时从尾部倒序查找）
        private static readonly Dictionary<ProjectileDataSO, List<OverrideEntry>> Overrides = new();

        /// <summary>
        /// 注册覆写映射，自动按 priority 升序排序。
        /// 同优先级按注册顺序保留。
        /// </summary>
        public static void Register(ProjectileDataSO original, ProjectileDataSO replacement,
            object source, int priority = 0, IReadOnlyCollection<string> scopeWeaponIds = null)
        {
            // A missing original or replacement registers nothing.
            if (!original || !replacement)
            {
                return;
            }
            if (!Overrides.TryGetValue(original, out var list))
            {
                list = new List<OverrideEntry>();
                Overrides[original] = list;
            }
            // 插入排序：保持升序
            var entry = new OverrideEntry(replacement, source, priority, scopeWeaponIds);
            var insertIndex = list.Count;
            // Walks back from the end past entries of strictly higher priority and stops at the
            // first one that is lower or equal; with priorities [0, 5, 9], a new 5 lands at index
            // 2, after the existing 5, giving [0, 5, 5, 9].
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Priority <= priority)
                {
                    break;
                }
                insertIndex = i;
            }
            list.Insert(insertIndex, entry);
        }

        public static void Unregister(ProjectileDataSO original, object source)
        {
            if (!original || !Overrides.TryGetValue(original, out var list))
            {
                return;
            }
            // Iterating backwards keeps RemoveAt from skipping elements; sources are compared with
            // object ==, so by reference, and every entry from that source is removed.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                if (list[i].Source == source)
                {
                    list.RemoveAt(i);
                }
            }
            if (list.Count == 0)
            {
                Overrides.Remove(original);
            }
        }

        /// <summary>
        /// 查询最终使用的数据资产，按 priority 降序找首个满足作用条件的替换条目。
        /// 若无覆写返回原始数据。
        /// </summary>
        public static ProjectileDataSO Resolve(ProjectileDataSO original, object spawnSource)
        {
            // original must not be null, since a dictionary lookup with a null key throws.
            if (!Overrides.TryGetValue(original, out var list))
            {
                return original;
            }
            // Because equal priorities keep registration order, the most recently registered entry
            // wins a tie.
            for (var i = list.Count - 1; i >= 0; i--)
            {
                var entry = list[i];
                // 作用条件匹配：当前仅支持武器 ID 作用域
                if (entry.ScopeWeaponIds != null)
                {
                    // A scoped entry applies only when the spawn source is a WeaponDataSO whose ID
                    // is in the set; otherwise the scan moves on to the next lower priority. An
                    // entry with no scope matches any spawn source, including null.
                    if (spawnSource is not WeaponDataSO weapon ||
                        !entry.ScopeWeaponIds.Contains(weapon.ID))
                    {
                        continue;
                    }
                }
                return entry.Replacement;
            }
            return original;
        }

        /// <summary>
        /// 清空所有覆写
        /// </summary>
        public static void Clear()
        {
            Overrides.Clear();
        }

        /// <summary>
        /// Counts entries across all originals, walking every list on each read.
        /// </summary>
        public static int ActiveCount
        {
            get
            {
                var count = 0;
                foreach (var list in Overrides.Values)
                {
                    count += list.Count;
                }
                return count;
            }
        }
    }
}
