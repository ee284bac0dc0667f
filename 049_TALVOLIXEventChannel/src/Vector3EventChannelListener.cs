/*
 * Closes the generic listener base over Vector3EventChannel and Vector3, adds a component-menu
 * entry, and lets Unity's updater remap references from POB.Runtime.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX.EventChannel
{
    [MovedFrom(true, null, "POB.Runtime")]
    [AddComponentMenu("TALVOLIX/Event Channel/Vector3 Event Channel Listener")]
    public class Vector3EventChannelListener : EventChannelListener<Vector3EventChannel, Vector3> { }
}
