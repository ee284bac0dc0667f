/*
 * Finds, or attaches, the component implementing IPlayerAutoPilotController on a Player, loading
 * the concrete type by its assembly-qualified name at runtime.
 */
using UnityEngine;

namespace DALROVO
{
    public static class PlayerAutoPilotControllerResolver
    {
        /// <summary>
        /// Tried in order; the first name that loads and derives from MonoBehaviour is used.
        /// </summary>
        private static readonly string[] ControllerTypeNames =
        {
            "DALROVO.PlayerAutoPilotController, Game",
            // Transitional fallback for scenes still expecting the old Runtime type.
            "POB.PlayerAutoPilotController, POB.Runtime"
        };

        public static bool ForceExitNavigationForDebug = false;

        public static IPlayerAutoPilotController Get(Player player)
        {
            // Unity's overloaded truth test also treats a destroyed Player as missing.
            if (!player)
            {
                return null;
            }

            foreach (MonoBehaviour component in player.GetComponents<MonoBehaviour>())
            {
                // Returns the first matching component in GetComponents order.
                if (component is IPlayerAutoPilotController controller)
                {
                    return controller;
                }
            }

            return null;
        }

        public static IPlayerAutoPilotController GetOrAdd(Player player)
        {
            IPlayerAutoPilotController existing = Get(player);
            if (existing != null)
            {
                return existing;
            }

            if (!player)
            {
                return null;
            }

            // Type.GetType returns null when the named assembly or type is not loaded, and that
            // ends in the warning below.
            System.Type type = ResolveControllerType();
            if (type == null)
            {
                Debug.LogWarning("[AutoPilot] PlayerAutoPilotController type is not available.");
                return null;
            }

            // The as cast yields null if the added type does not implement the interface.
            return player.gameObject.AddComponent(type) as IPlayerAutoPilotController;
        }

        private static System.Type ResolveControllerType()
        {
            foreach (string typeName in ControllerTypeNames)
            {
                System.Type type = System.Type.GetType(typeName);
                if (type != null && typeof(MonoBehaviour).IsAssignableFrom(type))
                {
                    return type;
                }
            }

            return null;
        }
    }
}
