/*
 * Implements IDroneRuntimeService by keeping one DroneRuntimeController per owner Core. A
 * controller is created on that owner's first RefreshSelection, and Clear or ClearAll clears its
 * drones and abilities before dropping it.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;

namespace DALROVO
{
    internal sealed class DroneRuntimeService : IDroneRuntimeService
    {
        /// <summary>
        /// An entry stays until Clear or ClearAll removes it.
        /// </summary>
        private readonly Dictionary<Core, DroneRuntimeController> controllers =
            new Dictionary<Core, DroneRuntimeController>();

        /// <summary>
        /// Always ready; each controller does its own readiness checks in RefreshNow.
        /// </summary>
        public bool IsReady => true;

        public void RefreshSelection(Core ownerCore)
        {
            if (ownerCore == null)
            {
                return;
            }

            if (!controllers.TryGetValue(ownerCore, out DroneRuntimeController controller))
            {
                controller = new DroneRuntimeController(ownerCore);
                controllers[ownerCore] = controller;
            }

            // Every selection refresh goes through RefreshNow, which returns early while the owner
            // is not ready.
            controller.RefreshNow();
        }

        public void Clear(Core ownerCore)
        {
            if (ownerCore == null)
            {
                return;
            }

            if (controllers.TryGetValue(ownerCore, out DroneRuntimeController controller))
            {
                controller.Clear();
            }

            // Dropping the controller means the next RefreshSelection starts a fresh one with no
            // applied build.
            controllers.Remove(ownerCore);
        }

        public void ClearAll()
        {
            foreach (DroneRuntimeController controller in controllers.Values)
            {
                controller?.Clear();
            }

            controllers.Clear();
        }

        public IReadOnlyList<DroneRuntimeAbilitySnapshot> GetActiveAbilities(Core ownerCore)
        {
            // Returns an empty list for a null owner or one that has no controller yet.
            return ownerCore != null && controllers.TryGetValue(ownerCore, out DroneRuntimeController controller)
                ? controller.GetActiveAbilities()
                : System.Array.Empty<DroneRuntimeAbilitySnapshot>();
        }
    }
}
