/*
 * Base for parts that hang off a Core entity. It finds its Core lazily on the same GameObject or a
 * parent, registers itself with it in Awake, and offers empty per-frame hooks that derived parts
 * override. When no Core is found, Awake logs the object's hierarchy path and scene and skips
 * registration.
 */
using UnityEngine;
using Sirenix.OdinInspector;

namespace DALROVO.CoreSystem
{
    public class CoreComponent : SerializedMonoBehaviour
    {
        private Core _core;
        
        /// <summary>
        /// Unity's overloaded null check means a destroyed cached Core is searched for again; the
        /// parent search includes inactive objects.
        /// </summary>
        protected Core core =>  _core ? _core : (_core = TryGetComponent<Core>(out var ownCore) ? ownCore : transform.GetComponentInParent<Core>(true));
        protected static CoreCompConfig config => ConfigInitSingleton<CoreCompConfig>.Current;
        
        /// <summary>
        /// 获取当前Core实体的游戏时钟实例。
        /// 此属性内部调用 GameplayClock.For(core)。
        /// </summary>
        protected IGameplayClock CoreGameplayClock => GameplayClock.For(core);

        /// <summary>
        /// 【延迟注册】派生类 Awake 必须调用 base.Awake()。
        /// 修复 Core.Activate 早于 NPC.Awake 时 InitComponent 抛 NullReferenceException。
        /// 同时把"core 缺失"作为诊断信号打印出来，便于在 NPC 自启失败时一眼定位。
        /// </summary>
        protected virtual void Awake()
        {
            // Reading the property here performs the lookup and caches the result for later calls.
            var resolvedCore = core;
            if (resolvedCore == null)
            {
                Debug.LogError($"[CoreComponent] {GetType().Name} missing Core. {BuildDiagnosticContext()}", this);
                return;
            }

            resolvedCore.AddComponent(this);
        }

        public virtual void LogicUpdate()
        {
            
        }

        public virtual void PhysicUpdate()
        {
            
        }

        protected string BuildDiagnosticContext(Core resolvedCore = null)
        {
            // Unlike the core property, this fallback parent search skips inactive objects.
            var actualCore = resolvedCore ? resolvedCore : (TryGetComponent<Core>(out var ownCore) ? ownCore : GetComponentInParent<Core>());
            var coreRoot = actualCore != null && actualCore.Root != null ? GetTransformPath(actualCore.Root.transform) : "null";
            var sceneName = gameObject.scene.IsValid() ? gameObject.scene.path : "<no scene>";
            return $"Path={GetTransformPath(transform)}; Scene={sceneName}; CorePath={(actualCore != null ? GetTransformPath(actualCore.transform) : "<none>")}; Core.Root={coreRoot}{BuildPrefabDiagnosticContext()}";
        }
        private string BuildPrefabDiagnosticContext() => string.Empty;

        /// <summary>
        /// Builds a slash-separated path from the root down, such as Root/Body/Senses; a null
        /// target yields "&lt;null&gt;".
        /// </summary>
        private static string GetTransformPath(Transform target)
        {
            if (target == null)
            {
                return "<null>";
            }

            var path = target.name;
            while (target.parent != null)
            {
                target = target.parent;
                path = $"{target.name}/{path}";
            }

            return path;
        }
    }
}
