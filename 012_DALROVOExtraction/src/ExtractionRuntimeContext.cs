/*
 * Holds the process-wide extraction runtime as static state: the profile store, the playable
 * config, the ExtractionRuntimeService built from them, and a flag for demo runtimes.
 * InitializeForPlayer picks a config and validates it, then opens a profile mutation. It seeds
 * starter maps, weapon, facilities, items and merchant rotation, commits, and only then calls
 * Configure to swap in the new service. The demo resets use an in-memory store and a config built
 * in code instead. Changing the player provider, or a ProvidersChanged event from the registry,
 * discards a player runtime but keeps a demo one, so callers must initialize again afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Extraction
{
    public static class ExtractionRuntimeContext
    {
        /// <summary>
        /// The starter map is the one player config validation checks against, and its unlock is
        /// the only one that must succeed during initialization.
        /// </summary>
        public const string StarterMapId = "starter-map";
        public const string StarterBaseRoomName = "ExtractionBaseRoom";
        public const string StarterRaidRoomName = "ExtractionRaidRoom";
        /// <summary>
        /// Fixed ids let TrySeedStarterReliefWeapon recognise a weapon it already seeded and skip
        /// it on later runs.
        /// </summary>
        public const string StarterReliefWeaponDefinitionId = "starter-relief-spear";
        public const string StarterReliefWeaponInstanceId = "starter-relief-weapon-instance-v1";
        public const string StarterWeaponSlotId = "weapon-primary";

        /// <summary>
        /// Added to the profile's item action receipts once seeding is done, and stamped on every
        /// seeded item as its source receipt.
        /// </summary>
        private const string StarterProfileSeedReceiptId = "starter-profile-content-v1";
        private const string StarterProfileSeedSourceKind = "StarterProfile";
        /// <summary>
        /// A seeded instance id is this prefix plus the definition id without its "starter-" part,
        /// so "starter-scrap" becomes "starter-profile-scrap".
        /// </summary>
        private const string StarterProfileSeedInstancePrefix = "starter-profile-";
        private const string StarterProfileRecoverySampleInstanceId = "starter-profile-recovery-sample";
        private const string StarterProfileRecoverySnapshotId = "starter-profile-recovery-snapshot-v1";
        private const string StarterProfileRecoverySampleDefinitionId = "starter-old-badge";
        /// <summary>
        /// Every one of these definitions must exist in the player config, or profile content
        /// seeding is skipped as a whole. The quantities are the stack sizes given to each new
        /// instance.
        /// </summary>
        private static readonly (string definitionId, int quantity)[] StarterProfileSeedItems =
        {
            ("starter-ancient-relic", 1),
            ("starter-equipped-card", 1),
            ("starter-use-card", 1),
            ("starter-utility-key", 1),
            ("starter-task-kept", 1),
            ("starter-task-dropped", 1),
            ("starter-scrap", 4),
            ("starter-cloth", 4),
            ("starter-chemicals", 1),
            ("starter-herbal-extract", 3),
            ("starter-bandage", 2),
            ("starter-medkit", 1)
        };

        /// <summary>
        /// These four fields are assigned together by Configure and cleared together by
        /// ClearRuntimeOnly.
        /// </summary>
        private static IExtractionProfileStore store;
        private static ExtractionPlayableConfig config;
        private static ExtractionRuntimeService service;
        private static IExtractionPlayableConfigProvider playerConfigProvider;
        /// <summary>
        /// Only meaningful while a service exists, which is why IsDemoRuntime also checks service.
        /// </summary>
        private static bool isDemoRuntime;

        /// <summary>
        /// Subscribed when the type is first initialized, so a later provider change clears a
        /// player runtime through HandleConfigProvidersChanged.
        /// </summary>
        static ExtractionRuntimeContext()
        {
            ExtractionConfigProviderRegistry.ProvidersChanged += HandleConfigProvidersChanged;
        }

        public static bool IsDemoRuntime => service != null && isDemoRuntime;

        /// <summary>
        /// If the feature is disabled and nothing is configured, the first read installs a demo
        /// runtime. With the feature enabled, this stays null until InitializeForPlayer or
        /// Configure runs.
        /// </summary>
        public static ExtractionRuntimeService Service
        {
            get
            {
                if (service == null && !ExtractionFeatureSwitch.Enabled)
                {
                    ResetToDemo();
                }

                return service;
            }
        }

        /// <summary>
        /// Unlike Service, this only reads the field and does not build a demo runtime.
        /// </summary>
        public static bool TryGetService(out ExtractionRuntimeService runtimeService)
        {
            runtimeService = service;
            return runtimeService != null;
        }

        /// <summary>
        /// Every failure returns false before Configure, so any earlier runtime stays installed and
        /// the profile mutation is dropped without TryCommit. The steps run in a fixed order:
        /// config, validation, character, maps, relief weapon, facilities, seed content, merchant
        /// rotation, then commit.
        /// </summary>
        public static bool InitializeForPlayer(
            IExtractionProfileStore profileStore = null,
            ExtractionPlayableConfig playableConfig = null)
        {
            if (!ExtractionFeatureSwitch.Enabled)
            {
                return false;
            }

            // Without a store argument, profiles go through the JSON store backed by the default
            // file blob store.
            IExtractionProfileStore targetStore = profileStore
                ?? new ExtractionJsonProfileStore(FileExtractionProfileBlobStore.CreateDefault());
            ExtractionPlayableConfig targetConfig = playableConfig;
            // A passed config is used as given; only a null one triggers provider lookup.
            if (targetConfig == null && !TryCreatePlayerConfig(out targetConfig))
            {
                return false;
            }

            if (!ExtractionPlayableConfigValidator.TryValidatePlayerConfig(
                targetConfig,
                StarterMapId,
                out string validationError))
            {
                Debug.LogWarning("[Extraction] Player config validation failed: " + validationError);
                return false;
            }

            if (targetStore == null || targetConfig == null)
            {
                return false;
            }

            ExtractionMapDefinition starterMap;
            // The starter map must also exist in the config and report itself valid.
            if (!targetConfig.TryGetMap(StarterMapId, out starterMap) || starterMap == null || !starterMap.IsValid)
            {
                return false;
            }

            ExtractionProfileCommitShell commitShell = new ExtractionProfileCommitShell(targetStore);
            ExtractionProfileMutation profileMutation;
            if (!commitShell.TryBegin(out profileMutation))
            {
                return false;
            }

            ExtractionProfileSaveData profile = profileMutation.Profile;
            // Initialization comes before character validation so that the character and equipment
            // parts exist.
            profile.EnsureInitialized();
            if (!ExtractionCharacterProfileValidator.TryInitializeAndValidate(
                    profile.Character,
                    profile.Equipment,
                    targetConfig.Character,
                    out validationError))
            {
                Debug.LogWarning("[Extraction] Character profile validation failed: " + validationError);
                return false;
            }

            if (!TryUnlockDefaultMaps(profile, targetConfig))
            {
                return false;
            }

            if (!TrySeedStarterReliefWeapon(profile, targetConfig))
            {
                return false;
            }

            if (!TryEnsureStarterFacilityBaselines(profile, targetConfig))
            {
                return false;
            }

            if (!TrySeedStarterProfileContent(profile, targetConfig))
            {
                return false;
            }

            // The rotation is generated only when the config has merchant slots; with none, this
            // step is skipped.
            if ((targetConfig.MerchantSlots?.Count ?? 0) > 0
                && !ExtractionMerchantRotationService.TryInitialize(
                    profile,
                    targetConfig,
                    "starter-rotation-v1",
                    1))
            {
                Debug.LogWarning("[Extraction] 商店初始轮换生成失败。");
                return false;
            }

            ExtractionProfileCommitResult commitResult;
            if (!commitShell.TryCommit(profileMutation, out commitResult))
            {
                return false;
            }

            // Configure runs only after a successful commit. It replaces any earlier service, demo
            // or not, with a non-demo one.
            Configure(targetStore, targetConfig);
            return true;
        }

        /// <summary>
        /// Dropping the player runtime makes the next InitializeForPlayer build its config from the
        /// new provider; a demo runtime is not cleared.
        /// </summary>
        public static void SetPlayerConfigProvider(IExtractionPlayableConfigProvider provider)
        {
            playerConfigProvider = provider;
            ClearPlayerRuntimeIfNeeded();
        }

        public static bool RegisterPlayerConfigExtensionProvider(IExtractionPlayableConfigProvider provider)
        {
            return ExtractionConfigProviderRegistry.Register(provider);
        }

        /// <summary>
        /// Besides the runtime, this also resets route state, the explicit provider and the
        /// provider registry, so each test starts from nothing.
        /// </summary>
        public static void ClearForTests()
        {
            ClearRuntimeOnly();
            ExtractionRouteRuntime.ResetForTests();
            playerConfigProvider = null;
            ExtractionConfigProviderRegistry.ClearForTests();
        }

        /// <summary>
        /// Clears only the runtime; the player provider and registry stay in place for the next
        /// initialization.
        /// </summary>
        internal static void ClearForSlotLifecycle()
        {
            ClearRuntimeOnly();
        }

        public static void Configure(IExtractionProfileStore profileStore, ExtractionPlayableConfig playableConfig)
        {
            Configure(profileStore, playableConfig, false);
        }

        /// <summary>
        /// A null store falls back to an in-memory store and a null config to the demo config. The
        /// config fills two constructor parameters, and only non-demo runtimes get a blood sample
        /// wallet.
        /// </summary>
        private static void Configure(IExtractionProfileStore profileStore, ExtractionPlayableConfig playableConfig, bool demoRuntime)
        {
            store = profileStore ?? new ExtractionInMemoryProfileStore();
            config = playableConfig ?? CreateDemoConfig();
            service = new ExtractionRuntimeService(
                store,
                config,
                config,
                new ExtractionMetaRewardEventApplier(),
                demoRuntime ? null : new ExtractionBloodSampleWallet());
            isDemoRuntime = demoRuntime;
        }

        /// <summary>
        /// Configure runs first, and the unlock is then committed to the same store instance the
        /// new service holds, so the service sees demo-map as unlocked.
        /// </summary>
        public static void ResetToDemo()
        {
            ExtractionInMemoryProfileStore demoStore = new ExtractionInMemoryProfileStore();
            ExtractionPlayableConfig demoConfig = CreateDemoConfig();
            Configure(demoStore, demoConfig, true);
            UnlockDemoMap(demoStore, demoConfig);
        }

        /// <summary>
        /// Starts like ResetToDemo, then commits a second mutation that adds facility levels, stash
        /// items, a lost item and a corpse item. The results of the individual adds and of the
        /// commit are not checked, so an item that fails is simply absent.
        /// </summary>
        public static void ResetToEconomyDemo()
        {
            ExtractionInMemoryProfileStore demoStore = new ExtractionInMemoryProfileStore();
            ExtractionPlayableConfig demoConfig = CreateDemoConfig();
            Configure(demoStore, demoConfig, true);
            UnlockDemoMap(demoStore, demoConfig);

            ExtractionProfileCommitShell commitShell = new ExtractionProfileCommitShell(demoStore);
            ExtractionProfileMutation profileMutation;
            if (!commitShell.TryBegin(out profileMutation))
            {
                return;
            }

            ExtractionProfileSaveData profile = profileMutation.Profile;
            profile.Facilities.TrySetLevel(ExtractionFacilityType.Storage, 1);
            profile.Facilities.TrySetLevel(ExtractionFacilityType.Clinic, 1);
            profile.Facilities.TrySetLevel(ExtractionFacilityType.Craft, 1);
            profile.Facilities.TrySetLevel(ExtractionFacilityType.Merchant, 1);

            // The x and y positions are fixed and sized for the 10-wide demo stash. Changing item
            // sizes or the grid can make placement fail silently.
            TryAddDemoStashItem(profile, demoConfig, "demo-scrap", "scrap", 5, 0, 0);
            TryAddDemoStashItem(profile, demoConfig, "demo-token", "token", 3, 1, 0);
            TryAddDemoStashItem(profile, demoConfig, "demo-cloth", "cloth", 3, 2, 0);
            TryAddDemoStashItem(profile, demoConfig, "demo-buyback-token", "buyback-token", 3, 6, 0);
            // The lost and corpse items sit in PendingRecovery with no grid placement, which gives
            // the demo something to recover or buy back.
            TryAddDemoLostItem(profile, "demo-lost-medkit", "medkit", 1);
            TryAddDemoCorpseItem(profile, "demo-corpse-1", "demo-corpse-snapshot", "demo-corpse-medkit", "medkit", 1);
            ExtractionProfileCommitResult commitResult;
            commitShell.TryCommit(profileMutation, out commitResult);
        }

        /// <summary>
        /// Checks sources in priority order: an explicitly set provider, then the starter provider
        /// combined with registered extension providers, then the plain starter config. A provider
        /// that reports success but yields null counts as failure.
        /// </summary>
        private static bool TryCreatePlayerConfig(out ExtractionPlayableConfig playerConfig)
        {
            playerConfig = null;
            if (playerConfigProvider != null)
            {
                return playerConfigProvider.TryCreateConfig(out playerConfig) && playerConfig != null;
            }

            IReadOnlyList<IExtractionPlayableConfigProvider> extensionProviders =
                ExtractionConfigProviderRegistry.RegisteredProviders;
            if (extensionProviders != null && extensionProviders.Count > 0)
            {
                ExtractionCompositeConfigProvider compositeProvider = new ExtractionCompositeConfigProvider(
                    new ExtractionStarterConfigProvider(),
                    extensionProviders);
                return compositeProvider.TryCreateConfig(out playerConfig) && playerConfig != null;
            }

            playerConfig = CreateStarterConfig();
            return playerConfig != null;
        }

        /// <summary>
        /// Only the starter map unlock decides the result. Maps flagged UnlockedByDefault are
        /// unlocked best-effort, and their failures are ignored.
        /// </summary>
        private static bool TryUnlockDefaultMaps(ExtractionProfileSaveData profile, ExtractionPlayableConfig playerConfig)
        {
            if (!ExtractionMapAccessService.TryUnlockMap(profile, playerConfig, StarterMapId))
            {
                return false;
            }

            foreach (ExtractionMapDefinition map in playerConfig.Maps)
            {
                if (map != null && map.UnlockedByDefault)
                {
                    ExtractionMapAccessService.TryUnlockMap(profile, playerConfig, map.MapId);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true without adding anything if any of these holds: a raid is active, the weapon
        /// definition is missing, the instance already exists, the primary weapon slot is filled,
        /// or the profile already holds a primary weapon. It returns false only when registering or
        /// validating the new weapon fails.
        /// </summary>
        private static bool TrySeedStarterReliefWeapon(ExtractionProfileSaveData profile, ExtractionPlayableConfig playerConfig)
        {
            if (profile == null || playerConfig == null || profile.ActiveRaid != null)
            {
                return true;
            }

            if (!playerConfig.TryGetItemDefinition(StarterReliefWeaponDefinitionId, out ExtractionItemDefinition definition)
                || definition == null)
            {
                return true;
            }

            profile.EnsureInitialized();
            if (profile.Items.TryGet(StarterReliefWeaponInstanceId, out _))
            {
                return true;
            }

            if (profile.Equipment.TryGetItem(StarterWeaponSlotId, out string existingWeaponId))
            {
                return true;
            }

            // Items in consumed, sold, destroyed or boss-compensated locations are skipped, so
            // only a still-held equippable primary weapon prevents the relief weapon.
            foreach (ExtractionOwnershipEntry ownershipEntry in profile.Ownership.Entries)
            {
                if (ownershipEntry == null || IsTerminalLocation(ownershipEntry.Container))
                {
                    continue;
                }

                if (profile.Items.TryGet(ownershipEntry.ItemInstanceId, out ExtractionItemInstance ownedItem)
                    && playerConfig.TryGetItemDefinition(ownedItem.DefinitionId, out ExtractionItemDefinition ownedDefinition))
                {
                    ExtractionItemActionPolicy ownedPolicy = ExtractionItemActionPolicyService.GetPolicy(ownedDefinition);
                    if (ownedPolicy != null
                        && ownedPolicy.CanEquip
                        && ownedPolicy.EquipmentSlotType == ExtractionEquipmentSlotType.PrimaryWeapon)
                    {
                        return true;
                    }
                }
            }

            ExtractionItemInstance starterWeapon = new ExtractionItemInstance(
                StarterReliefWeaponInstanceId,
                StarterReliefWeaponDefinitionId,
                1,
                "StarterRelief",
                "starter-profile-v1");
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, starterWeapon);

            // The receipt id is derived from the equip operation, the weapon instance and the
            // slot. It is stored both on the slot state and in the applied receipts.
            string receiptId = ExtractionReceiptId.Create(
                ExtractionOperationId.Create(
                    "starter-relief.equip",
                    StarterReliefWeaponInstanceId,
                    StarterWeaponSlotId),
                "equipment");
            ExtractionEquipmentSlotState equipmentState = new ExtractionEquipmentSlotState(
                StarterWeaponSlotId,
                StarterReliefWeaponInstanceId,
                receiptId);

            // The steps run in order: register the item, register its ownership in the base
            // equipment slot, then add the slot state and receipt. A failing step undoes the steps
            // before it.
            if (!profile.Items.Register(starterWeapon))
            {
                return false;
            }

            if (!profile.Ownership.Register(
                    StarterReliefWeaponInstanceId,
                    ExtractionInventoryContainerType.BaseEquipmentSlot,
                    "base-equipment",
                    StarterWeaponSlotId))
            {
                profile.Items.TryRemove(StarterReliefWeaponInstanceId);
                return false;
            }

            profile.Equipment.Slots.Add(equipmentState);
            profile.Equipment.AppliedReceiptIds.Add(receiptId);
            // Whole-profile location validation is the final check; if it fails, all four
            // additions are rolled back in reverse order before false is returned.
            if (ExtractionItemLocationService.TryValidate(profile, out string error))
            {
                return true;
            }

            profile.Equipment.AppliedReceiptIds.Remove(receiptId);
            profile.Equipment.Slots.Remove(equipmentState);
            profile.Ownership.TryRemove(StarterReliefWeaponInstanceId);
            profile.Items.TryRemove(StarterReliefWeaponInstanceId);
            Debug.LogWarning("[Extraction] Starter relief weapon initialization failed: " + error);
            return false;
        }

        /// <summary>
        /// Storage is not part of this baseline, and the &amp;&amp; chain stops at the first
        /// facility that fails.
        /// </summary>
        private static bool TryEnsureStarterFacilityBaselines(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig playerConfig)
        {
            if (profile == null || playerConfig == null)
            {
                return false;
            }

            return TryEnsureStarterFacilityBaseline(
                       profile,
                       playerConfig,
                       ExtractionFacilityType.Clinic,
                       1)
                && TryEnsureStarterFacilityBaseline(
                       profile,
                       playerConfig,
                       ExtractionFacilityType.Craft,
                       1)
                && TryEnsureStarterFacilityBaseline(
                       profile,
                       playerConfig,
                       ExtractionFacilityType.Merchant,
                       1);
        }

        /// <summary>
        /// Does nothing if the config has no definition of this facility at exactly the baseline
        /// level, or the profile is already at or above it. So the level is only ever raised here:
        /// a Clinic at level 0 with a level 1 Clinic definition is set to 1.
        /// </summary>
        private static bool TryEnsureStarterFacilityBaseline(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig playerConfig,
            ExtractionFacilityType facilityType,
            int baselineLevel)
        {
            if (!playerConfig.FacilityDefinitions.Exists(definition =>
                    definition != null
                    && definition.FacilityType == facilityType
                    && definition.Level == baselineLevel)
                || profile.Facilities.GetLevel(facilityType) >= baselineLevel)
            {
                return true;
            }

            return profile.Facilities.TrySetLevel(facilityType, baselineLevel);
        }

        /// <summary>
        /// Seeds stash items and a recovered sample once per profile. If a definition is missing,
        /// it returns true without recording the receipt, so a later run with a fuller config can
        /// still seed. A failure after items were added returns false, and InitializeForPlayer then
        /// drops the mutation without committing.
        /// </summary>
        private static bool TrySeedStarterProfileContent(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig playerConfig)
        {
            if (profile == null || playerConfig == null || profile.ActiveRaid != null)
            {
                return true;
            }

            foreach ((string definitionId, int _) in StarterProfileSeedItems)
            {
                if (!playerConfig.TryGetItemDefinition(definitionId, out ExtractionItemDefinition seedDefinition))
                {
                    return true;
                }
            }

            if (!playerConfig.TryGetItemDefinition(
                    StarterProfileRecoverySampleDefinitionId,
                    out ExtractionItemDefinition recoveryDefinition))
            {
                return true;
            }

            profile.EnsureInitialized();
            if (profile.ItemActionReceiptIds.Contains(StarterProfileSeedReceiptId))
            {
                return true;
            }

            // A profile that already has stash placements is marked as seeded without receiving
            // items, so existing saves are not topped up.
            if (profile.Stash.Placements.Count > 0)
            {
                profile.ItemActionReceiptIds.Add(StarterProfileSeedReceiptId);
                return true;
            }

            foreach ((string definitionId, int quantity) in StarterProfileSeedItems)
            {
                if (!TryAddStarterProfileItem(profile, playerConfig, definitionId, quantity))
                {
                    return false;
                }
            }

            if (!TryAddStarterRecoverySample(profile, playerConfig))
            {
                return false;
            }

            // The receipt is recorded only after the whole profile passes location validation.
            if (!ExtractionItemLocationService.TryValidate(profile, out string error))
            {
                Debug.LogWarning("[Extraction] Starter profile content initialization failed: " + error);
                return false;
            }

            profile.ItemActionReceiptIds.Add(StarterProfileSeedReceiptId);
            return true;
        }

        private static bool TryAddStarterProfileItem(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig playerConfig,
            string definitionId,
            int quantity)
        {
            if (!playerConfig.TryGetItemDefinition(definitionId, out ExtractionItemDefinition definition)
                || definition == null)
            {
                return false;
            }

            // Definition ids without the prefix are used whole, so "scrap" would also give
            // "starter-profile-scrap".
            string suffix = definitionId.StartsWith("starter-", StringComparison.Ordinal)
                ? definitionId.Substring("starter-".Length)
                : definitionId;
            string instanceId = StarterProfileSeedInstancePrefix + suffix;
            // An existing instance with this id counts as already seeded and is left untouched.
            if (profile.Items.TryGet(instanceId, out _))
            {
                return true;
            }

            // Fails when the stash has no free area for the item's size, including the rotated fit
            // where the definition allows rotation.
            if (!profile.Stash.TryFindFreeSlotWithRotation(
                    definition.Width,
                    definition.Height,
                    definition.CanRotate,
                    out int x,
                    out int y,
                    out bool rotated))
            {
                return false;
            }

            ExtractionItemInstance item = new ExtractionItemInstance(
                instanceId,
                definitionId,
                quantity,
                StarterProfileSeedSourceKind,
                StarterProfileSeedReceiptId);
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
            // Item registration, stash ownership and grid placement must all succeed, and
            // evaluation stops at the first failure.
            return profile.Items.Register(item)
                   && profile.Ownership.Register(instanceId, ExtractionInventoryContainerType.Stash)
                   && profile.Stash.TryPlace(item, definition, x, y, rotated);
        }

        /// <summary>
        /// Puts the sample into the recovery holding grid, registers it as lost under the recovery
        /// snapshot, then marks it recovered. The profile thus starts with one item that has
        /// already been through recovery.
        /// </summary>
        private static bool TryAddStarterRecoverySample(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig playerConfig)
        {
            if (profile.Items.TryGet(StarterProfileRecoverySampleInstanceId, out _))
            {
                return true;
            }

            if (!playerConfig.TryGetItemDefinition(
                    StarterProfileRecoverySampleDefinitionId,
                    out ExtractionItemDefinition definition)
                || definition == null)
            {
                return false;
            }

            if (!profile.RecoveryHolding.TryFindFreeSlotWithRotation(
                    definition.Width,
                    definition.Height,
                    definition.CanRotate,
                    out int x,
                    out int y,
                    out bool rotated))
            {
                return false;
            }

            ExtractionItemInstance item = new ExtractionItemInstance(
                StarterProfileRecoverySampleInstanceId,
                StarterProfileRecoverySampleDefinitionId,
                1,
                StarterProfileSeedSourceKind,
                StarterProfileSeedReceiptId);
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
            if (!profile.Items.Register(item)
                || !profile.Ownership.Register(
                    StarterProfileRecoverySampleInstanceId,
                    ExtractionInventoryContainerType.RecoveryHolding)
                || !profile.RecoveryHolding.TryPlace(item, definition, x, y, rotated))
            {
                return false;
            }

            profile.Recovery.RegisterLostItem(
                StarterProfileRecoverySnapshotId,
                StarterProfileRecoverySampleInstanceId);
            return profile.Recovery.TryMarkRecovered(StarterProfileRecoverySampleInstanceId);
        }

        /// <summary>
        /// These four locations are treated as terminal; ownership entries in them are ignored when
        /// looking for an existing weapon.
        /// </summary>
        private static bool IsTerminalLocation(ExtractionInventoryContainerType container)
        {
            return container == ExtractionInventoryContainerType.Consumed
                   || container == ExtractionInventoryContainerType.Sold
                   || container == ExtractionInventoryContainerType.Destroyed
                   || container == ExtractionInventoryContainerType.BossCompensated;
        }

        private static void HandleConfigProvidersChanged()
        {
            ClearPlayerRuntimeIfNeeded();
        }

        /// <summary>
        /// A demo runtime survives provider changes because it does not use the player config.
        /// </summary>
        private static void ClearPlayerRuntimeIfNeeded()
        {
            if (IsDemoRuntime)
            {
                return;
            }

            ClearRuntimeOnly();
        }

        /// <summary>
        /// Main entry preparation is cancelled before the references are dropped; afterwards
        /// TryGetService returns false.
        /// </summary>
        private static void ClearRuntimeOnly()
        {
            ExtractionRouteRuntime.CancelMainEntryPreparation();
            store = null;
            config = null;
            service = null;
            isDemoRuntime = false;
        }

        public static ExtractionPlayableConfig CreateStarterConfig()
        {
            return ExtractionStarterConfigProvider.CreateConfig();
        }

        /// <summary>
        /// Builds the demo config entirely in code, and its ids cross-reference each other. The
        /// safe and rival entries name demo-map and their own loot tables, while the offers,
        /// buyback quotes, recipes and treatments name item ids defined here. ResetToEconomyDemo's
        /// stash items must also exist in this list, or their adds fail.
        /// </summary>
        public static ExtractionPlayableConfig CreateDemoConfig()
        {
            ExtractionPlayableConfig playableConfig = new ExtractionPlayableConfig(6, 4, 2, 2);
            playableConfig.Maps.Add(new ExtractionMapDefinition(
                "demo-map",
                StarterRaidRoomName,
                900,
                1,
                true,
                "Demo Map",
                "Baseline Extraction raid route.",
                1,
                1,
                new[] { "demo-map-loot" },
                new[] { "demo-spawn-a" },
                new[] { "demo-corpse-region-a" },
                false));
            playableConfig.ExtractionPoints.Add(new ExtractionPointDefinition("extract-a", 3, true, 0, false, true));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("medkit", 2, 1, true, 1));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("coin", 1, 1, false, 99));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("extract-beacon", 1, 1, false, 1, true));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("scrap", 1, 1, false, 99));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("token", 1, 1, false, 99));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("cloth", 1, 1, false, 99));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("ammo", 1, 1, false, 99));
            playableConfig.ItemDefinitions.Add(new ExtractionItemDefinition("buyback-token", 1, 1, false, 99));

            // demo-map-loot is the id given in demo-map's definition above, and it holds a single
            // coin entry.
            ExtractionLootTableDefinition lootTableDefinition = new ExtractionLootTableDefinition("demo-map-loot");
            lootTableDefinition.Entries.Add(new ExtractionLootTableEntry("coin", 1, 1, true));
            playableConfig.LootTables.Add(lootTableDefinition);

            ExtractionLootTableDefinition rivalLootTable = new ExtractionLootTableDefinition("demo-rival-loot");
            rivalLootTable.Entries.Add(new ExtractionLootTableEntry("ammo", 1, 2, false));
            playableConfig.LootTables.Add(rivalLootTable);
            ExtractionLootTableDefinition safeLootTable = new ExtractionLootTableDefinition("demo-safe-loot");
            safeLootTable.Entries.Add(new ExtractionLootTableEntry("coin", 1, 1, true));
            playableConfig.LootTables.Add(safeLootTable);
            playableConfig.SafeDefinitions.Add(new ExtractionSafeDefinition(
                "demo-safe",
                "demo-map",
                "demo-safe-loot",
                ""));
            playableConfig.HostileExplorerEncounters.Add(new ExtractionHostileExplorerDefinition(
                "demo-rival",
                "demo-map",
                "demo-rival-actor",
                "demo-rival-loot",
                1,
                1));
            ExtractionFacilityDefinition facilityDefinition =
                new ExtractionFacilityDefinition(ExtractionFacilityType.Storage, 2);
            facilityDefinition.Effects.Add(new ExtractionFacilityEffect("stash_slots", 1));
            facilityDefinition.UpgradeCosts.Add(new ExtractionFacilityUpgradeCost("scrap", 3));
            playableConfig.FacilityDefinitions.Add(facilityDefinition);

            playableConfig.MerchantOfferDefinitions.Add(new ExtractionMerchantOfferDefinition(
                "ammo-offer",
                "ammo",
                5,
                "token",
                3,
                1));
            playableConfig.BuybackQuoteDefinitions.Add(new ExtractionBuybackQuoteDefinition(
                "medkit",
                "buyback-token",
                3,
                1));

            ExtractionCraftingRecipeDefinition craftRecipe = new ExtractionCraftingRecipeDefinition(
                "medkit-recipe",
                "medkit",
                1,
                1);
            craftRecipe.Ingredients.Add(new ExtractionCraftingIngredient("scrap", 2));
            craftRecipe.Ingredients.Add(new ExtractionCraftingIngredient("cloth", 1));
            playableConfig.CraftingRecipeDefinitions.Add(craftRecipe);

            playableConfig.MedicalTreatmentDefinitions.Add(new ExtractionMedicalTreatmentDefinition(
                "bandage",
                "bleeding",
                "cloth",
                2,
                1));
            return playableConfig;
        }

        /// <summary>
        /// Commits only when the unlock succeeds; otherwise the mutation is dropped and the store
        /// is left as it was.
        /// </summary>
        private static void UnlockDemoMap(
            IExtractionProfileStore profileStore,
            ExtractionPlayableConfig playableConfig)
        {
            ExtractionProfileCommitShell commitShell = new ExtractionProfileCommitShell(profileStore);
            ExtractionProfileMutation profileMutation;
            if (!commitShell.TryBegin(out profileMutation))
            {
                return;
            }

            if (ExtractionMapAccessService.TryUnlockMap(profileMutation.Profile, playableConfig, "demo-map"))
            {
                ExtractionProfileCommitResult commitResult;
                commitShell.TryCommit(profileMutation, out commitResult);
            }
        }

        /// <summary>
        /// Places the item unrotated at the given cell. If ownership or placement fails, the
        /// earlier registrations are removed in reverse order, so no orphaned instance remains.
        /// </summary>
        private static bool TryAddDemoStashItem(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig config,
            string instanceId,
            string definitionId,
            int quantity,
            int x,
            int y)
        {
            if (profile == null || config == null)
            {
                return false;
            }

            if (!config.TryGetItemDefinition(definitionId, out ExtractionItemDefinition definition))
            {
                return false;
            }

            ExtractionItemInstance item = new ExtractionItemInstance(instanceId, definitionId, quantity);
            if (!profile.Items.Register(item))
            {
                return false;
            }

            if (!profile.Ownership.Register(instanceId, ExtractionInventoryContainerType.Stash))
            {
                profile.Items.TryRemove(instanceId);
                return false;
            }

            if (profile.Stash.TryPlace(item, definition, x, y, false))
            {
                return true;
            }

            profile.Ownership.TryRemove(instanceId);
            profile.Items.TryRemove(instanceId);
            return false;
        }

        /// <summary>
        /// Does not check the definition id against any config. The item gets PendingRecovery
        /// ownership and a recovery entry under the demo economy snapshot, but no grid placement.
        /// </summary>
        private static bool TryAddDemoLostItem(
            ExtractionProfileSaveData profile,
            string instanceId,
            string definitionId,
            int quantity)
        {
            if (profile == null)
            {
                return false;
            }

            ExtractionItemInstance item = new ExtractionItemInstance(instanceId, definitionId, quantity);
            if (!profile.Items.Register(item))
            {
                return false;
            }

            if (!profile.Ownership.Register(instanceId, ExtractionInventoryContainerType.PendingRecovery))
            {
                profile.Items.TryRemove(instanceId);
                return false;
            }

            profile.Recovery.RegisterLostItem("demo-economy-snapshot", instanceId);
            return true;
        }

        /// <summary>
        /// The snapshot lists the single lost item and is registered under the corpse id, and the
        /// recovery entry is added only after that succeeds. A rejected corpse undoes both the
        /// ownership and the item registration.
        /// </summary>
        private static bool TryAddDemoCorpseItem(
            ExtractionProfileSaveData profile,
            string corpseId,
            string snapshotId,
            string instanceId,
            string definitionId,
            int quantity)
        {
            if (profile == null)
            {
                return false;
            }

            ExtractionItemInstance item = new ExtractionItemInstance(instanceId, definitionId, quantity);
            if (!profile.Items.Register(item))
            {
                return false;
            }

            if (!profile.Ownership.Register(instanceId, ExtractionInventoryContainerType.PendingRecovery))
            {
                profile.Items.TryRemove(instanceId);
                return false;
            }

            ExtractionLostRunSnapshot snapshot = new ExtractionLostRunSnapshot(snapshotId, "demo-map");
            snapshot.LostItemInstanceIds.Add(instanceId);
            if (!profile.CorpseLoot.RegisterCorpse(corpseId, snapshot))
            {
                profile.Ownership.TryRemove(instanceId);
                profile.Items.TryRemove(instanceId);
                return false;
            }

            profile.Recovery.RegisterLostItem(snapshotId, instanceId);
            return true;
        }
    }
}
