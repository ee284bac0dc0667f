/*
 * An asset channel that hands a string to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "StringEventChannel", menuName = "TALVOLIX/Event Channel/String Event Channel")]
    public class StringEventChannel : EventChannelBase<string> { }
}
