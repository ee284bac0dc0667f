/*
 * Keeps, per data key, a list of handler objects and a cache of modifier lists grouped by the
 * source that added them, and keeps the two in step. Adding modifiers caches them and pushes them
 * to every handler already registered. Registering a handler later replays the whole cache to it.
 * Removing a source sends its accumulated list to the handlers before dropping it from the cache.
 * Because the maps are static fields of a generic class, each closed set of type arguments has its
 * own separate maps.
 */
using System.Collections.Generic;

namespace DALROVO.ModifierSystem
{
    /// <summary>
    /// 泛用修饰符管理系统，你可以用它制作 Buff 修饰符物品修饰符等等
    /// </summary>
    public abstract class ComponentModifierManagerBase<TData, THandler, TModifier>
        where THandler: IModifierAble<TModifier>
    {
        #region 静态属性和静态方法

        // 组件映射，相当于注册器
        // 物品 - 物品的使用者 映射关系
        public static readonly Dictionary<TData, List<THandler>> HandlerMap = new();
        // 修饰器映射，
        // Buff - （Buff来源 - 修饰符列表） 映射关系
        // 装备 - （装备来源 - 修饰符列表） 映射关系
        public static readonly Dictionary<TData, Dictionary<object, List<TModifier>>> ModifierMap = new();

        /// <summary>
        /// Registration replays every cached source's modifiers onto the handler, so a handler that
        /// registers late still gets them. The replay is skipped when the handler was already in the
        /// list.
        /// </summary>
        public static void RegisterHandler(THandler handler, 
            TData data)
        {
            if (!HandlerMap.ContainsKey(data))
            {
                HandlerMap[data] = new List<THandler>();
            }
            if (HandlerMap[data].Contains(handler))
            {
                return;
            }
            HandlerMap[data].Add(handler);
            // 将已有的修饰符应用到新注册的组件上
            if (ModifierMap.TryGetValue(data, out var sourceCache))
            {
                foreach (var entry in sourceCache)
                {
                    object source = entry.Key;
                    var modList = entry.Value;
                    handler.OnComponentsAdded(source, modList);
                }
            }
        }

        /// <summary>
        /// 移除组件
        /// </summary>
        public static void UnregisterHandler(THandler handler, 
            TData data)
        {
            if (!HandlerMap.TryGetValue(data, out var handlers))
            {
                return;
            }
            if (handlers.Remove(handler) == false)
            {
                return;
            }
            // Unregistering does not call OnComponentsRemoved, so the handler keeps whatever
            // modifiers it was given; the key itself is dropped once its last handler leaves.
            if (handlers.Count == 0)
            {
                HandlerMap.Remove(data);
            }
        }

        /// <summary>
        /// 添加由某一个来源指定的修饰符到物品
        /// </summary>
        public static void AddModifier(TData data, 
            List<TModifier> modifiers, 
            object source)
        {
            if (!ModifierMap.ContainsKey(data))
            {
                ModifierMap[data] = new Dictionary<object, List<TModifier>>();
            }
            if (!ModifierMap[data].ContainsKey(source))
            {
                ModifierMap[data][source] = new List<TModifier>();
            }
            // 缓存下来，供组件动态添加时使用
            ModifierMap[data][source].AddRange(modifiers);
            // 将修饰符应用到组件上，组件更改属性
            if (HandlerMap.TryGetValue(data, out var handlers))
            {
                foreach (var handler in handlers)
                {
                    // Handlers receive only this batch, while the cache holds every batch from the
                    // source: after adding [a] and then [b] from source S, each existing handler
                    // got two calls, but a handler registering now gets a single call with [a, b].
                    handler.OnComponentsAdded(source, modifiers);
                }
            }
        }
        /// <summary>
        /// 移除由某一个来源指定的修饰符的物品
        /// </summary>
        public static void RemoveAllModifierFromSource(TData data, 
            object source)
        {
            if (!(ModifierMap.TryGetValue(data, out var sourceCache)
                  && sourceCache.ContainsKey(source)))
            {
                return;
            }

            // The full accumulated list is sent, so in the example above removal passes [a, b] in
            // one OnComponentsRemoved call.
            var modList = sourceCache[source];
            if (HandlerMap.TryGetValue(data, out var handlers))
            {
                foreach (var handler in handlers)
                {
                    handler.OnComponentsRemoved(source, modList);
                }
            }
            // 从已有的修饰符缓存里清除，不再应用到新注册的组件上
            sourceCache.Remove(source);
            // Dropping the emptied entry makes GetModifiers return null again for this data.
            if (sourceCache.Count == 0)
            {
                ModifierMap.Remove(data);
            }
        }
        public static Dictionary<object, List<TModifier>> GetModifiers(TData data)
        {
            // Returns the live inner dictionary, not a copy, or null when no source has modifiers
            // cached for this data.
            return ModifierMap.GetValueOrDefault(data);
        }
        #endregion
    }
}
