/*
 * Gives console commands shortcuts to the player's core, inventory and stats, plus a checked
 * lookup that reports which link is missing.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Shared low-level service lookup for console commands.
    /// </summary>
    internal static class ConsoleCommandUtilities
    {
        /// <summary>
        /// These properties dereference Player.Instance with no check, so callers that may run
        /// without a player use TryGetPlayerInventory instead.
        /// </summary>
        internal static Core PlayerCore => Player.Instance.Core;

        internal static PlayerInventory PlayerInventory => Player.Instance.Core.GetCoreComponent<PlayerInventory>();

        internal static Stats PlayerStats => Player.Instance.Stats;

        /// <summary>
        /// Checks the player, the core and the inventory in that order, logging and returning false
        /// at the first one missing; on that path core may already be set while inventory stays
        /// null.
        /// </summary>
        internal static bool TryGetPlayerInventory(out Core core, out PlayerInventory inventory)
        {
            core = null;
            inventory = null;

            if (!Player.Instance)
            {
                Debug.LogWarning("[Console] Player not found.");
                return false;
            }

            core = Player.Instance.Core;
            if (!core)
            {
                Debug.LogWarning("[Console] Player core not found.");
                return false;
            }

            inventory = core.GetCoreComponent<PlayerInventory>();
            if (!inventory)
            {
                Debug.LogWarning("[Console] PlayerInventory not found.");
                return false;
            }

            return true;
        }
    }
}
