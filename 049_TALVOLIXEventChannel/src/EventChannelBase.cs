using System.Collections.Generic;
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    /// <summary>
    /// A ScriptableObject channel: Raise hands the value to every registered listener. Listeners may unregister while the event is raised.
    /// </summary>
    public abstract class EventChannelBase<T> : ScriptableObject
    {
        private readonly List<IEventChannelListener<T>> listeners = new List<IEventChannelListener<T>>();

        public void Raise(T value)
        {
            // Iterates a copy, newest first, so listeners added or removed during the raise do not
            // disturb it.
            IEventChannelListener<T>[] snapshot = listeners.ToArray();
            for (int i = snapshot.Length - 1; i >= 0; i--)
                snapshot[i]?.OnEventRaised(value);
        }

        public void RegisterListener(IEventChannelListener<T> listener)
        {
            if (listener != null && !listeners.Contains(listener))
                listeners.Add(listener);
        }

        public void UnregisterListener(IEventChannelListener<T> listener)
        {
            listeners.Remove(listener);
        }
    }
}
