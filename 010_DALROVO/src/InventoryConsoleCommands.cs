using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Inventory cheats that reach the player through ConsoleCode's requests, and the panel pickup
    /// ids that the pickup config command lists.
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

        /// <summary>
        /// Names of the loaded pickups that open a panel (prefabs and live ones alike), sorted and
        /// without repeats.
        /// </summary>
        public static IEnumerable<string> GetPanelPickupIds()
        {
            return Resources.FindObjectsOfTypeAll<PanelPickup>()
                .Select(pickup => pickup.name)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name, StringComparer.Ordinal)
                .ToList();
        }
    }
}
