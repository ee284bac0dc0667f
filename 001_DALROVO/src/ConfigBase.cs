using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 所有配置 SO 的根基类。
    /// 派生类可以覆写：
    ///  - <see cref="InitializeCurrent"/>：同步初始化（如把自身挂到 <see cref="ConfigInitSingleton{T}.Current"/>）
    ///  - <see cref="InitializeAsync"/>：异步初始化（如读取 Addressables 引用、加载内含资源）
    /// </summary>
    [ManageableData]
    public class ConfigBase : Sirenix.OdinInspector.SerializedScriptableObject
    {
        /// <summary>同步初始化。默认空实现，需要的派生类自行覆写。</summary>
        public virtual void InitializeCurrent() { }

        /// <summary>异步初始化。默认直接完成。</summary>
        public virtual UniTask InitializeAsync() => UniTask.CompletedTask;
    }
}
