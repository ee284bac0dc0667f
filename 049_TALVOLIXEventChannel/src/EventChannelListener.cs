/*
 * A component that links a channel asset to a UnityEvent. It sits in the channel's listener list
 * only while it is enabled, so a disabled listener receives nothing.
 */
using UnityEngine;
using UnityEngine.Events;

namespace TALVOLIX.EventChannel
{
    /// <summary>
    /// Registers with its channel while enabled and forwards each raised value to Response.
    /// </summary>
    public abstract class EventChannelListener<TChannel, T> : MonoBehaviour, IEventChannelListener<T>
        where TChannel : EventChannelBase<T>
    {
        [SerializeField] private TChannel channel;
        [SerializeField] private UnityEvent<T> response = new UnityEvent<T>();

        private void OnEnable()
        {
            // A channel assigned while the component is already enabled is not registered until
            // the next enable.
            if (channel != null)
                channel.RegisterListener(this);
        }

        private void OnDisable()
        {
            if (channel != null)
                channel.UnregisterListener(this);
        }

        public void OnEventRaised(T value)
        {
            response?.Invoke(value);
        }
    }
}
