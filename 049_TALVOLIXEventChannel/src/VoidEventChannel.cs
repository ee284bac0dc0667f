/*
 * A channel with no payload, where Raise() with no argument sends default(Void) to each listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "VoidEventChannel", menuName = "TALVOLIX/Event Channel/Void Event Channel")]
    public class VoidEventChannel : EventChannelBase<Void>
    {
        public void Raise() => Raise(default(Void));
    }
}
