/*
 * Contract for receiving raised values; the contravariant T lets a listener of a broader type
 * accept narrower payloads.
 */
namespace TALVOLIX.EventChannel
{
    public interface IEventChannelListener<in T>
    {
        void OnEventRaised(T value);
    }
}
