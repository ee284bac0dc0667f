/*
 * An asset channel that hands a bool to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "BoolEventChannel", menuName = "TALVOLIX/Event Channel/Bool Event Channel")]
    public class BoolEventChannel : EventChannelBase<bool> { }
}
