/*
 * TryCreate runs three checking loops before any ownership change. It then moves loadout, secure
 * and equipped items, builds the session from the request and map, and lets a positive
 * rule-profile duration replace the map's. Loot is rolled only with a config, using the session
 * seed and the snapshot's difficulty. Last, it links the session to the profile by object and by
 * id.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Starts a raid on a profile: checks that no raid is active and that every item taken in is
    /// owned where the request says, moves the loadout into the raid backpack, the secure items
    /// into the secured outbox and the equipped items into raid equipment, snapshots the map's
    /// raid rules, rolls the raid's containers (when the config is given) and makes the session
    /// the profile's active raid. On failure nothing is changed.
    /// </summary>
    public static class ExtractionRaidSessionFactory
    {
        private const string RaidEquipmentSubtype = "raid-equipment";
        private const string RaidBackpackSubtype = "raid-backpack";

        public static bool TryCreate(ExtractionProfileSaveData profile, ExtractionMapDefinition map, ExtractionRaidStartRequest request, out ExtractionRaidSession session)
        {
            // Passing no config means the rule snapshot has no phase rules and no loot manifest is
            // rolled. The rare-loot flag comes from the profile's difficulty settings.
            return TryCreate(profile, null, map, request, profile?.DifficultySettings?.RareLootDisabled == true, out session, out _);
        }

        public static bool TryCreate(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig config,
            ExtractionMapDefinition map,
            ExtractionRaidStartRequest request,
            bool rareLootDisabled,
            out ExtractionRaidSession session,
            out string error)
        {
            session = null;
            error = null;
            if (profile == null || map == null || !map.IsValid || request == null || !request.IsValid)
            {
                error = "Profile, map or start request is missing or invalid.";
                return false;
            }

            profile.EnsureInitialized();
            // Both the session object and the stored id must be empty, so a profile holding only
            // an id still counts as mid-raid.
            if (profile.ActiveRaid != null || !string.IsNullOrEmpty(profile.activeRaidId))
            {
                error = "A raid is already active.";
                return false;
            }

            // Keyed by id, so a loadout id listed twice is moved once, from the container found
            // during the check.
            var loadoutSources = new Dictionary<string, ExtractionInventoryContainerType>();
            foreach (string id in request.LoadoutItemInstanceIds)
            {
                if (!profile.Items.TryGet(id, out _) || !profile.Ownership.TryGetContainer(id, out ExtractionInventoryContainerType container))
                {
                    error = $"Loadout item '{id}' is not owned.";
                    return false;
                }

                loadoutSources[id] = container;
            }

            foreach (string id in request.SecureItemInstanceIds)
            {
                // Secure items may come from either the in-raid or the base secure container type.
                if (!profile.Items.TryGet(id, out _) || !profile.Ownership.TryGetContainer(id, out ExtractionInventoryContainerType container) ||
                    (container != ExtractionInventoryContainerType.SecureContainer && container != ExtractionInventoryContainerType.BaseSecureContainer))
                {
                    error = $"Secure item '{id}' is not in the secure container.";
                    return false;
                }
            }

            foreach (ExtractionEquipmentSlotState slot in request.EquipmentSlots)
            {
                // Equipped items may be owned by any container.
                if (slot == null || !profile.Items.TryGet(slot.ItemInstanceId, out _) || !profile.Ownership.TryGetContainer(slot.ItemInstanceId, out _))
                {
                    error = $"Equipped item '{slot?.ItemInstanceId}' is not owned.";
                    return false;
                }
            }

            // Moves start only after every check above has passed, so a rejected request returns
            // before any ownership changes.
            foreach (KeyValuePair<string, ExtractionInventoryContainerType> loadout in loadoutSources)
            {
                profile.Ownership.TryMove(loadout.Key, loadout.Value, ExtractionInventoryContainerType.RaidBackpack, RaidBackpackSubtype);
            }

            foreach (string id in request.SecureItemInstanceIds)
            {
                // The container is read again here, so it reflects any move the loadout loop
                // already made for the same id.
                profile.Ownership.TryGetContainer(id, out ExtractionInventoryContainerType container);
                profile.Ownership.TryMove(id, container, ExtractionInventoryContainerType.SecuredOutbox);
            }

            foreach (ExtractionEquipmentSlotState slot in request.EquipmentSlots)
            {
                profile.Ownership.TryGetContainer(slot.ItemInstanceId, out ExtractionInventoryContainerType container);
                profile.Ownership.TryMove(slot.ItemInstanceId, container, ExtractionInventoryContainerType.Equipment, RaidEquipmentSubtype, slot.SlotId);
            }

            // The id lists are copied, so later edits to the request's lists don't reach the
            // session.
            session = new ExtractionRaidSession
            {
                RaidId = request.RaidId,
                MapId = map.MapId,
                Seed = request.Seed,
                ThreatLevel = map.ThreatLevel,
                DurationSeconds = map.DurationSeconds,
                AllowEmergencyExtraction = map.AllowEmergencyExtraction,
                StartedAtUnixSeconds = request.StartedAtUnixSeconds,
                LoadoutItemInstanceIds = new List<string>(request.LoadoutItemInstanceIds),
                SecureItemInstanceIds = new List<string>(request.SecureItemInstanceIds),
                RuleSnapshot = CreateRuleSnapshot(config, map)
            };
            foreach (ExtractionEquipmentSlotState slot in request.EquipmentSlots)
            {
                session.EquipmentSlots.Add(new ExtractionEquipmentSlotState(slot.SlotId, slot.ItemInstanceId, slot.EffectReceiptId));
            }

            // A rule profile with a positive duration overrides the map's duration. For example, a
            // map with 900 seconds and a profile with 1200 gives 1200.
            if (config != null && config.RaidRuleProfiles.Find(p => p != null && p.ProfileId == map.RaidRuleProfileId) is ExtractionRaidRuleProfileDefinition rules && rules.DurationSeconds > 0)
            {
                session.DurationSeconds = rules.DurationSeconds;
            }

            // Initialization must come before Content is used for the loot manifest.
            session.EnsureInitialized();
            if (config != null)
            {
                // Loot is seeded by the request's seed, so the same seed, map and config give the
                // same containers.
                session.Content.LootManifest = ExtractionRaidLootManifestBuilder.Build(config, map, session.Seed, session.RuleSnapshot.DifficultyLevel, rareLootDisabled);
            }

            profile.ActiveRaid = session;
            profile.activeRaidId = session.RaidId;
            return true;
        }

        /// <summary>
        /// The phase rules of the map's rule profile up to its threat level, and the effects they
        /// name, copied so later config changes don't reach the running raid.
        /// </summary>
        private static ExtractionRaidRuleSnapshot CreateRuleSnapshot(ExtractionPlayableConfig config, ExtractionMapDefinition map)
        {
            // Without a config or a rule profile id, the snapshot keeps only the profile id and
            // the map's threat level as its difficulty.
            var snapshot = new ExtractionRaidRuleSnapshot { ProfileId = map.RaidRuleProfileId, DifficultyLevel = map.ThreatLevel };
            if (config == null || string.IsNullOrEmpty(map.RaidRuleProfileId))
            {
                return snapshot;
            }

            foreach (ExtractionRaidPhaseRuleDefinition rule in config.RaidPhaseRules)
            {
                // Only rules of the map's profile at or below its threat level are kept. For
                // threat 2, rules at levels 1, 2 and 3 keep the first two.
                if (rule == null || rule.ProfileId != map.RaidRuleProfileId || rule.DifficultyLevel > map.ThreatLevel)
                {
                    continue;
                }

                snapshot.PhaseRules.Add(new ExtractionRaidPhaseRuleDefinition(rule.RuleId, rule.ProfileId, rule.DifficultyLevel, rule.RemainingSeconds, rule.EffectId));
                // An effect named by several rules is copied once.
                if (config.TryGetRaidEffect(rule.EffectId, out ExtractionRaidEffectDefinition effect) && !snapshot.Effects.Exists(e => e.EffectId == effect.EffectId))
                {
                    snapshot.Effects.Add(new ExtractionRaidEffectDefinition(effect.EffectId, effect.EffectType, effect.TargetId, effect.Amount, effect.SafetyMinimumSeconds));
                }
            }

            return snapshot;
        }
    }
}
