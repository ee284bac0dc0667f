using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using DALROVO.UI;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [RequireComponent(typeof(Collider2D))]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class HorseFinishTrigger : MonoBehaviour
    {
        public HorseRaceBlock raceBlock;

        private void OnTriggerEnter2D(Collider2D other)
        {
            // Searches parents because the collider may be on a child of the core's object.
            Core core = other.GetComponentInParent<Core>();
            if (core == null)
            {
                return;
            }
            // Objects without a slot index are ignored, so only horses count as finishers.
            if (core.TryGetCustomData(out int slotIndex) == false)
            {
                return;
            }
            // The result is reported before the horse is removed.
            raceBlock.NotifyRaceResult(slotIndex);
            
            // Finish the horse directly, without raising the death event.
            if (core.TryGetCoreComponent(out Death death))
            {
                death.DieWithOutDeathEvent();
            }
            
        }
    }
}
