using System;

namespace DALROVO
{
    /// <summary>
    /// 用于注册/触发带subject无参&返回值事件。
    /// </summary>
    /// <typeparam name="T">事件类型</typeparam>
    /// <typeparam name="TSubject">事件subject类型</typeparam>
    public abstract class SubjectEvent<T, TSubject>
    {
        #region Register/Unregister/Trigger

        /// <summary>
        ///     订阅事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="action">指定事件的执行方法</param>
        public static void Register(TSubject subject, Action action)
        {
            // The subject is boxed as object, so value-type subjects are keyed by value equality
            // and reference subjects by their Equals, which is reference identity unless
            // overridden.
            POBEventManager.Register<T>(action, subject);
        }

        /// <summary>
        ///     退订事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="action">指定事件的执行方法</param>
        public static void Unregister(TSubject subject, Action action)
        {
            // The same subject value that was used at registration has to be passed here, or the
            // lookup misses and nothing is removed.
            POBEventManager.Unregister<T>(action, subject);
        }

        /// <summary>
        ///     触发事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        public static void Trigger(TSubject subject)
        {
            // Only listeners registered for this subject run; global listeners for T under the
            // null subject are not called.
            POBEventManager.Trigger<T>(subject);
        }

        #endregion
    }

    /// <summary>
    /// 用于注册/触发带subject带参&无返回值事件。
    /// </summary>
    /// <typeparam name="T">事件类型</typeparam>
    /// <typeparam name="TSubject">事件subject类型</typeparam>
    /// <typeparam name="TData">事件其他参数类型</typeparam>
    public abstract class SubjectEvent<T, TSubject, TData>
    {

        #region Register/Unregister/Trigger

        /// <summary>
        ///     订阅事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="action">指定事件的执行方法</param>
        public static void Register(TSubject subject, Action<TData> action)
        {
            // TData is not part of the key, so two SubjectEvent types with the same T and subject
            // but different TData would share one entry.
            POBEventManager.Register<T, TData>(action, subject);
        }

        /// <summary>
        ///     退订事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="action">指定事件的执行方法</param>
        public static void Unregister(TSubject subject, Action<TData> action)
        {
            POBEventManager.Unregister<T, TData>(action, subject);
        }

        /// <summary>
        ///     触发事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="data">其他参数声明</param>
        public static void Trigger(TSubject subject, TData data)
        {
            // Data comes first and subject second, the reverse of this method's own parameter
            // order.
            POBEventManager.Trigger<T, TData>(data, subject);
        }
        #endregion
    }
    
    /// <summary>
    /// 用于注册/触发带subject无参&有返回值事件。
    /// </summary>
    /// <typeparam name="T">事件类型</typeparam>
    /// <typeparam name="TSubject">事件subject类型</typeparam>
    /// <typeparam name="TReturn">返回类型</typeparam>
    public abstract class SubjectFuncEvent<T, TSubject, TReturn> where TReturn : struct
    {
        #region Register/Unregister/Trigger

        /// <summary>
        ///     订阅事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="func">指定事件的执行方法</param>
        public static void Register(TSubject subject, Func<TReturn> func)
        {
            // This resolves to the Func<TReturn> overload of Register, not the Action<TData> one,
            // because of the Func argument.
            POBEventManager.Register<T, TReturn>(func, subject);
        }

        /// <summary>
        ///     退订事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="func">指定事件的执行方法</param>
        public static void Unregister(TSubject subject, Func<TReturn> func)
        {
            POBEventManager.Unregister<T, TReturn>(func, subject);
        }

        /// <summary>
        ///     触发事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <returns>返回执行结果</returns>
        public static TReturn? Trigger(TSubject subject)
        {
            // Null when no handler is registered for this subject; with several handlers, only the
            // last one's value comes back.
            return POBEventManager.Trigger<T, TReturn>(subject);
        }
        #endregion
    }

    /// <summary>
    /// /// 用于注册/触发带subject带参&有返回值事件。
    /// </summary>
    /// <typeparam name="T">事件类型</typeparam>
    /// <typeparam name="TSubject">事件subject类型</typeparam>
    /// <typeparam name="TParam">参数类型</typeparam>
    /// <typeparam name="TReturn">返回类型</typeparam>
    public abstract class SubjectFuncEvent<T, TSubject, TParam, TReturn> where TReturn : struct
        {
        #region Register/Unregister/Trigger

        /// <summary>
        ///     订阅事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="func">指定事件的执行方法</param>
        public static void Register(TSubject subject, Func<TParam, TReturn> func)
        {
            POBEventManager.Register<T, TParam, TReturn>(func, subject);
        }

        /// <summary>
        ///     退订事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="func">指定事件的执行方法</param>
        public static void Unregister(TSubject subject, Func<TParam, TReturn> func)
        {
            POBEventManager.Unregister<T, TParam, TReturn>(func, subject);
        }

        /// <summary>
        ///     触发事件
        /// </summary>
        /// <param name="subject">指定事件的subject</param>
        /// <param name="param">其他参数声明</param>
        public static TReturn? Trigger(TSubject subject, TParam param)
        {
            // Returns the last registered handler's value, or null when no handler is registered
            // for this subject.
            return POBEventManager.Trigger<T, TParam, TReturn>(param, subject);
        }
        #endregion
    }
}
