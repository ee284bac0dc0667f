/*
 * Holds three static registries: modifiers that apply to every key, modifiers cached per key, and
 * the live Stat objects that keys have registered, each grouped by stat type. Adding modifiers
 * with a key, or with a non-empty set of keys, pushes them into that key's live stats and into its
 * cache. Adding with a null key or an empty set applies them to every live stat of the type and to
 * the global cache. RegisterStat resets a live stat and replays both caches into it, so a stat
 * registered after modifiers were added still receives them. Removal mirrors adding, and each add
 * or remove raises a change event. Each derived manager closes the generic type and so gets its
 * own registries.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem.StatsSystem;

namespace DALROVO.ModifierSystem
{
    public abstract class StatModifierManagerBase<TKey, TStatType>
    {
        // 全局修饰符
        public static readonly Dictionary<TStatType, Stat> GlobalModifiers = new();
        
        // 物品 - (物品属性类型 - 物品修饰符) 映射关系
        public static readonly Dictionary<TKey, Dictionary<TStatType, Stat>> DataStatModifiers = new();
        
        // 已注册使用属性系统的组件缓存
        // 组件 - (组件属性类型 - 属性)
        public static readonly Dictionary<TKey, Dictionary<TStatType, Stat>> RegisteredStats = new();

        #region 属性注册和取消注册

        public static void RegisterStat(TKey dataObject, TStatType statType, Stat stat, float baseValue)
        {
            // Clearing before Init means a Stat object that was registered before starts with no
            // modifiers, so the replay below does not stack on old ones.
            stat.StatModifiers.Clear();
            stat.Init(baseValue);
            
            // 应用缓存的物品修饰符
            if (DataStatModifiers.TryGetValue(dataObject, out var itemStatModifiers) &&
                itemStatModifiers.TryGetValue(statType, out var itemStatModifier))
            {
                // Cached modifiers are re-added with their own Source property, not the source
                // that was passed when they were added.
                foreach (var modifier in itemStatModifier.StatModifiers)
                {
                    stat.AddModifier(modifier, modifier.Source);
                }
            }
            // 应用缓存的全局修饰符
            if (GlobalModifiers.TryGetValue(statType, out var globalStatModifier))
            {
                // Global modifiers are added after the per-key ones for the same stat type.
                foreach (var modifier in globalStatModifier.StatModifiers)
                {
                    stat.AddModifier(modifier, modifier.Source);
                }
            }
            
            // 注册Stat到RegisteredStats
            if (!RegisteredStats.ContainsKey(dataObject))
            {
                RegisteredStats[dataObject] = new Dictionary<TStatType, Stat>();
            }
            // A stat already stored under this key and type is replaced without being cleared.
            RegisteredStats[dataObject][statType] = stat;
        }

        public static void UnregisterStat(TKey dataObject, TStatType statType, Stat stat)
        {
            // The stat passed in is cleared even when it was never registered, and the entry
            // removed is whatever is stored under the stat type, whether or not it is this object.
            stat.StatModifiers.Clear();
            if (RegisteredStats.TryGetValue(dataObject, out var registeredStats))
            {
                if (registeredStats.ContainsKey(statType))
                {
                    registeredStats.Remove(statType);
                }

                // The key is dropped once it has no registered stats left.
                if (registeredStats.Count == 0)
                {
                    RegisteredStats.Remove(dataObject);
                }
            }
        }

        #endregion
        
        #region 属性修饰符添加和移除

        public static void AddModifiers(TKey dataObject, Dictionary<TStatType, List<StatModifier>> modifiers, object source)
        {
            // A null key selects the global path.
            if (dataObject != null)
            {
                AddDataModifiers(dataObject, modifiers, source);
            }
            else
            {
                AddGlobalModifiers(modifiers, source);
            }
        }
        
        public static void AddModifiers(HashSet<TKey> dataObjects, Dictionary<TStatType, List<StatModifier>> modifiers,
            object source)
        {
            // An empty set means global, not nothing; a null set throws on Count.
            if (dataObjects.Count > 0)
            {
                foreach (var data in dataObjects)
                {
                    AddDataModifiers(data, modifiers, source);
                }
            }
            else
            {
                AddGlobalModifiers(modifiers, source);
            }
        }
        
          private static void AddDataModifiers(TKey data, Dictionary<TStatType, List<StatModifier>> modifiers, object source)
        {
            // 先缓存
            if (!DataStatModifiers.ContainsKey(data))
            {
                DataStatModifiers[data] = new Dictionary<TStatType, Stat>();
            }

            var itemStatModifiers = DataStatModifiers[data];
            
            // 将修饰符应用到组件上，组件更改属性
            if (RegisteredStats.TryGetValue(data, out var registeredStat))
            {
                foreach (var kv in modifiers)
                {
                    // Stat types the key has not registered are skipped here but still cached
                    // below, so they reach the stat when RegisterStat is later called for it.
                    if (registeredStat.TryGetValue(kv.Key, out var stat))
                    {
                        ApplyModifiers(kv.Value, stat, source);
                    }
                }
            }
            
            // 缓存修饰符
            foreach (var kv in modifiers)
            {
                if (!itemStatModifiers.TryGetValue(kv.Key, out var modifier))
                {
                    // The cache Stat is never initialised; it only holds modifiers.
                    modifier = new Stat();
                    itemStatModifiers[kv.Key] = modifier;
                }
                ApplyModifiers(kv.Value, modifier, source);
            }
            
            // Raised once per key, after both the live stats and the cache are updated.
            SubjectEvent<ItemModifiedEvent<TKey>, TKey>.Trigger(data);
        }

        private static void AddGlobalModifiers(
            Dictionary<TStatType, List<StatModifier>> modifiers, 
            object source)
        {
            foreach (var kv in modifiers)
            {
                // 将全局修饰符应用到所有已注册的组件上
                foreach (var registered in RegisteredStats.Values)
                {
                    // Every key that has registered this stat type is updated.
                    if (registered.TryGetValue(kv.Key, out var stat))
                    {
                        ApplyModifiers(kv.Value, stat, source);
                    }
                }
                // 应用全局修饰并缓存
                if (!GlobalModifiers.TryGetValue(kv.Key, out var statModifier))
                {
                    statModifier = new Stat();
                    GlobalModifiers[kv.Key] = statModifier;
                }
                ApplyModifiers(kv.Value, statModifier, source);
            }
            // One global event is raised after all stat types are processed, even when the
            // dictionary was empty.
            BaseEvent<ItemGlobalModifiedEvent>.Trigger();
        }

        /// <summary>
        /// Each modifier is passed with the explicit source, so the live stat and the cache receive
        /// the same source.
        /// </summary>
        private static void ApplyModifiers(IEnumerable<StatModifier> modifiers, Stat stat, object source)
        {
            foreach (var modifier in modifiers)
            {
                stat.AddModifier(modifier, source);
            }
        }
        
        
        public static void RemoveModifiers(TKey dataObject, Dictionary<TStatType, 
            List<StatModifier>> modifiers, object source)
        {
            if (dataObject != null)
            {
                RemoveDataModifiers(dataObject, modifiers, source);
            }
            else
            {
                RemoveGlobalModifiers(modifiers, source);
            }
        }

        public static void RemoveModifiers(HashSet<TKey> dataObjects, Dictionary<TStatType, 
            List<StatModifier>> modifiers, object source)
        {
            // As when adding, an empty set removes from the global cache and from every live stat.
            if (dataObjects.Count > 0)
            {
                foreach (var data in dataObjects)
                {
                    RemoveDataModifiers(data, modifiers, source);
                }
            }
            else
            {
                RemoveGlobalModifiers(modifiers, source);
            }
        }

        private static void RemoveDataModifiers(TKey data, Dictionary<TStatType, 
            List<StatModifier>> modifiers, object source)
        {
            // 清除缓存
            if (DataStatModifiers.TryGetValue(data, out var itemStatModifiers))
            {
                // Cache entries are cleared first, then the live stats; stat types absent from
                // either are ignored.
                foreach (var (statType, modifierList) in modifiers)
                {
                    // 对每个组件进行修饰符清除
                    if (itemStatModifiers.TryGetValue(statType, out var modifier))
                    {
                        foreach (var statModifier in modifierList)
                        {
                            modifier.RemoveModifier(statModifier, source);
                        }
                    }
                }
                // The key's cache stays while any stat type still holds modifiers: if one type is
                // emptied but another keeps a modifier, both entries remain, including the empty
                // Stat.
                if (AreAllStatsEmpty(itemStatModifiers))
                {
                    DataStatModifiers.Remove(data);
                }
            }
            // 对RegisteredStats中的基本属性进行修饰符清除
            if (RegisteredStats.TryGetValue(data, out var registeredStat))
            {
                foreach (var (statType, modifierList) in modifiers)
                {
                    if (registeredStat.TryGetValue(statType, out var stat))
                    {
                        foreach (var statModifier in modifierList)
                        {
                            stat.RemoveModifier(statModifier, source);
                        }
                    }
                }
            }
            // The event is raised even when the key had nothing cached or registered.
            SubjectEvent<ItemModifiedEvent<TKey>, TKey>.Trigger(data);
        }
        
        /// <summary>
        /// 检查物品属性是否为空
        /// </summary>
        private static bool AreAllStatsEmpty(Dictionary<TStatType, Stat> dict)
        {
            // All returns true for an empty dictionary, so a key whose cache holds no stat types
            // is removed.
            return dict.Values.All(stat => stat.StatModifiers.Count == 0);
        }

        private static void RemoveGlobalModifiers(Dictionary<TStatType, 
            List<StatModifier>> modifiers, object source)
        {
            foreach (var kv in modifiers)
            {
                var statType = kv.Key;
                var modifierList = kv.Value;
                // 清除待应用的修饰符的缓存
                if (GlobalModifiers.TryGetValue(statType, out var statModifier))
                {
                    // 清除已缓存的修饰符
                    foreach (var modifier in modifierList)
                    {
                        statModifier.RemoveModifier(modifier, source);
                    }
                    // A stat type's global cache entry is removed as soon as it has no modifiers,
                    // unlike per-key caches, which wait for all their types.
                    if (statModifier.StatModifiers.Count == 0)
                    {
                        GlobalModifiers.Remove(statType);
                    }
                }
                // 对已注册的组件的修饰符清除
                foreach (var registered in RegisteredStats.Values)
                {
                    // Removal reaches every registered stat of the type, so a global modifier
                    // leaves the stats of all keys at once.
                    if (registered.TryGetValue(statType, out var stat))
                    {
                        foreach (var modifier in modifierList)
                        {
                            stat.RemoveModifier(modifier, source);
                        }
                    }
                }
            }
            BaseEvent<ItemGlobalModifiedEvent>.Trigger();
        }

        #endregion
        
    }
}
