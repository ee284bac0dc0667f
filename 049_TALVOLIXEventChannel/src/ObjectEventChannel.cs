/*
 * An asset channel that hands any object to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "ObjectEventChannel", menuName = "TALVOLIX/Event Channel/Object Event Channel")]
    public class ObjectEventChannel : EventChannelBase<object> { }
}
