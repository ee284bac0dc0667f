using System;
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.Core
{
    /// <summary>
    /// Named event bus of the framework: handlers subscribe to an event name with the payload type
    /// they expect, and Trigger calls every handler of that name and type in subscription order.
    /// </summary>
    public static class EventManager
    {
        private static readonly Dictionary<(string, Type), Delegate> Handlers = new Dictionary<(string, Type), Delegate>();

        public static void Subscribe<T>(string eventName, Action<T> handler)
        {
            if (string.IsNullOrEmpty(eventName) || handler == null)
                return;

            var key = (eventName, typeof(T));
            Handlers.TryGetValue(key, out Delegate current);
            Handlers[key] = Delegate.Combine(current, handler);
        }

        public static void Unsubscribe<T>(string eventName, Action<T> handler)
        {
            if (string.IsNullOrEmpty(eventName) || handler == null)
                return;

            var key = (eventName, typeof(T));
            if (!Handlers.TryGetValue(key, out Delegate current))
                return;

            Delegate remaining = Delegate.Remove(current, handler);
            if (remaining == null)
                Handlers.Remove(key);
            else
                Handlers[key] = remaining;
        }

        /// <summary>
        /// A handler that throws is logged and the remaining handlers still run.
        /// </summary>
        public static void Trigger<T>(string eventName, T data)
        {
            if (string.IsNullOrEmpty(eventName) || !Handlers.TryGetValue((eventName, typeof(T)), out Delegate current))
                return;

            foreach (Delegate handler in current.GetInvocationList())
            {
                try
                {
                    ((Action<T>)handler)(data);
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }
        }
    }
}
