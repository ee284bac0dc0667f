/*
 * An asset channel that hands a Vector2 to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "Vector2EventChannel", menuName = "TALVOLIX/Event Channel/Vector2 Event Channel")]
    public class Vector2EventChannel : EventChannelBase<Vector2> { }
}
