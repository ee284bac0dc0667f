/*
 * Keeps the saved drone stable profile consistent with the loaded drone config and answers which
 * drone and talents are in effect. Every load and save runs a normalize pass that fills null
 * collections, settles the selected drone id and prunes part and talent choices the config no
 * longer supports; without a config only null collections are filled. Selection calls each do
 * their own load, change, save round trip. Build resolution reads the profile and falls back to
 * the default or first drone unless the explicit no-drone marker is stored; runtime effects go
 * through the player's core.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Summon;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Loads, normalizes, and resolves the stable Drone profile.
    /// </summary>
    public static class DroneSelectionManager
    {
        /// <summary>
        /// Explicit no-choice selection. This is distinct from an empty
        /// SelectedDroneId, which is a missing-profile/fallback state.
        /// </summary>
        public const string NoDroneSelectionId = "__none__";

        /// <summary>
        /// A null load result becomes DefaultData. With a config present, the profile is normalized
        /// and written back only when something changed, so a clean profile costs no write; without
        /// a config nothing is saved.
        /// </summary>
        public static DroneStableSaveData LoadProfile()
        {
            DroneStableSaveData profile = SaveUtilities.LoadPermKey(
                SaveUtilities.DroneStableSaveKey,
                DroneStableSaveData.DefaultData());
            if (profile == null)
                profile = DroneStableSaveData.DefaultData();

            DroneConfig config = POBAssets.DroneConfig;
            if (config == null)
            {
                EnsureProfileCollections(profile);
                return profile;
            }

            if (NormalizeProfile(profile, config))
                SaveUtilities.AddPermKeyAndFlush(SaveUtilities.DroneStableSaveKey, profile);

            return profile;
        }

        /// <summary>
        /// Always writes, unlike LoadProfile; a null argument saves DefaultData, and normalization
        /// runs first so stale part or talent choices are pruned before storage when a config
        /// exists.
        /// </summary>
        public static void SaveProfile(DroneStableSaveData profile)
        {
            if (profile == null)
                profile = DroneStableSaveData.DefaultData();

            DroneConfig config = POBAssets.DroneConfig;
            if (config == null)
                EnsureProfileCollections(profile);
            else
                NormalizeProfile(profile, config);
            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.DroneStableSaveKey, profile);
        }

        /// <summary>
        /// False on any failed link: missing config, system locked, unknown id, or a drone that is
        /// neither unlocked nor covered by the debug force flag.
        /// </summary>
        public static bool CanSelectDrone(DroneConfig config, string droneId)
        {
            return config != null
                && config.IsSystemUnlocked
                && config.TryGetDrone(droneId, out DroneDataSO drone)
                && IsDroneUnlockedForSelection(config, drone);
        }

        /// <summary>
        /// Parses as drone present and (debug force on a non-null config, or the drone's own
        /// IsUnlocked); IsSystemUnlocked is checked by CanSelectDrone, not here.
        /// </summary>
        public static bool IsDroneUnlockedForSelection(DroneConfig config, DroneDataSO drone)
        {
            return drone && (config != null && config.DebugForceSystemUnlocked || drone.IsUnlocked);
        }

        /// <summary>
        /// Here the system must report unlocked first, and then the debug force flag or the
        /// talent's own flag decides.
        /// </summary>
        public static bool IsTalentUnlockedForSelection(DroneConfig config, DroneTalentDataSO talent)
        {
            return config != null && config.IsSystemUnlocked && talent
                && (config.DebugForceSystemUnlocked || talent.IsUnlocked);
        }

        /// <summary>
        /// Returns a new list in config order with null entries dropped, so callers can iterate
        /// without null checks.
        /// </summary>
        public static IReadOnlyList<DroneDataSO> GetConfiguredDrones(DroneConfig config)
        {
            if (config == null)
                return Array.Empty<DroneDataSO>();

            return config.GetOrderedDrones()
                .Where(drone => drone != null)
                .ToList();
        }

        /// <summary>
        /// Ignores unlock state, so normalization keeps choices for drones that are configured but
        /// locked.
        /// </summary>
        private static bool IsConfiguredDrone(DroneConfig config, string droneId)
        {
            return config != null && config.TryGetDrone(droneId, out DroneDataSO drone) && drone != null;
        }

        /// <summary>
        /// Each view pairs a selectable drone with a fresh CreateBaseState instance, not with an
        /// instance stored in the profile.
        /// </summary>
        public static IReadOnlyList<DroneInstanceView> GetSelectableDroneViews(DroneConfig config)
        {
            if (config == null)
                return Array.Empty<DroneInstanceView>();

            return GetConfiguredDrones(config)
                .Where(drone => CanSelectDrone(config, drone.Id))
                .Select(drone => new DroneInstanceView(
                    DroneInstanceSaveData.CreateBaseState(drone.Id),
                    drone))
                .ToList();
        }

        /// <summary>
        /// The no-drone marker is refused so it can only be stored through TrySelectNoDrone; a
        /// failed check returns false without touching the save.
        /// </summary>
        public static bool TrySelectDrone(string droneId)
        {
            DroneConfig config = POBAssets.DroneConfig;
            if (droneId == NoDroneSelectionId || !CanSelectDrone(config, droneId))
                return false;

            DroneStableSaveData profile = LoadProfile();
            profile.SelectedDroneId = droneId;
            SaveProfile(profile);
            return true;
        }

        /// <summary>
        /// Needs no config, and the marker survives later normalization because
        /// EnsureDefaultSelection leaves it alone.
        /// </summary>
        public static bool TrySelectNoDrone()
        {
            DroneStableSaveData profile = LoadProfile();
            profile.SelectedDroneId = NoDroneSelectionId;
            SaveProfile(profile);
            return true;
        }

        /// <summary>
        /// Saves only after the in-memory change succeeds, then refreshes the live player's ability
        /// inventory so the talent applies at once.
        /// </summary>
        public static bool TrySelectTalent(string droneId, string tierId, string talentId)
        {
            DroneConfig config = POBAssets.DroneConfig;
            DroneStableSaveData profile = LoadProfile();
            if (!TrySelectTalent(profile, config, droneId, tierId, talentId))
                return false;

            SaveProfile(profile);
            RefreshRuntimeGrantIfPlayerExists();
            return true;
        }

        /// <summary>
        /// Changes only the given profile and never saves. Rejects blank ids, an unselectable
        /// drone, a tier or talent missing from that drone, or a locked talent; a new choice for
        /// the same tier overwrites the old one because the tier id is the key.
        /// </summary>
        public static bool TrySelectTalent(DroneStableSaveData profile, DroneConfig config,
            string droneId, string tierId, string talentId)
        {
            if (profile == null || config == null || string.IsNullOrWhiteSpace(droneId)
                || string.IsNullOrWhiteSpace(tierId) || string.IsNullOrWhiteSpace(talentId))
                return false;

            EnsureProfileCollections(profile);
            if (!CanSelectDrone(config, droneId) || !TryFindTalent(config, droneId,
                    tierId, talentId, out _, out DroneTalentDataSO talent)
                || talent == null || !IsTalentUnlockedForSelection(config, talent))
                return false;

            GetOrCreateTalentSelections(profile, droneId)[tierId] = talentId;
            return true;
        }

        /// <summary>
        /// The stored choice wins only if its talent id is still among the tier's choices;
        /// otherwise the tier's DefaultTalentId is looked up, so a stale choice falls back
        /// silently. Unlock state is not rechecked.
        /// </summary>
        public static bool TryGetSelectedTalent(DroneStableSaveData profile, DroneConfig config,
            string droneId, DroneTalentTierData tier, out DroneTalentDataSO talent)
        {
            talent = null;
            if (profile == null || config == null || string.IsNullOrWhiteSpace(droneId) || tier == null)
                return false;

            EnsureProfileCollections(profile);
            if (!IsConfiguredDrone(config, droneId))
                return false;
            if (profile.SelectedTalentsByDroneAndTier.TryGetValue(droneId, out var choices)
                && choices != null && choices.TryGetValue(tier.TierId, out string selectedId)
                && TryFindTalent(tier, selectedId, out talent))
                return true;

            return TryFindTalent(tier, tier.DefaultTalentId, out talent);
        }

        public static string GetSelectedTalentId(DroneStableSaveData profile, DroneConfig config,
            string droneId, DroneTalentTierData tier)
        {
            return TryGetSelectedTalent(profile, config, droneId, tier, out var talent)
                ? talent.Id
                : "";
        }

        /// <summary>
        /// Goes through LoadProfile, so a read can also write a normalized profile back.
        /// </summary>
        public static bool IsNoDroneSelected()
        {
            return LoadProfile().SelectedDroneId == NoDroneSelectionId;
        }

        /// <summary>
        /// Replaces the whole saved profile with DefaultData, not only the selected id; SaveProfile
        /// may then fill in a fallback drone when a config exists.
        /// </summary>
        public static void ClearSelection()
        {
            SaveProfile(DroneStableSaveData.DefaultData());
        }

        /// <summary>
        /// Case order: the marker gives the invalid build; a blank id, missing config, unknown id
        /// or now-unselectable drone all fall back to ResolveConfiguredDefaultBuild. Example: a
        /// saved drone that became locked resolves to the default drone if that one is selectable.
        /// </summary>
        public static DroneSelectedBuild ResolveSelectedBuild()
        {
            DroneConfig config = POBAssets.DroneConfig;
            string selectedId = LoadProfile().SelectedDroneId;

            // Explicit no-choice wins even if a config exists and Default is set.
            if (selectedId == NoDroneSelectionId)
                return default;

            if (string.IsNullOrWhiteSpace(selectedId))
                return ResolveConfiguredDefaultBuild(config);

            if (config == null || !config.TryGetDrone(selectedId, out DroneDataSO drone) || !CanSelectDrone(config, drone.Id))
                return ResolveConfiguredDefaultBuild(config);

            return new DroneSelectedBuild(DroneInstanceSaveData.CreateBaseState(drone.Id), drone);
        }

        /// <summary>
        /// The first configured drone is used only when no default drone resolves. A default that
        /// resolves but is locked is not skipped, so the result is the invalid build even if
        /// another drone is selectable; the legacy save is not consulted here.
        /// </summary>
        private static DroneSelectedBuild ResolveConfiguredDefaultBuild(DroneConfig config)
        {
            DroneDataSO drone = ResolveDefaultDrone(config) ?? ResolveFirstConfiguredDrone(config);
            if (drone == null || !CanSelectDrone(config, drone.Id))
                return default;

            return new DroneSelectedBuild(DroneInstanceSaveData.CreateBaseState(drone.Id), drone);
        }

        /// <summary>Returns the Drone of the selected build; prefer ResolveSelectedBuild.</summary>
        public static DroneDataSO ResolveSelectedDrone()
        {
            return ResolveSelectedBuild().Drone;
        }

        /// <summary>
        /// Returns the current Drone entity transform, looked up through
        /// the SummonRuntime seam.
        /// </summary>
        public static Transform ResolveActiveDroneTransform()
        {
            DroneSelectedBuild build = ResolveSelectedBuild();
            if (!build.IsValid || string.IsNullOrWhiteSpace(build.Drone.EntityName))
                return null;

            // A missing player, core or unready summon runtime returns null instead of throwing.
            if (!PersistentSingleton<Player>.Instance || PersistentSingleton<Player>.Instance.Core == null
                || !SummonRuntime.IsReady)
                return null;

            // Summons are queried with the player_drone string and the build's entity name; the
            // first handle whose root is active in the hierarchy wins, and null or inactive
            // handles are skipped.
            foreach (ISummonRuntimeHandle handle
                     in SummonRuntime.GetSummons(
                         PersistentSingleton<Player>.Instance.Core,
                         "player_drone",
                         build.Drone.EntityName))
            {
                if (handle == null || handle.Core == null || handle.Core.Root == null)
                    continue;
                if (handle.Core.Root.activeInHierarchy)
                    return handle.Core.Root.transform;
            }

            return null;
        }

        /// <summary>
        /// Does nothing if the core is null, lacks a PlayerInventory, or that inventory has no
        /// AbilityInventory.
        /// </summary>
        public static void RefreshRuntimeGrant(Core core)
        {
            if (core == null)
                return;

            if (!core.TryGetCoreComponent(out PlayerInventory inventory))
                return;

            inventory.AbilityInventory?.RefreshDroneSelection();
        }

        public static void RefreshRuntimeGrantIfPlayerExists()
        {
            if (PersistentSingleton<Player>.Instance)
                RefreshRuntimeGrant(PersistentSingleton<Player>.Instance.Core);
        }

        /// <summary>
        /// Collections are created first so later steps can index the dictionaries. Bool |= does
        /// not short-circuit, so every step runs even after one reports a change.
        /// </summary>
        private static bool NormalizeProfile(DroneStableSaveData profile, DroneConfig config)
        {
            bool changed = false;
            changed |= EnsureProfileCollections(profile);
            changed |= EnsureDefaultSelection(profile, config);
            changed |= RemoveInvalidPartSelections(profile, config);
            changed |= RemoveInvalidTalentSelections(profile, config);
            return changed;
        }

        /// <summary>
        /// Only fills gaps and never clears data. A null SelectedDroneId becomes empty, which reads
        /// as the fallback state, not the no-drone marker; manufacturing state is normalized here
        /// even when no config is loaded.
        /// </summary>
        private static bool EnsureProfileCollections(DroneStableSaveData profile)
        {
            bool changed = false;
            if (profile.OwnedDrones == null)
            {
                profile.OwnedDrones = new List<DroneInstanceSaveData>();
                changed = true;
            }

            if (profile.PartInventory == null)
            {
                profile.PartInventory = new List<DronePartInstanceSaveData>();
                changed = true;
            }

            if (profile.SelectedPartsByDroneAndSlot == null)
            {
                profile.SelectedPartsByDroneAndSlot = new Dictionary<string, Dictionary<string, string>>();
                changed = true;
            }

            if (profile.SelectedTalentsByDroneAndTier == null)
            {
                profile.SelectedTalentsByDroneAndTier = new Dictionary<string, Dictionary<string, string>>();
                changed = true;
            }

            changed |= DronePartManufacturingManager.NormalizeManufacturingState(profile);

            if (profile.DiscoveredFusionRecipes == null)
            {
                profile.DiscoveredFusionRecipes = new List<string>();
                changed = true;
            }

            if (profile.SelectedDroneId == null)
            {
                profile.SelectedDroneId = "";
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Keys are copied with ToList so entries can be removed without touching the dictionary
        /// being enumerated, and the ordinal sort keeps the pass deterministic. A drone entry goes
        /// when the drone is unconfigured, its map is null, or all its tier choices were removed; a
        /// tier choice goes when the tier or its stored talent is gone.
        /// </summary>
        private static bool RemoveInvalidTalentSelections(DroneStableSaveData profile, DroneConfig config)
        {
            if (profile.SelectedTalentsByDroneAndTier == null)
                return false;

            bool changed = false;
            foreach (string droneId in profile.SelectedTalentsByDroneAndTier.Keys
                         .OrderBy(id => id, StringComparer.Ordinal)
                         .ToList())
            {
                if (!IsConfiguredDrone(config, droneId)
                    || !config.TryGetDrone(droneId, out DroneDataSO drone) || drone == null)
                {
                    profile.SelectedTalentsByDroneAndTier.Remove(droneId);
                    changed = true;
                    continue;
                }

                Dictionary<string, string> choices = profile.SelectedTalentsByDroneAndTier[droneId];
                if (choices == null)
                {
                    profile.SelectedTalentsByDroneAndTier.Remove(droneId);
                    changed = true;
                    continue;
                }

                foreach (string tierId in choices.Keys.OrderBy(id => id, StringComparer.Ordinal).ToList())
                {
                    if (!TryFindTier(drone, tierId, out var tier)
                        || !TryFindTalent(tier, choices[tierId], out _))
                    {
                        choices.Remove(tierId);
                        changed = true;
                    }
                }

                if (choices.Count == 0)
                {
                    profile.SelectedTalentsByDroneAndTier.Remove(droneId);
                    changed = true;
                }
            }

            return changed;
        }

        private static bool EnsureDefaultSelection(DroneStableSaveData profile, DroneConfig config)
        {
            // Explicit no-choice wins even if the Drone config exists and the
            // default Drone is valid. Do not blank, promote, or overwrite it.
            // Missing profile and "" fall back to the legacy, default, or first Drone.
            if (profile.SelectedDroneId == NoDroneSelectionId)
                return false;

            // A configured id is kept even if that drone is locked; ResolveSelectedBuild deals
            // with locked drones at read time.
            if (!string.IsNullOrWhiteSpace(profile.SelectedDroneId)
                && IsConfiguredDrone(config, profile.SelectedDroneId))
                return false;

            // Fallback order is legacy, then default, then first configured; if none resolves the
            // id is left unchanged and no change is reported.
            DroneDataSO drone = ResolveLegacyOrFirstDrone(config);
            if (!drone)
                return false;

            profile.SelectedDroneId = drone.Id;
            return true;
        }

        /// <summary>
        /// seenInstances spans every drone, so a part instance stays equipped in only one slot
        /// profile-wide, and the ordinal key order picks the winner. Example: drone a slot x and
        /// drone b slot y both holding part P keeps a/x and removes b/y. The id is recorded only
        /// after the other checks pass, so a rejected slot never blocks a later one.
        /// </summary>
        private static bool RemoveInvalidPartSelections(DroneStableSaveData profile, DroneConfig config)
        {
            if (profile.SelectedPartsByDroneAndSlot == null)
                return false;

            bool changed = false;
            var seenInstances = new HashSet<string>(StringComparer.Ordinal);
            foreach (string droneId in profile.SelectedPartsByDroneAndSlot.Keys
                         .OrderBy(id => id, StringComparer.Ordinal)
                         .ToList())
            {
                if (!IsConfiguredDrone(config, droneId))
                {
                    profile.SelectedPartsByDroneAndSlot.Remove(droneId);
                    changed = true;
                    continue;
                }

                Dictionary<string, string> slots = profile.SelectedPartsByDroneAndSlot[droneId];
                if (slots == null)
                {
                    profile.SelectedPartsByDroneAndSlot.Remove(droneId);
                    changed = true;
                    continue;
                }

                foreach (string slotId in slots.Keys.OrderBy(id => id, StringComparer.Ordinal).ToList())
                {
                    if (!DronePartInventoryManager.TryGetEquippedPart(
                            profile,
                            droneId,
                            slotId,
                            out DronePartInstanceSaveData part)
                        || part == null
                        || !DronePartInventoryManager.IsPartAllowedInSlot(
                            profile,
                            config,
                            droneId,
                            slotId)
                        || !seenInstances.Add(part.PartInstanceId))
                    {
                        slots.Remove(slotId);
                        changed = true;
                    }
                }
            }

            return changed;
        }

        private static DroneDataSO ResolveLegacyOrFirstDrone(DroneConfig config)
        {
            DroneDataSO legacy = ResolveLegacyDrone(config);
            if (legacy)
                return legacy;

            DroneDataSO defaultDrone = ResolveDefaultDrone(config);
            if (defaultDrone)
                return defaultDrone;

            return ResolveFirstConfiguredDrone(config);
        }

        /// <summary>
        /// Reads the older selection key and uses its id only if it still maps to a configured
        /// drone; this method does not change the legacy record.
        /// </summary>
        private static DroneDataSO ResolveLegacyDrone(DroneConfig config)
        {
            if (config == null)
                return null;

            DroneLegacySelectionProfile legacy = SaveUtilities.LoadPermKey(
                SaveUtilities.DroneSelectionKey,
                DroneLegacySelectionProfile.DefaultData());

            if (legacy != null
                && !string.IsNullOrWhiteSpace(legacy.SelectedDroneId)
                && IsConfiguredDrone(config, legacy.SelectedDroneId)
                && config.TryGetDrone(legacy.SelectedDroneId, out DroneDataSO drone)
                && drone)
                return drone;

            return null;
        }

        private static DroneDataSO ResolveDefaultDrone(DroneConfig config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.DefaultDroneId))
                return null;

            return config.TryGetDrone(config.DefaultDroneId, out DroneDataSO drone) && drone
                ? drone
                : null;
        }

        /// <summary>
        /// Skips listed drones whose own Id does not resolve back through TryGetDrone.
        /// </summary>
        private static DroneDataSO ResolveFirstConfiguredDrone(DroneConfig config)
        {
            foreach (DroneDataSO candidate in GetConfiguredDrones(config))
            {
                if (IsConfiguredDrone(config, candidate.Id))
                    return candidate;
            }

            return null;
        }

        /// <summary>
        /// Assumes the outer dictionary exists, as EnsureProfileCollections guarantees for
        /// TrySelectTalent; a stored null inner map is replaced.
        /// </summary>
        private static Dictionary<string, string> GetOrCreateTalentSelections(
            DroneStableSaveData profile, string droneId)
        {
            if (!profile.SelectedTalentsByDroneAndTier.TryGetValue(droneId, out var choices)
                || choices == null)
            {
                choices = new Dictionary<string, string>();
                profile.SelectedTalentsByDroneAndTier[droneId] = choices;
            }

            return choices;
        }

        /// <summary>
        /// The tier out value can be set even when the talent lookup then fails.
        /// </summary>
        private static bool TryFindTalent(DroneConfig config, string droneId, string tierId,
            string talentId, out DroneTalentTierData tier, out DroneTalentDataSO talent)
        {
            tier = null;
            talent = null;
            return config != null
                && config.TryGetDrone(droneId, out DroneDataSO drone)
                && TryFindTier(drone, tierId, out tier)
                && TryFindTalent(tier, talentId, out talent);
        }

        /// <summary>
        /// Matches TierId exactly; with duplicate tier ids the first one wins.
        /// </summary>
        private static bool TryFindTier(DroneDataSO drone, string tierId,
            out DroneTalentTierData tier)
        {
            tier = null;
            if (!drone || string.IsNullOrWhiteSpace(tierId) || drone.TalentTiers == null)
                return false;

            tier = drone.TalentTiers.FirstOrDefault(item => item != null && item.TierId == tierId);
            return tier != null;
        }

        /// <summary>
        /// Null choice entries are skipped, and the first choice with a matching id wins.
        /// </summary>
        private static bool TryFindTalent(DroneTalentTierData tier, string talentId,
            out DroneTalentDataSO talent)
        {
            talent = null;
            if (tier == null || string.IsNullOrWhiteSpace(talentId) || tier.Choices == null)
                return false;

            talent = tier.Choices.FirstOrDefault(item => item && item.Id == talentId);
            return talent != null;
        }
    }

}
