/*
 * Read-only pairing of weapon data with per-component snapshot objects keyed by string.
 */
using System.Collections.Generic;

namespace DALROVO.Weapons
{
    public sealed class WeaponRuntimeSnapshot
    {
        private readonly Dictionary<string, object> componentSnapshots;

        public WeaponDataSO WeaponData { get; }

        public WeaponRuntimeSnapshot(
            WeaponDataSO weaponData,
            Dictionary<string, object> snapshots)
        {
            WeaponData = weaponData;
            // The given dictionary is kept by reference, so later changes by the caller show
            // through; null becomes an empty dictionary.
            componentSnapshots = snapshots ?? new Dictionary<string, object>();
        }

        public bool TryGetSnapshot(string key, out object snapshot)
        {
            snapshot = null;
            // A null or empty key returns false and leaves snapshot null.
            return !string.IsNullOrEmpty(key) && componentSnapshots.TryGetValue(key, out snapshot);
        }
    }
}
