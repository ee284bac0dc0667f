using System;
using JetBrains.Annotations;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    ///     用于注册/触发没有参数与返回值的事件。
    /// </summary>
    /// <typeparam name="T">事件类型</typeparam>
    public abstract class BaseEvent<T>
    {
        #region Register/Unregister/Trigger

        /// <summary>
        ///     订阅事件
        /// </summary>
        /// <param name="listener">指定事件的执行方法</param>
        public static void Register([NotNull]Action listener)
        {
            // Always uses the null subject key, so these listeners never fire for SubjectEvent
            // triggers of the same T that pass a non-null subject.
            POBEventManager.Register<T>(listener);
        }

        /// <summary>
        ///     退订事件
        /// </summary>
        /// <param name="listener">指定事件的执行方法</param>
        /// <exception cref="ArgumentNullException">listener is null</exception>
        public static void Unregister([NotNull] Action listener)
        {
            // Delegate.Remove matches on target and method, so a lambda written again at
            // unregister time is a new delegate and removes nothing.
            POBEventManager.Unregister<T>(listener);
        }

        /// <summary>
        ///     触发事件
        /// </summary>
        public static void Trigger()
        {
            // The global key has a null subject, so only listeners registered without a subject
            // run.
            POBEventManager.Trigger<T>();
        }

        #endregion
    }

    /// <summary>
    ///     用于注册/触发没有返回值的带参数事件。
    /// </summary>
    /// <typeparam name="T">事件类型</typeparam>
    /// <typeparam name="TData">事件参数类型</typeparam>
    public abstract class BaseEvent<T, TData>
    {
       #region Register/Unregister/Trigger

        /// <summary>
        ///     订阅事件
        /// </summary>
        /// <param name="listener">指定事件的执行方法</param>
        public static void Register(Action<TData> listener)
        {
            // Keyed by T alone, so BaseEvent<T> and BaseEvent<T, TData> sharing one T would
            // collide in the same entry.
            POBEventManager.Register<T, TData>(listener);
        }

        /// <summary>
        ///     退订事件
        /// </summary>
        /// <param name="listener">指定事件的执行方法</param>
        /// <exception cref="ArgumentNullException">listener is null</exception>
        public static void Unregister(Action<TData> listener)
        {
            // A null listener throws ArgumentNullException from the manager.
            POBEventManager.Unregister<T, TData>(listener);
        }

        /// <summary>
        ///     触发事件
        /// </summary>
        /// <param name="data"> 需要传递参数</param>
        public static void Trigger(TData data)
        {
            // If no listener with a matching Action<TData> is registered for T, this does nothing.
            POBEventManager.Trigger<T, TData>(data);
        }

        #endregion
    }
}
