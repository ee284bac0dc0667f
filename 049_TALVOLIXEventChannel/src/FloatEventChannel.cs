/*
 * An asset channel that hands a float to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "FloatEventChannel", menuName = "TALVOLIX/Event Channel/Float Event Channel")]
    public class FloatEventChannel : EventChannelBase<float> { }
}
