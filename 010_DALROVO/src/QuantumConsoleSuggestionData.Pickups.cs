using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    public static partial class QuantumConsoleSuggestionData
    {
        /// <summary>Spawn ids of the pickups that the pickup registry holds as active.</summary>
        public static IEnumerable<string> GetPickupSpawnIds() =>
            Distinct(PickupSpawnRegistry.GetSnapshot(new PickupSpawnFilter(string.Empty, true)).Entries
                .Select(entry => entry.SpawnId.ToString()));

        /// <summary>
        /// The prefab keys and object names of the pickups the registry recorded, which its filter
        /// matches against.
        /// </summary>
        public static IEnumerable<string> GetPickupSpawnTargets() =>
            Distinct(PickupSpawnRegistry.GetSnapshot().Entries
                .SelectMany(entry => new[] { entry.PrefabKey, entry.ObjectName }));
    }
}
