/*
 * When this object is enabled with the extraction feature on and a runtime service already
 * present, spawns seeded room loot and then persisted world drops under its transform; it does not
 * create the service itself.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ExtractionRoomLootSpawner : MonoBehaviour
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

            ExtractionRoomLootBridge.SpawnRoomLoot(service, transform);
            ExtractionWorldDropBridge.SpawnPersistedRoomDrops(service, transform);
        }
    }
}
