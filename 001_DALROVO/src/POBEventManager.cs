using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    ///     Revised Pure Functional Event System
    /// </summary>
    public static class POBEventManager
    {
        /// <summary>
        /// The key is the pair of subject and event type, so the same event type keyed by different
        /// subjects keeps separate listener lists, and a null subject is its own global key. Tuple
        /// equality uses each subject's Equals, so subjects that compare equal share one entry.
        /// </summary>
        public static readonly Dictionary<(object subject, Type type), Delegate>
            EventDictionary = new();

        /// <summary>
        /// Running at SubsystemRegistration empties the static table before a scene loads, so
        /// listeners left over from an earlier play session, which can survive when domain reload
        /// is off, never fire again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void RuntimeInitialization()
        {
            EventDictionary.Clear();
        }

        #region Null Event (void)

        /// <summary>
        ///     Register a void event with the specified subject.
        ///     If the handler is null throw an exception.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        public static void Register<T>(Action listener,
            [CanBeNull] object subject = null)
        {
            // Only the event type T goes into the key, not the delegate signature, so an Action
            // and an Action<TData> registered under the same T and subject meet in one
            // Delegate.Combine, which throws on the mismatched types.
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Combine);
        }

        /// <summary>
        ///     Unregister a void event with the specified subject.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        public static void Unregister<T>(Action listener,
            [CanBeNull] object subject = null)
        {
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Remove);
        }

        /// <summary>
        ///     Trigger a void event with the specified subject.
        /// </summary>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        public static void Trigger<T>([CanBeNull] object subject = null)
        {
            // The "as" cast makes a trigger with a signature that does not match the stored
            // delegate do nothing rather than throw; with no entry for the key, nothing runs
            // either.
            if (EventDictionary.TryGetValue((subject, typeof(T)), out var @delegate))
                (@delegate as Action)?.Invoke();
        }

        #endregion

        #region Action Event

        /// <summary>
        ///     Register a parameterized event with the specified subject.
        ///     If the handler is null throw an exception.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TData">Param type</typeparam>
        public static void Register<T, TData>(Action<TData> listener,
            [CanBeNull] object subject = null)
        {
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Combine);
        }

        /// <summary>
        ///     Unregister a parameterized event with the specified subject.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TData">Param type</typeparam>
        public static void Unregister<T, TData>(Action<TData> listener,
            [CanBeNull] object subject = null)
        {
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Remove);
        }

        /// <summary>
        ///     Trigger a parameterized event with the specified subject.
        /// </summary>
        /// <param name="data">Additional data</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TData">Param type</typeparam>
        public static void Trigger<T, TData>(TData data, [CanBeNull] object subject = null)
        {
            // An Action<TData> registered under a different TData for the same key fails this
            // cast, so the trigger is skipped without any error.
            if (EventDictionary.TryGetValue((subject, typeof(T)), out var @delegate))
                (@delegate as Action<TData>)?.Invoke(data);
        }

        /// <summary>
        /// Trigger <see cref="T"/> event but isolates each listener: an
        /// exception thrown by one handler is logged and does not prevent the
        /// remaining handlers from running. Use for broadcast events whose
        /// listeners are independent (reward settlement observers, UI sync).
        /// </summary>
        internal static void TriggerSafely<T, TData>(TData data, [CanBeNull] object subject = null)
        {
            // With no entry, or an entry of another delegate type, this returns before calling
            // anything, matching the plain Trigger.
            if (!EventDictionary.TryGetValue((subject, typeof(T)), out var @delegate))
                return;
            if (@delegate is not Action<TData> action)
                return;

            // The invocation list is taken once, in registration order, so each handler runs on
            // its own and a throw ends only that handler's call instead of the whole multicast
            // chain.
            foreach (var handler in action.GetInvocationList())
            {
                try
                {
                    ((Action<TData>)handler)(data);
                }
                catch (Exception exception)
                {
                    // A static lambda or a method with no declaring type still gets a label, so
                    // the log line itself cannot throw a second exception here.
                    var owner = handler.Method.DeclaringType?.FullName ?? "<unknown>";
                    // Only the message is logged, not the stack trace; the exception is swallowed
                    // and the loop carries on with the next handler.
                    Debug.LogError($"[Event] {typeof(T).Name} listener {owner}.{handler.Method.Name} failed: {exception.Message}");
                }
            }
        }
        #endregion

        #region Null Event Return

        /// <summary>
        ///     Register a void return event with the specified subject.
        ///     If the handler is null throw an exception.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TReturn">Return type</typeparam>
        public static void Register<T, TReturn>(Func<TReturn> listener,
            [CanBeNull] object subject = null)
        {
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Combine);
        }

        /// <summary>
        ///     Unregister a void return event with the specified subject.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TReturn">Return type</typeparam>
        public static void Unregister<T, TReturn>(Func<TReturn> listener,
            [CanBeNull] object subject = null)
        {
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Remove);
        }

        /// <summary>
        ///     Return the result of the void return event with the specified
        ///     subject.
        /// </summary>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TReturn">Return type</typeparam>
        /// <returns>
        ///     <remarks>
        ///         Return default value of TReturn when no handlers found.
        ///     </remarks>
        ///     Return result of the event.
        /// </returns>
        public static TReturn? Trigger<T, TReturn>([CanBeNull] object subject = null)
            where TReturn : struct
        {
            // With several handlers combined, invoking the multicast Func returns only the last
            // handler's result. Null means no entry for the key or a Func of another return type,
            // so callers can tell that apart from a real default(TReturn).
            return EventDictionary.TryGetValue((subject, typeof(T)), out var @delegate)
                ? (@delegate as Func<TReturn>)?.Invoke()
                : null;
        }

        #endregion

        #region Parametrized Event Return

        /// <summary>
        ///     Register a parameterized return event with the specified subject.
        ///     If the handler is null throw an exception.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TParam">Parameter type</typeparam>
        /// <typeparam name="TReturn">Return type</typeparam>
        public static void Register<T, TParam, TReturn>(Func<TParam, TReturn> listener,
            [CanBeNull] object subject = null)
        {
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Combine);
        }

        /// <summary>
        ///     Unregister a parameterized return event with the specified subject.
        /// </summary>
        /// <param name="listener">Event handler</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TParam">Parameter type</typeparam>
        /// <typeparam name="TReturn">Return type</typeparam>
        public static void Unregister<T, TParam, TReturn>(Func<TParam, TReturn> listener,
            [CanBeNull] object subject = null)
        {
            ModifyEventDelegate((subject, typeof(T)), listener, Delegate.Remove);
        }

        /// <summary>
        ///     Return the result of the parameterized return event with the
        ///     specified subject.
        /// </summary>
        /// <param name="param">Additional data</param>
        /// <param name="subject">Optional subject</param>
        /// <typeparam name="T">Event type</typeparam>
        /// <typeparam name="TParam">Parameter type</typeparam>
        /// <typeparam name="TReturn">Return type</typeparam>
        /// <returns>
        ///     <remarks>
        ///         Return default value of TReturn when no handlers found.
        ///     </remarks>
        ///     Return result of the event.
        /// </returns>
        public static TReturn? Trigger<T, TParam, TReturn>(TParam param,
            [CanBeNull] object subject = null) where TReturn : struct
        {
            // As with the parameterless return, only the last registered handler's value comes
            // back, and null means no matching handler was found.
            return EventDictionary.TryGetValue((subject, typeof(T)), out var @delegate)
                ? (@delegate as Func<TParam, TReturn>)?.Invoke(param)
                : null;
        }

        #endregion

        /// <summary>
        /// Use the specified delegate to modify the target event
        /// </summary>
        /// <param name="key">Event key (subject, type)</param>
        /// <param name="listener">Delegate to modify</param>
        /// <param name="modifyDelegateFunc">
        ///     Delegate that modifies the target delegate,
        ///     such as <see cref="Delegate.Combine(Delegate,Delegate)" /> or
        ///     <see cref="Delegate.Remove(Delegate,Delegate)" /> call.
        /// </param>
        private static void ModifyEventDelegate((object, Type) key,
            Delegate listener, Func<Delegate, Delegate, Delegate> modifyDelegateFunc)
        {
            // This check runs before any lookup, so a null listener throws on Unregister as well
            // as Register, even when nothing is registered under the key.
            if (listener == null)
                throw new ArgumentNullException(nameof(listener));

            // try to get the target delegate of the listener
            // if the target delegate is null then add the new delegate into the dictionary
            if (!EventDictionary.TryGetValue(key, out var @delegate))
            {
                // there is nothing found for unregistering,
                // just ignore the subscript and return it.
                if (modifyDelegateFunc != Delegate.Combine)
                    return;

                // The first listener for a key is stored as it is; later ones are combined onto
                // it. Removing a listener that was never added leaves the entry unchanged.
                EventDictionary[key] = listener;
                return;
            }

            // modify the target delegate combined with the listener
            var handle = modifyDelegateFunc(@delegate, listener);

            // remove the target delegate when the modified delegate is null,
            // else update the dictionary with the modified delegate.
            if (handle == null)
                EventDictionary.Remove(key);
            else
                EventDictionary[key] = handle;
        }
    }
}
