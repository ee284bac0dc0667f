using System;
using System.Reflection;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 通过 Resources.Load 加载并缓存的配置基类（惰性单例）。
    /// 第一次访问 <see cref="Current"/> 时从 Resources 读取 SO，资源必须置于 Resources 文件夹下。
    /// Resources 资源会被打包进主包，不能依赖上下文变量绑定、无法在 Inspector 上挂载场景对象引用。
    /// </summary>
    /// <typeparam name="T">派生类类型（CRTP），用于资源加载与实例缓存的类型约束。</typeparam>
    public abstract class ConfigLoadSingleton<T> : ConfigBase
        where T : ConfigLoadSingleton<T>
    {
        public static T Current => _current.Value;

        /// <summary>
        /// Built once, thread-safe, on first access. A failed load caches null permanently, so
        /// later reads of Current also return null without retrying.
        /// </summary>
        static readonly Lazy<T> _current = new(() =>
        {
            string path = ResolvePath();
            var instance = Resources.Load<T>(path);
            if (instance == null)
            {
                // 加载失败时仅作警告并返回 null，日志中给出实际尝试的资源路径。
                Debug.LogWarning($"[{nameof(ConfigLoadSingleton<T>)}] Failed to load {typeof(T).Name} at {path}");
                return null;
            }

            // 强制调用一次派生类的 InitializeCurrent，让 ConfigLoadSingleton 也能通过统一回调参与初始化。
            instance.InitializeCurrent();
            return instance;
        }, isThreadSafe: true);

        static string ResolvePath()
        {
            var attr = Attribute.GetCustomAttribute(typeof(T), typeof(ConfigPathAttribute)) as ConfigPathAttribute;
            // Without the attribute, the path defaults to "Config/" plus the type name, for
            // example Config/SelectorConfig.
            return attr != null ? attr.Path : $"Config/{typeof(T).Name}";
        }
    }
}
