using System;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 挂在 CG 动画 GameObject 上的事件分发器。
    /// animation event 函数直接定义在本类上，通过 OnAnimationEventTrigger 事件通知订阅者执行后续逻辑。
    /// </summary>
    public class CGAnimationEventTrigger : MonoBehaviour
    {
        /// <summary>
        /// Subscribers receive the CG type passed by the animation event.
        /// </summary>
        public event Action<CGAnimationType> OnAnimationEventTrigger;

        /// <summary>
        /// Called by an animation event on the clip.
        /// </summary>
        public void HandleIntroCGFinish(CGAnimationType type)
        {
            OnAnimationEventTrigger?.Invoke(type);
        }
    }
}
