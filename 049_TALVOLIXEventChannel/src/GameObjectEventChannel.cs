/*
 * An asset channel that hands a GameObject to each registered listener.
 */
using UnityEngine;

namespace TALVOLIX.EventChannel
{
    [CreateAssetMenu(fileName = "GameObjectEventChannel", menuName = "TALVOLIX/Event Channel/GameObject Event Channel")]
    public class GameObjectEventChannel : EventChannelBase<GameObject> { }
}
