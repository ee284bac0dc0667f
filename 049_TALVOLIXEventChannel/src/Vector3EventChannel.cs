/*
 * An asset channel that hands a Vector3 to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "Vector3EventChannel", menuName = "TALVOLIX/Event Channel/Vector3 Event Channel")]
    public class Vector3EventChannel : EventChannelBase<Vector3> { }
}
