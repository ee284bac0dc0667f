using UnityEngine;

namespace DALROVO.Summon
{
    /// <summary>
    /// Log lines for bloodkin spawns that find nothing to spawn.
    /// </summary>
    internal static class BloodkinSpawnDiagnostics
    {
        /// <summary>
        /// The target's entity has no eligible entry in the bloodkin catalog.
        /// </summary>
        internal static void LogMissingMapping(string entityName)
        {
            Debug.LogWarning($"[Bloodkin] No bloodkin mapping for entity '{entityName ?? "null"}'.");
        }
    }
}
