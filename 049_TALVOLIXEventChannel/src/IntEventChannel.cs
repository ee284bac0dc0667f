/*
 * An asset channel that hands an int to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "IntEventChannel", menuName = "TALVOLIX/Event Channel/Int Event Channel")]
    public class IntEventChannel : EventChannelBase<int> { }
}
