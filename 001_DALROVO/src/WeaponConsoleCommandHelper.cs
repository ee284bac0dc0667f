/*
 * Checks and applies one forge or one affix to the equipped weapon of a given type, reporting the
 * outcome as a message string. The TryApply methods find the weapon's status in the inventory and
 * pass it to the matching TryBuild method. That method picks the modification by explicit id or
 * automatically, rejects duplicates, and, unless forced, checks the slot limit, series
 * compatibility and price. On success it adds the modification to a clone of the status, and the
 * TryApply caller then raises AddWeaponEvent with a further clone. The status held by the
 * inventory is never changed directly here. The weapon config is read on each use and may be null
 * until it is initialised.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    public static class WeaponConsoleCommandHelper
    {
        /// <summary>
        /// Re-read from the singleton on every access, so it can be null before initialisation;
        /// both TryBuild methods check for that before relying on it.
        /// </summary>
        private static WeaponConfig weaponConfig => ConfigInitSingleton<WeaponConfig>.Current;

        /// <summary>
        /// Runs the inventory lookup, then TryBuildForgeStatus, and raises the event only when both
        /// succeed. The message comes from whichever step last set it. A forced call skips the
        /// limit, compatibility and price checks.
        /// </summary>
        public static bool TryApplyForge(
            DALROVO.CoreSystem.Core core,
            DALROVO.CoreSystem.WeaponInventory inventory,
            IReadOnlyDictionary<ResourceType, int> currentResources,
            IReadOnlyDictionary<ResourceType, int> forgePrice,
            WeaponType weaponType,
            string forgeId,
            bool force,
            out string message)
        {
            if (!TryGetTargetStatus(inventory, weaponType, out DALROVO.CoreSystem.WeaponStatus currentStatus, out message))
                return false;

            if (!TryBuildForgeStatus(
                    currentStatus: currentStatus,
                    currentResources: currentResources,
                    forgePrice: forgePrice,
                    forgeId: forgeId,
                    force: force,
                    updatedStatus: out DALROVO.CoreSystem.WeaponStatus updatedStatus,
                    message: out message))
            {
                return false;
            }

            // The event carries a clone of the built status, so listeners never share an instance
            // with this method's local result.
            SubjectEvent<AddWeaponEvent, DALROVO.CoreSystem.Core, DALROVO.CoreSystem.WeaponStatus>
                .Trigger(core, updatedStatus.Clone());
            return true;
        }

        /// <summary>
        /// Same flow as TryApplyForge, using the affix resolver, the affix limit and the affix
        /// price.
        /// </summary>
        public static bool TryApplyAffix(
            DALROVO.CoreSystem.Core core,
            DALROVO.CoreSystem.WeaponInventory inventory,
            IReadOnlyDictionary<ResourceType, int> currentResources,
            IReadOnlyDictionary<ResourceType, int> affixPrice,
            WeaponType weaponType,
            string affixId,
            bool force,
            out string message)
        {
            if (!TryGetTargetStatus(inventory, weaponType, out DALROVO.CoreSystem.WeaponStatus currentStatus, out message))
                return false;

            if (!TryBuildAffixStatus(
                    currentStatus: currentStatus,
                    currentResources: currentResources,
                    affixPrice: affixPrice,
                    affixId: affixId,
                    force: force,
                    updatedStatus: out DALROVO.CoreSystem.WeaponStatus updatedStatus,
                    message: out message))
            {
                return false;
            }

            SubjectEvent<AddWeaponEvent, DALROVO.CoreSystem.Core, DALROVO.CoreSystem.WeaponStatus>
                .Trigger(core, updatedStatus.Clone());
            return true;
        }

        /// <summary>
        /// Fails when the inventory is null, when no status is stored under the type, or when the
        /// stored status is null or has no WeaponData. All of these except a null inventory are
        /// reported as "not equipped".
        /// </summary>
        private static bool TryGetTargetStatus(
            DALROVO.CoreSystem.WeaponInventory inventory,
            WeaponType weaponType,
            out DALROVO.CoreSystem.WeaponStatus currentStatus,
            out string message)
        {
            currentStatus = null;
            if (inventory == null)
            {
                message = "WeaponInventory is not available.";
                return false;
            }

            // The null-conditional also covers a dictionary entry whose value is null.
            if (!inventory.CurrentStatus.TryGetValue(weaponType, out currentStatus) || currentStatus?.WeaponData == null)
            {
                message = $"Weapon '{weaponType}' is not equipped.";
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// Checks run in this order: valid status, config present, forge resolved, not already
        /// applied, then the non-forced checks. The duplicate check applies even with force, so
        /// re-adding a forge that is already applied always fails.
        /// </summary>
        public static bool TryBuildForgeStatus(
            DALROVO.CoreSystem.WeaponStatus currentStatus,
            IReadOnlyDictionary<ResourceType, int> currentResources,
            IReadOnlyDictionary<ResourceType, int> forgePrice,
            string forgeId,
            bool force,
            out DALROVO.CoreSystem.WeaponStatus updatedStatus,
            out string message)
        {
            updatedStatus = null;
            if (!ValidateCurrentStatus(currentStatus, out message))
                return false;
            if (weaponConfig == null)
            {
                message = "WeaponConfig not ready.";
                return false;
            }

            // When no id is given and force is set, this yields a random loaded forge not yet
            // applied. Without force it uses the status's own first selection.
            ItemData.WeaponForgeDataSO forge = ResolveForge(currentStatus, forgeId, force);
            if (forge == null)
            {
                // The wording depends on whether the caller named a forge or asked for one to be
                // chosen.
                message = string.IsNullOrWhiteSpace(forgeId)
                    ? $"No available forge found for '{currentStatus.WeaponData.ID}'."
                    : $"Forge '{forgeId}' not found.";
                return false;
            }

            if (ContainsForge(currentStatus, forge))
            {
                message = $"Forge '{forge.ID}' is already applied.";
                return false;
            }

            int maxForgeCount = weaponConfig.GetMaxForgeCount(
                currentStatus.EnhancementLevel,
                currentStatus.WeaponData.Rarity,
                0);
            if (!force)
            {
                // Applied count is compared with the limit using >=. For example, with a limit of
                // 2 and two forges applied, the call fails.
                if (currentStatus.AppliedForges.Count >= maxForgeCount)
                {
                    message = $"Weapon '{currentStatus.WeaponData.ID}' is already at max forge count.";
                    return false;
                }

                if (!currentStatus.IsCompatibleWithCurrentWeaponSeries(forge))
                {
                    message = $"Forge '{forge.ID}' is incompatible with weapon '{currentStatus.WeaponData.ID}'.";
                    return false;
                }

                if (!HasEnoughResources(currentResources, forgePrice))
                {
                    message = "Not enough resources to add forge.";
                    return false;
                }
            }

            // The forge is added to a clone, so currentStatus keeps its original forge list.
            updatedStatus = currentStatus.Clone();
            updatedStatus.AddForge(forge);
            message = $"Added forge '{forge.ID}' to {currentStatus.WeaponData.ID}.";
            return true;
        }

        /// <summary>
        /// Mirrors TryBuildForgeStatus for affixes. The limit comes from GetMaxAffixCount(rarity,
        /// enhancement level), and it is checked against RuntimeRandomAffixes rather than
        /// AppliedForges.
        /// </summary>
        public static bool TryBuildAffixStatus(
            DALROVO.CoreSystem.WeaponStatus currentStatus,
            IReadOnlyDictionary<ResourceType, int> currentResources,
            IReadOnlyDictionary<ResourceType, int> affixPrice,
            string affixId,
            bool force,
            out DALROVO.CoreSystem.WeaponStatus updatedStatus,
            out string message)
        {
            updatedStatus = null;
            if (!ValidateCurrentStatus(currentStatus, out message))
                return false;
            if (weaponConfig == null)
            {
                message = "WeaponConfig not ready.";
                return false;
            }

            ItemData.AffixesDataSO affix = ResolveAffix(currentStatus, affixId, force);
            if (affix == null)
            {
                message = string.IsNullOrWhiteSpace(affixId)
                    ? $"No available affix found for '{currentStatus.WeaponData.ID}'."
                    : $"Affix '{affixId}' not found.";
                return false;
            }

            // An affix counts as applied when any runtime affix on the weapon wraps this same data
            // asset (see ContainsAffix).
            if (ContainsAffix(currentStatus, affix))
            {
                message = $"Affix '{affix.ID}' is already applied.";
                return false;
            }

            int maxRandomAffix = weaponConfig.GetMaxAffixCount(
                currentStatus.WeaponData.Rarity,
                currentStatus.EnhancementLevel);
            if (!force)
            {
                // Same >= rule as for forges. A weapon already at the affix limit is rejected
                // unless force is set.
                if (currentStatus.RuntimeRandomAffixes.Count >= maxRandomAffix)
                {
                    message = $"Weapon '{currentStatus.WeaponData.ID}' is already at max affix count.";
                    return false;
                }

                if (!currentStatus.IsCompatibleWithCurrentWeaponSeries(affix))
                {
                    message = $"Affix '{affix.ID}' is incompatible with weapon '{currentStatus.WeaponData.ID}'.";
                    return false;
                }

                if (!HasEnoughResources(currentResources, affixPrice))
                {
                    message = "Not enough resources to add affix.";
                    return false;
                }
            }

            updatedStatus = currentStatus.Clone();
            updatedStatus.AddAffix(affix);
            message = $"Added affix '{affix.ID}' to {currentStatus.WeaponData.ID}.";
            return true;
        }

        /// <summary>
        /// Shared first gate for both TryBuild methods. It fails on a null status or a status
        /// without WeaponData, and otherwise sets message to null.
        /// </summary>
        private static bool ValidateCurrentStatus(
            DALROVO.CoreSystem.WeaponStatus currentStatus,
            out string message)
        {
            if (currentStatus?.WeaponData == null)
            {
                message = "Current weapon status is invalid.";
                return false;
            }

            message = null;
            return true;
        }

        /// <summary>
        /// There are three paths. An explicit id is looked up among loaded forges, giving null when
        /// it is not loaded, regardless of force. With no id and force set, one forge is picked at
        /// random from loaded forges that are live Unity objects and not already on the weapon.
        /// With no id and no force, the first of SelectForges(1) is used, or null when it returns
        /// none.
        /// </summary>
        private static ItemData.WeaponForgeDataSO ResolveForge(
            DALROVO.CoreSystem.WeaponStatus currentStatus,
            string forgeId,
            bool force)
        {
            if (!string.IsNullOrWhiteSpace(forgeId))
            {
                return WeaponModDataProvider.TryGetLoadedForge(forgeId, out ItemData.WeaponForgeDataSO explicitForge)
                    ? explicitForge
                    : null;
            }

            return force
                ? SelectRandom(WeaponModDataProvider.LoadedForges.Values.Where(forge => forge && !ContainsForge(currentStatus, forge)).ToList())
                : currentStatus.SelectForges(1).FirstOrDefault();
        }

        /// <summary>
        /// Same three paths as ResolveForge, using the loaded affix table and SelectAffixes.
        /// </summary>
        private static ItemData.AffixesDataSO ResolveAffix(
            DALROVO.CoreSystem.WeaponStatus currentStatus,
            string affixId,
            bool force)
        {
            if (!string.IsNullOrWhiteSpace(affixId))
            {
                return WeaponModDataProvider.TryGetLoadedAffix(affixId, out ItemData.AffixesDataSO explicitAffix)
                    ? explicitAffix
                    : null;
            }

            return force
                ? SelectRandom(WeaponModDataProvider.LoadedAffixes.Values.Where(affix => affix && !ContainsAffix(currentStatus, affix)).ToList())
                : currentStatus.SelectAffixes(1).FirstOrDefault();
        }

        /// <summary>
        /// A null AppliedForges list counts as not containing the forge.
        /// </summary>
        private static bool ContainsForge(DALROVO.CoreSystem.WeaponStatus currentStatus, ItemData.WeaponForgeDataSO forge)
        {
            return forge != null && currentStatus.AppliedForges?.Contains(forge) == true;
        }

        /// <summary>
        /// Compares each runtime affix's Data with the given asset and skips destroyed or null
        /// runtime affixes. A null runtime affix list returns false.
        /// </summary>
        private static bool ContainsAffix(DALROVO.CoreSystem.WeaponStatus currentStatus, ItemData.AffixesDataSO affix)
        {
            return affix && currentStatus.RuntimeRandomAffixes != null
                && currentStatus.RuntimeRandomAffixes.Any(runtimeAffix => runtimeAffix && runtimeAffix.Data == affix);
        }

        /// <summary>
        /// A null or empty price always passes, even when currentResources is null. Any other price
        /// fails on a null resource map. A resource type missing from currentResources counts as 0.
        /// For example, a price of 5 of one type with 3 held returns false.
        /// </summary>
        private static bool HasEnoughResources(
            IReadOnlyDictionary<ResourceType, int> currentResources,
            IReadOnlyDictionary<ResourceType, int> requiredResources)
        {
            if (requiredResources == null || requiredResources.Count == 0)
                return true;
            if (currentResources == null)
                return false;

            foreach (var kvp in requiredResources)
            {
                int have = currentResources.GetValueOrDefault(kvp.Key, 0);
                if (have < kvp.Value)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when there are no candidates. Otherwise it picks an index in the range 0 to
        /// count minus 1.
        /// </summary>
        private static T SelectRandom<T>(IReadOnlyList<T> candidates)
            where T : UnityEngine.Object
        {
            if (candidates == null || candidates.Count == 0)
                return default;

            // Lazily creates the shared RngUtility.AffixRng when unset, so forged and affixed
            // random picks draw from the same generator.
            var rng = RngUtility.AffixRng ?? (RngUtility.AffixRng = new Random());
            return candidates[rng.Next(candidates.Count)];
        }
    }
}
