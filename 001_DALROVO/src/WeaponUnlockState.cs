/*
 * Keeps one shared cache, per save slot, of which weapon IDs are unlocked, plus the loaded weapon
 * assets for those IDs. The IDs are read from the save the first time they are needed. They are
 * read again when the current slot index changes, or when a slot-switched event arrives outside a
 * dry run. The asset list is rebuilt only once the weapon config and its catalog exist, and it is
 * dropped whenever the ID set or the slot changes. Public queries go through EnsureReady, so
 * callers need no setup call first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DALROVO.Managers;
using DALROVO.Weapons;

namespace DALROVO
{
    /// <summary>
    /// 统一维护武器解锁状态。
    /// </summary>
    public static class WeaponUnlockState
    {
        /// <summary>
        /// Source for every unlock query and the set written back through AddPermKey. The same
        /// instance is cleared and refilled, never replaced.
        /// </summary>
        private static readonly HashSet<string> unlockedWeaponIDs = new HashSet<string>();
        /// <summary>
        /// Assets for the IDs above whose catalog entry is allowed in this build and whose data is
        /// already loaded. The property returns this same instance, so holders of it see it cleared
        /// and refilled in place.
        /// </summary>
        private static readonly List<WeaponDataSO> unlockedWeaponData = new List<WeaponDataSO>();
        /// <summary>
        /// unlockIdsPrimed and primedSlotIndex record that the set was loaded and for which slot.
        /// EnsureReady compares the index with the current slot to catch a switch that the event
        /// did not handle.
        /// </summary>
        private static bool unlockIdsPrimed;
        /// <summary>
        /// These three describe what the asset list was last built against. InvalidateWeaponList
        /// sets them to false, null and -1 to force a rebuild.
        /// </summary>
        private static bool weaponListBuiltForConfig;
        private static WeaponConfig builtForConfig;
        private static int builtForWeaponCount = -1;
        private static int primedSlotIndex = -1;

        /// <summary>
        /// Registers on first use of the class. Bootstrap registers again after it resets the
        /// state.
        /// </summary>
        static WeaponUnlockState()
        {
            RegisterSlotSwitchHandler();
        }

        public static List<WeaponDataSO> UnlockedWeaponData
        {
            get
            {
                EnsureReady();
                return unlockedWeaponData;
            }
        }

        /// <summary>
        /// Runs before the first scene loads. Clearing the statics here keeps IDs from an earlier
        /// play session from carrying over when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Bootstrap()
        {
            ResetCachedState();
            RegisterSlotSwitchHandler();
        }

        private static void RegisterSlotSwitchHandler()
        {
            // Unregister comes before Register so that the repeated calls from the constructor,
            // Bootstrap, ReloadForCurrentSlot and EnsureReady do not add the handler more than
            // once.
            BaseEvent<SlotSwitchedEvent, int>.Unregister(OnSlotSwitched);
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
        }

        private static void OnSlotSwitched(int newSlotIndex)
        {
            // During a dry-run switch the cache stays on the old slot. EnsureReady also skips its
            // slot check while this flag is set.
            if (SaveUtilities.SlotSwitchDryRun)
            {
                return;
            }

            ReloadForCurrentSlot();
        }

        public static void ReloadForCurrentSlot()
        {
            RegisterSlotSwitchHandler();
            // Forcing ignores the primed flag and reads the set fresh from the save. The ban list
            // is loaded before the rebuild below.
            PrimeUnlockIds(forceReload: true);
            SaveUtilities.LoadWeaponBan();
            InvalidateWeaponList();
            RebuildUnlockedWeaponDataIfReady();
        }

        public static void EnsureReady()
        {
            RegisterSlotSwitchHandler();
            // Example: IDs were primed for slot 0 and the current slot is now 2, so the whole
            // cache is reloaded. Otherwise priming runs only once, and the rebuild returns early
            // when nothing has changed.
            if (unlockIdsPrimed && primedSlotIndex != SaveUtilities.CurrentSlotIndex && !SaveUtilities.SlotSwitchDryRun)
            {
                ReloadForCurrentSlot();
                return;
            }

            PrimeUnlockIds(forceReload: false);
            RebuildUnlockedWeaponDataIfReady();
        }

        /// <summary>
        /// A raw set lookup. Unlike the overloads below, it ignores InitLocked and the series
        /// allowed in this build.
        /// </summary>
        public static bool IsUnlocked(string weaponId)
        {
            if (string.IsNullOrEmpty(weaponId))
            {
                return false;
            }

            EnsureReady();
            return unlockedWeaponIDs.Contains(weaponId);
        }

        public static bool IsUnlocked(WeaponDataSO weaponData)
        {
            if (!weaponData)
            {
                return false;
            }

            if (!IsAllowedInCurrentBuild(weaponData))
            {
                return false;
            }

            // A weapon not flagged InitLocked counts as unlocked without consulting the saved set.
            if (!weaponData.InitLocked)
            {
                return true;
            }

            return IsUnlocked(weaponData.ID);
        }

        public static bool IsUnlocked(WeaponCatalogEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            if (!IsAllowedInCurrentBuild(entry.WeaponSeries))
            {
                return false;
            }

            if (!entry.InitLocked)
            {
                return true;
            }

            return IsUnlocked(entry.ID);
        }

        public static List<WeaponDataSO> UnlockWeapons(IEnumerable<WeaponDataSO> weapons)
        {
            EnsureReady();

            var newlyUnlocked = new List<WeaponDataSO>();
            if (weapons == null)
            {
                return newlyUnlocked;
            }

            foreach (var weaponData in weapons)
            {
                if (!weaponData || string.IsNullOrEmpty(weaponData.ID))
                {
                    continue;
                }

                // Add returns false for IDs already held, so duplicates in the input and earlier
                // unlocks are not reported as new.
                if (unlockedWeaponIDs.Add(weaponData.ID))
                {
                    newlyUnlocked.Add(weaponData);
                }
            }

            // When nothing is new, the save is not written and the cached list stays valid.
            if (newlyUnlocked.Count == 0)
            {
                return newlyUnlocked;
            }

            // Writes the whole set, not only the new IDs.
            SaveUtilities.AddPermKey(SaveUtilities.UnlockWeaponKey, unlockedWeaponIDs);
            InvalidateWeaponList();
            RebuildUnlockedWeaponDataIfReady();
            return newlyUnlocked;
        }

        public static void InvalidateWeaponList()
        {
            weaponListBuiltForConfig = false;
            builtForConfig = null;
            builtForWeaponCount = -1;
            unlockedWeaponData.Clear();
        }

        private static void PrimeUnlockIds(bool forceReload)
        {
            if (unlockIdsPrimed && !forceReload)
            {
                return;
            }

            // When not forcing, orderHolder is the live set itself. The result is therefore copied
            // with ToList before the Clear below, because if LoadPermKey hands back that same
            // instance, clearing it first would lose every ID.
            var orderHolder = forceReload ? new HashSet<string>() : unlockedWeaponIDs;
            var unlockedIds = (SaveUtilities.LoadPermKey(SaveUtilities.UnlockWeaponKey, orderHolder) ?? new HashSet<string>())
                .ToList();
            unlockedWeaponIDs.Clear();
            foreach (var id in unlockedIds)
            {
                if (!string.IsNullOrEmpty(id))
                {
                    unlockedWeaponIDs.Add(id);
                }
            }
            unlockIdsPrimed = true;
            primedSlotIndex = SaveUtilities.CurrentSlotIndex;
            // Priming also loads the collected-weapon list and drops the asset list, so the list
            // is rebuilt for the new IDs.
            SaveUtilities.LoadWeaponCollection();
            InvalidateWeaponList();
        }

        private static void RebuildUnlockedWeaponDataIfReady()
        {
            var config = ConfigInitSingleton<WeaponConfig>.Current;
            if (!config || config.WeaponCatalog == null)
            {
                return;
            }

            var catalogEntries = WeaponDataProvider.GetCatalogEntries().ToArray();
            // Returns early when the list was built for this config and catalog size and its
            // length still equals the count of allowed unlocked IDs. An ID whose entry exists but
            // whose data is not yet loaded leaves the list short, so later calls keep rebuilding
            // until that data loads.
            if (weaponListBuiltForConfig &&
                builtForConfig == config &&
                builtForWeaponCount == catalogEntries.Length &&
                unlockedWeaponData.Count == CountUnlockedWeaponsInCatalog())
            {
                return;
            }

            var reconciled = false;
            // Merges in each allowed catalog entry that is not InitLocked. For example, a starting
            // weapon newly added to the catalog is added here, and because reconciled becomes
            // true, the set is saved at the end.
            foreach (var entry in catalogEntries)
            {
                if (entry != null && !entry.InitLocked && IsAllowedInCurrentBuild(entry))
                {
                    reconciled |= unlockedWeaponIDs.Add(entry.ID);
                }
            }

            unlockedWeaponData.Clear();
            foreach (var weaponId in unlockedWeaponIDs)
            {
                if (WeaponDataProvider.TryGetEntry(weaponId, out var entry) &&
                    IsAllowedInCurrentBuild(entry) &&
                    WeaponDataProvider.TryGetLoaded(weaponId, out var data))
                {
                    unlockedWeaponData.Add(data);
                }
            }

            weaponListBuiltForConfig = true;
            builtForConfig = config;
            builtForWeaponCount = catalogEntries.Length;

            if (reconciled)
            {
                SaveUtilities.AddPermKey(SaveUtilities.UnlockWeaponKey, unlockedWeaponIDs);
            }
        }

        private static int CountUnlockedWeaponsInCatalog()
        {
            var count = 0;
            foreach (var weaponId in unlockedWeaponIDs)
            {
                if (WeaponDataProvider.TryGetEntry(weaponId, out var entry) && IsAllowedInCurrentBuild(entry))
                {
                    count++;
                }
            }

            return count;
        }

        private static bool IsAllowedInCurrentBuild(WeaponDataSO weaponData)
        {
            return weaponData && IsAllowedInCurrentBuild(weaponData.WeaponSeries);
        }

        private static bool IsAllowedInCurrentBuild(WeaponCatalogEntry entry)
        {
            return entry != null && IsAllowedInCurrentBuild(entry.WeaponSeries);
        }

        private static bool IsAllowedInCurrentBuild(WeaponSeries series)
        {
            // With no DemoBuildConfig instance, every series is allowed.
            var demoBuildConfig = DemoBuildConfig.Instance;
            return demoBuildConfig == null || demoBuildConfig.IsWeaponSeriesAllowed(series);
        }

        private static void ResetCachedState()
        {
            unlockedWeaponIDs.Clear();
            unlockedWeaponData.Clear();
            unlockIdsPrimed = false;
            weaponListBuiltForConfig = false;
            builtForConfig = null;
            builtForWeaponCount = -1;
            primedSlotIndex = -1;
        }
    }
}
