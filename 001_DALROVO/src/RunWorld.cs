/*
 * Turns a Session snapshot into a replacement plan without touching any store. The plan lists the
 * existing store keys that belong to the run projection and should be removed, the registered
 * dynamic Session keys the run owns, and the deserialized values to apply. BuildPlan throws on any
 * invalid input before returning, so a caller gets either a full plan or none. Output lists are
 * sorted ordinally, so the same inputs give the same plan.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    /// <summary>
    ///     One Session value with its logical key and SaveUtilities scope.
    /// </summary>
    public sealed class RunProjectionValue
    {
        public string LogicalKey;
        public SaveUtilities.SaveScope Scope;
        public object Value;
    }

    /// <summary>
    ///     Staged plan for replacing the Session projection: store keys to remove
    ///     and the snapshot values to apply.
    /// </summary>
    public sealed class RunProjectionRehydratePlan
    {
        /// <summary>
        /// Distinct store keys, sorted ordinally.
        /// </summary>
        public List<string> StoreKeysToRemove = new List<string>();
        public List<RunProjectionValue> Values = new List<RunProjectionValue>();
        /// <summary>
        /// Caller-supplied and snapshot-derived dynamic keys combined.
        /// </summary>
        public List<string> OwnedDynamicLogicalKeys = new List<string>();
    }

    public static class RunProjectionRehydrator
    {
        public static RunProjectionRehydratePlan BuildPlan(
            IEnumerable<string> existingStoreKeys,
            RunSessionSnapshot snapshot,
            IEnumerable<string> ownedDynamicLogicalKeys = null)
        {
            // Only schema version 1 is accepted, and a null snapshot gets the same
            // ArgumentException.
            if (snapshot == null || snapshot.SchemaVersion != 1)
            {
                throw new ArgumentException("A supported Session snapshot is required.", nameof(snapshot));
            }
            var entries = snapshot.Entries ?? new List<RunSessionSnapshotEntry>();
            // Keys are compared ordinally, so case variants count as distinct, and any duplicate
            // rejects the whole snapshot.
            if (entries.GroupBy(entry => entry.LogicalKey, StringComparer.Ordinal).Any(group => group.Count() > 1))
            {
                throw new InvalidOperationException("Session snapshot contains duplicate logical keys.");
            }
            // Caller-supplied keys not registered as dynamic Session keys are dropped silently.
            var ownedDynamicKeys = new HashSet<string>(
                (ownedDynamicLogicalKeys ?? Array.Empty<string>()).Where(SaveKeyRegistry.IsRegisteredDynamicSessionKey),
                StringComparer.Ordinal);
            foreach (var entry in entries)
            {
                if (entry.Scope == SaveUtilities.SaveScope.Session &&
                    SaveKeyRegistry.IsRegisteredDynamicSessionKey(entry.LogicalKey))
                {
                    ownedDynamicKeys.Add(entry.LogicalKey);
                }
            }
            // The owned dynamic set feeds the removal filter, so stored keys for the run's dynamic
            // entries are removed too.
            var plan = new RunProjectionRehydratePlan
            {
                StoreKeysToRemove = (existingStoreKeys ?? Array.Empty<string>())
                    .Where(key => SaveKeyRegistry.IsOwnedRunProjectionStoreKey(key, ownedDynamicKeys))
                    .Distinct(StringComparer.Ordinal)
                    .OrderBy(key => key, StringComparer.Ordinal)
                    .ToList(),
                OwnedDynamicLogicalKeys = ownedDynamicKeys
                    .OrderBy(key => key, StringComparer.Ordinal)
                    .ToList()
            };
            foreach (var entry in entries.OrderBy(value => value.LogicalKey, StringComparer.Ordinal))
            {
                // Every entry must be registered as run-transactional for its scope; one bad entry
                // throws and no plan is returned.
                if (!SaveKeyRegistry.IsRunTransactional(entry.LogicalKey, entry.Scope))
                {
                    throw new InvalidOperationException(
                        "Session snapshot key is not registered as run-transactional: " + entry.LogicalKey);
                }
                plan.Values.Add(new RunProjectionValue
                {
                    LogicalKey = entry.LogicalKey,
                    Scope = entry.Scope,
                    Value = RunSessionSnapshotSerializer.DeserializeValue(entry)
                });
            }
            return plan;
        }
    }
}
