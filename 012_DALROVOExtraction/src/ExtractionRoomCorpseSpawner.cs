/*
 * Each time this object is enabled with the feature on and a runtime service present, corpse
 * pickups are spawned under its transform; the room lifetime's keys refuse corpses whose pickup is
 * still alive.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionRoomCorpseSpawner : MonoBehaviour
    {
        private void OnEnable()
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            ExtractionRoomCorpseBridge.SpawnRoomCorpses(service, transform);
        }
    }
}
