using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Inventory cheats that reach the player through ConsoleCode's requests.
    /// </summary>
    internal static class InventoryConsoleCommands
    {
        /// <summary>
        /// Granted of each resource when the request names no amount, as the cheat code sequence
        /// does.
        /// </summary>
        private const int DefaultResourceAmount = 9999;

        /// <summary>
        /// Adds amount of every resource type to the player's resources; 0 grants
        /// DefaultResourceAmount, and a negative amount takes resources away (never below 0).
        /// </summary>
        public static void AddResource(int amount)
        {
            if (!ConsoleCommandUtilities.TryGetPlayerInventory(out Core core, out _)) return;
            if (amount == 0) amount = DefaultResourceAmount;

            var resources = new Dictionary<ResourceType, int>();
            foreach (ResourceType type in Enum.GetValues(typeof(ResourceType)))
            {
                resources[type] = amount;
            }

            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(core, resources);
            Debug.Log($"[Console] Added {amount} of each resource.");
        }
    }
}
