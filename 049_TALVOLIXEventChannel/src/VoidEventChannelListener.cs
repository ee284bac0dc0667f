/*
 * Closes the same generic listener base over VoidEventChannel and Void, with the same menu entry
 * and POB.Runtime remapping.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX.EventChannel
{
    [MovedFrom(true, null, "POB.Runtime")]
    [AddComponentMenu("TALVOLIX/Event Channel/Void Event Channel Listener")]
    public class VoidEventChannelListener : EventChannelListener<VoidEventChannel, Void> { }
}
