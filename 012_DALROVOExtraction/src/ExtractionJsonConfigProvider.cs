/*
 * Builds an ExtractionPlayableConfig from JSON text. A provider only stores the text, either given
 * directly or read from a file by TryCreateFromFile, and TryCreateConfig does the work. It
 * deserializes the text with Unity's JsonUtility into the private mirror classes at the bottom of
 * the class, then re-reads the same text with Newtonsoft's JObject to null out nested objects the
 * JSON did not hold and to check custom item action policies. After version and preset checks it
 * constructs the config and passes each section to one Add helper, which converts mirror objects
 * into definition objects. Many sections accept two key spellings, merged by FirstNonEmpty for
 * single values and by CombineArrays for lists.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Implements IExtractionPlayableConfigProvider over a JSON string fixed at construction. The
    /// text is not parsed until TryCreateConfig runs, so an instance can exist for input that later
    /// fails to produce a config.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class ExtractionJsonConfigProvider : IExtractionPlayableConfigProvider
    {
        /// <summary>
        /// Preset number that marks an item as carrying its own action policy. Under policy version
        /// 1 it is the highest accepted preset value and the only value for which AddItems copies
        /// the whole actionPolicy object. The raw-JSON check, the deserialized-data check and
        /// AddItems all compare against this one constant, so changing it changes all three
        /// together.
        /// </summary>
        internal const int CustomActionPreset = 6;
        /// <summary>
        /// Raw JSON text, kept exactly as given and possibly null or blank. Each TryCreateConfig
        /// call parses it again and builds a fresh config, so repeated calls do not share config
        /// objects.
        /// </summary>
        private readonly string json;
        /// <summary>
        /// Gives code outside this class a Type for the root data shape, since the nested class
        /// itself is private and cannot be named elsewhere.
        /// </summary>
        internal static System.Type JsonContractRootType => typeof(ExtractionJsonConfigData);

        public ExtractionJsonConfigProvider(string json)
        {
            this.json = json;
        }

        /// <summary>
        /// Builds a provider from a file's text. It returns false with provider null when the path
        /// is null, empty or whitespace, when no file exists there, or when reading throws. The
        /// text itself is not examined, so true only means the file was read; invalid JSON shows up
        /// later as a false from TryCreateConfig.
        /// </summary>
        public static bool TryCreateFromFile(string path, out ExtractionJsonConfigProvider provider)
        {
            provider = null;
            // File.Exists answers false instead of throwing for unusable paths, but the read below
            // can still fail, for example if the file is removed or locked after this check, which
            // is why the read sits in its own try.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                provider = new ExtractionJsonConfigProvider(File.ReadAllText(path));
                return true;
            }
            catch
            {
                // Every read error is reported as false instead of propagating. provider is still
                // null here because the assignment never completed.
                return false;
            }
        }

        /// <summary>
        /// Turns the stored JSON into a new config. The steps run in a fixed order: JsonUtility
        /// deserialization, raw-JSON corrections, the raw-JSON policy check, checks on the
        /// deserialized data, and only then construction and filling. Every failing check returns
        /// before config is assigned, so a false result always comes with config null.
        /// </summary>
        public bool TryCreateConfig(out ExtractionPlayableConfig config)
        {
            config = null;
            // Null, empty or whitespace text fails here, before either parser sees it.
            if (string.IsNullOrWhiteSpace(json))
            {
                return false;
            }

            // Declared outside the try so the checks after the catch can read the deserialized
            // result.
            ExtractionJsonConfigData data;
            try
            {
                // JsonUtility matches JSON keys to the public field names of the mirror classes.
                // Keys with no matching field are ignored, and fields whose key is absent keep
                // their initializer value or type default. Malformed text throws and lands in the
                // catch below.
                data = JsonUtility.FromJson<ExtractionJsonConfigData>(json);
                if (data != null)
                {
                    // JsonUtility may fill an absent object with a default instance, so objects whose
                    // absence matters are cleared when the raw JSON does not hold them.
                    var rawRoot = JObject.Parse(json);
                    // The Newtonsoft parse shows which keys really exist. An absent, null or
                    // non-object merchantRotation nulls the field, and AddMerchantRotation then
                    // leaves the config's own rotation settings untouched instead of overwriting
                    // them with zeros.
                    if (rawRoot["merchantRotation"] is not JObject)
                    {
                        data.merchantRotation = null;
                    }
                    // Loot profiles are paired with their raw counterparts by array position, and
                    // the loop stops at the shorter array. A profile object without a pity or
                    // revealTimes object gets that field cleared, so AddLootProfiles leaves Pity
                    // or RevealTimes null instead of building them from zero values.
                    if (data.lootProfiles != null && rawRoot["lootProfiles"] is JArray rawProfiles)
                    {
                        for (var i = 0; i < data.lootProfiles.Length && i < rawProfiles.Count; i++)
                        {
                            // Skipped when either side at this index is not an object, such as a
                            // raw null entry; that profile's nested objects then stay as
                            // JsonUtility produced them.
                            if (data.lootProfiles[i] != null && rawProfiles[i] is JObject rawProfile)
                            {
                                if (rawProfile["pity"] is not JObject)
                                {
                                    data.lootProfiles[i].pity = null;
                                }
                                if (rawProfile["revealTimes"] is not JObject)
                                {
                                    data.lootProfiles[i].revealTimes = null;
                                }
                            }
                        }
                    }
                }
                // Under policy version 1 a custom-preset item must carry its own actionPolicy
                // object. This is read from the raw JSON because, as with the objects cleared
                // above, the deserialized actionPolicy may be a default instance even when the key
                // is absent, so a null check on the data alone could not see the absence.
                if (data != null && data.itemActionPolicyVersion == 1)
                {
                    var root = JObject.Parse(json);
                    if (root["items"] is JArray rawItems)
                    {
                        foreach (var rawItem in rawItems)
                        {
                            // Example: an item {"actionPreset":6} with no actionPolicy fails the
                            // whole config, while {"actionPreset":6,"actionPolicy":{}} passes
                            // here. An item without an actionPreset key reads as null and is not
                            // treated as custom. A preset value that cannot convert to an int can
                            // make Value throw, and the catch turns that into false.
                            if (rawItem is JObject item &&
                                item["actionPreset"]?.Value<int?>() == CustomActionPreset &&
                                item["actionPolicy"] is not JObject)
                            {
                                return false;
                            }
                        }
                    }
                }
            }
            catch
            {
                // JsonUtility errors, JObject.Parse errors and token conversion errors all end
                // here with config still null.
                return false;
            }

            // Guards the case where deserialization produced no object at all, leaving nothing to
            // build from.
            if (data == null)
            {
                return false;
            }

            // Only versions 0 and 1 are accepted. JSON without the key deserializes to 0 and so is
            // read as version 0.
            if (data.itemActionPolicyVersion < 0 || data.itemActionPolicyVersion > 1)
            {
                return false;
            }

            // Version 1 also requires each item's preset to be between 0 and CustomActionPreset,
            // and a custom item to have a policy. Null entries are skipped here just as AddItems
            // skips them. Version 0 does no preset bounds check at this point.
            if (data.itemActionPolicyVersion == 1 && data.items != null)
            {
                foreach (var item in data.items)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // Example: actionPreset 7 or -1 fails; 6 with a policy passes; 3 passes
                    // whatever actionPolicy holds.
                    if (item.actionPreset < 0 ||
                        item.actionPreset > CustomActionPreset ||
                        (item.actionPreset == CustomActionPreset && item.actionPolicy == null))
                    {
                        return false;
                    }
                }
            }

            // Grid sizes must be positive. A value of 0, which is also what an absent key gives,
            // or a negative value becomes 1. Example: raidBackpackWidth -2 and raidBackpackHeight
            // 4 give a 1 by 4 backpack.
            config = new ExtractionPlayableConfig(
                PositiveOrDefault(data.raidBackpackWidth, 1),
                PositiveOrDefault(data.raidBackpackHeight, 1),
                PositiveOrDefault(data.secureContainerWidth, 1),
                PositiveOrDefault(data.secureContainerHeight, 1));
            // Copied unchanged, so a zero or negative capacity reaches the config as written.
            config.EncumbranceCapacity = data.encumbranceCapacity;
            // The fallback is the value the config already holds after construction. An absent,
            // zero, negative or NaN multiplier therefore keeps the config's own default instead of
            // overwriting it. Example: 0.5 replaces the default, while 0 leaves it.
            config.DifficultyCorpseLossLenientFraction = PositiveOrDefault(data.difficultyCorpseLossLenientFraction, config.DifficultyCorpseLossLenientFraction);
            config.DifficultyEnemyDamageHalfMultiplier = PositiveOrDefault(data.difficultyEnemyDamageHalfMultiplier, config.DifficultyEnemyDamageHalfMultiplier);
            config.DifficultyEnemyDamageHardMultiplier = PositiveOrDefault(data.difficultyEnemyDamageHardMultiplier, config.DifficultyEnemyDamageHardMultiplier);
            // Each helper treats a null section as nothing to add and skips null entries inside a
            // section, so partial JSON fills only the parts it names.
            AddCharacter(config, data.character);
            AddMaps(config, data.maps);
            AddRaidRules(config, data.raidRuleProfiles, data.raidPhaseRules, data.raidEffects);
            AddExtractionPoints(config, data.extractionPoints);
            AddItems(config, data.items, data.itemActionPolicyVersion);
            AddWeaponGrowth(config, data.weaponGrowth);
            AddLootTables(config, data.lootTables);
            AddContentTiers(config, data.contentTiers);
            AddLootProfiles(config, data.lootProfiles);
            AddLootRegions(config, data.lootRegions);
            AddContainerDefinitions(config, data.containerDefinitions);
            AddContainerSpawns(config, data.containerSpawns);
            AddLocks(config, data.locks);
            AddLevers(config, data.levers);
            // Sections with two accepted keys are concatenated with the primary key's entries
            // first. Example: two safeDefinitions and one safes give three safe definitions in
            // that order.
            AddSafeDefinitions(config, CombineArrays(data.safeDefinitions, data.safes));
            AddHostileExplorerEncounters(config, CombineArrays(data.hostileExplorerEncounters, data.hostiles));
            AddMerchantOffers(config, CombineArrays(data.merchantOffers, data.offers));
            // merchantRotation is null here unless the JSON held an object under that key, because
            // of the clearing near the top of this method.
            AddMerchantRotation(config, data.merchantOfferPools, data.merchantSlots, data.merchantRotation);
            AddCraftingRecipes(config, CombineArrays(data.craftingRecipes, data.recipes));
            AddFacilities(config, data.facilities);
            AddMedicalTreatments(config, data.medicalTreatments);
            AddBlueprints(config, data.blueprints);
            AddMetaExchanges(config, data.metaExchanges);
            AddEncumbranceTiers(config, data.encumbranceTiers);
            return true;
        }

        /// <summary>
        /// Builds one character definition and assigns it to config.Character only when a character
        /// section exists; a null section leaves whatever the config already holds. Null attribute,
        /// talent and injury entries are dropped, while the two id arrays are appended whole, null
        /// strings included.
        /// </summary>
        private static void AddCharacter(ExtractionPlayableConfig config, ExtractionJsonCharacterData character)
        {
            if (character == null)
            {
                return;
            }
            // defaultSearchSpeedMultiplier is copied without the positive check used for the
            // top-level numbers, so zero or negative values pass through; the data class
            // initializes it to 1.
            var definition = new ExtractionCharacterConfig
            {
                DefaultSearchSpeedMultiplier = character.defaultSearchSpeedMultiplier
            };
            if (character.attributes != null)
            {
                foreach (var attribute in character.attributes)
                {
                    if (attribute != null)
                    {
                        // Attribute bounds are passed as read; nothing here requires minValue to
                        // be at most defaultValue or defaultValue at most maxValue.
                        definition.AttributeDefinitions.Add(new ExtractionCharacterAttributeDefinition(attribute.id, attribute.defaultValue, attribute.minValue, attribute.maxValue));
                    }
                }
            }
            if (character.talents != null)
            {
                foreach (var talent in character.talents)
                {
                    if (talent != null)
                    {
                        definition.TalentDefinitions.Add(new ExtractionCharacterTalentDefinition(talent.id));
                    }
                }
            }
            if (character.injuries != null)
            {
                foreach (var injury in character.injuries)
                {
                    if (injury != null)
                    {
                        definition.InjuryDefinitions.Add(new ExtractionCharacterInjuryDefinition(injury.id, injury.maxSeverity));
                    }
                }
            }
            if (character.equipmentSlotIds != null)
            {
                definition.EquipmentSlotIds.AddRange(character.equipmentSlotIds);
            }
            if (character.baselineAbilityIds != null)
            {
                definition.BaselineAbilityIds.AddRange(character.baselineAbilityIds);
            }
            config.Character = definition;
        }

        /// <summary>
        /// Adds one map definition per non-null entry, keeping JSON order. Nothing here rejects a
        /// duplicate or empty id; each entry becomes its own definition.
        /// </summary>
        private static void AddMaps(ExtractionPlayableConfig config, ExtractionJsonMapData[] maps)
        {
            if (maps == null)
            {
                return;
            }

            foreach (var map in maps)
            {
                if (map == null)
                {
                    continue;
                }

                // raidRoomName wins over raidRoom, and each id list joins its long and short key
                // forms. Example: lootTableIds [a] with lootTables [b, c] give [a, b, c]; if only
                // lootTables is present, that array is passed on by itself. The two spawn point
                // lists are copied into new lists, and a null source gives an empty list instead
                // of null.
                var definition = new ExtractionMapDefinition(
                    map.id,
                    FirstNonEmpty(map.raidRoomName, map.raidRoom),
                    map.durationSeconds,
                    map.threatLevel,
                    map.allowEmergencyExtraction,
                    map.displayName,
                    map.description,
                    map.dangerLevel,
                    map.recommendedGearLevel,
                    CombineArrays(map.lootTableIds, map.lootTables),
                    CombineArrays(map.spawnPointIds, map.spawnPoints),
                    CombineArrays(map.corpseRegionIds, map.corpseRegions),
                    map.unlockedByDefault)
                {
                    StarterWeaponDefinitionId = map.starterWeaponDefinitionId,
                    ContentTierId = map.contentTierId,
                    LootProfileId = map.lootProfileId,
                    LootSpawnPointIds = map.lootSpawnPointIds == null ? new List<string>() : new List<string>(map.lootSpawnPointIds),
                    RareLootSpawnPointIds = map.rareLootSpawnPointIds == null ? new List<string>() : new List<string>(map.rareLootSpawnPointIds),
                    HazardEnabled = map.hazardEnabled,
                    HazardStartY = map.hazardStartY,
                    HazardRiseRate = map.hazardRiseRate,
                    HazardDamagePerSecond = map.hazardDamagePerSecond,
                    RaidRuleProfileId = map.raidRuleProfileId
                };
                // Each unlock cost takes itemDefinitionId, or itemId when that is null or empty;
                // quantity is not checked.
                if (map.unlockCosts != null)
                {
                    foreach (var cost in map.unlockCosts)
                    {
                        if (cost != null)
                        {
                            definition.UnlockCosts.Add(new ExtractionItemCost(FirstNonEmpty(cost.itemDefinitionId, cost.itemId), cost.quantity));
                        }
                    }
                }
                config.Maps.Add(definition);
            }
        }


        /// <summary>
        /// Loads three independent lists: rule profiles, phase rules that name a profile by
        /// profileId and an effect by effectId, and effects. References are copied as strings, and
        /// nothing here checks that a referenced id exists.
        /// </summary>
        private static void AddRaidRules(ExtractionPlayableConfig config, ExtractionJsonRaidRuleProfileData[] profiles, ExtractionJsonRaidPhaseRuleData[] rules, ExtractionJsonRaidEffectData[] effects)
        {
            if (profiles != null)
            {
                foreach (var profile in profiles)
                {
                    if (profile != null)
                    {
                        config.RaidRuleProfiles.Add(new ExtractionRaidRuleProfileDefinition(profile.id, profile.durationSeconds));
                    }
                }
            }
            if (rules != null)
            {
                foreach (var rule in rules)
                {
                    if (rule != null)
                    {
                        config.RaidPhaseRules.Add(new ExtractionRaidPhaseRuleDefinition(rule.id, rule.profileId, rule.difficultyLevel, rule.remainingSeconds, rule.effectId));
                    }
                }
            }
            // Only the last list returns early, after the first two are handled, so an absent
            // effects section does not drop profiles or rules.
            if (effects == null)
            {
                return;
            }
            foreach (var effect in effects)
            {
                if (effect != null)
                {
                    // effectType is cast straight to the enum. C# does not validate such a cast,
                    // so an undefined number reaches the definition unchanged.
                    config.RaidEffects.Add(new ExtractionRaidEffectDefinition(effect.id, (ExtractionRaidEffectType)effect.effectType, effect.targetId, effect.amount, effect.safetyMinimumSeconds));
                }
            }
        }

        /// <summary>
        /// Adds one extraction point per non-null entry, with its id taken from id or else pointId.
        /// </summary>
        private static void AddExtractionPoints(ExtractionPlayableConfig config, ExtractionJsonExtractionPointData[] points)
        {
            if (points == null)
            {
                return;
            }

            foreach (var point in points)
            {
                if (point == null)
                {
                    continue;
                }

                // RequiredItemDefinitionId takes the first non-empty of six keys in this order:
                // requiredItemDefinitionId, requiredItemId, requiredItem,
                // requiredKeyItemDefinitionId, requiredKeyItemId, requiredKey. Example: with only
                // requiredItem and requiredKey set, requiredItem wins. The two consume flags are
                // OR-ed, so either one being true turns consumption on. mode and
                // requiredItemRarity are unchecked enum casts.
                config.ExtractionPoints.Add(new ExtractionPointDefinition(
                    FirstNonEmpty(point.id, point.pointId),
                    point.mapId,
                    point.channelSeconds,
                    point.defaultOpen,
                    point.openAtElapsedSeconds,
                    point.singleUse,
                    point.allowEmergencyExtractionOverride)
                {
                    RequiredItemDefinitionId = FirstNonEmpty(
                        point.requiredItemDefinitionId,
                        FirstNonEmpty(
                            point.requiredItemId,
                            FirstNonEmpty(
                                point.requiredItem,
                                FirstNonEmpty(
                                    point.requiredKeyItemDefinitionId,
                                    FirstNonEmpty(point.requiredKeyItemId, point.requiredKey))))),
                    ConsumeRequiredItemOnExtraction = point.consumeRequiredItemOnExtraction || point.consumeRequiredItem,
                    RequiredRaidFlagId = FirstNonEmpty(point.requiredRaidFlagId, point.requiredRaidFlag),
                    Mode = (ExtractionPointMode)point.mode,
                    OpenDurationSeconds = point.openDurationSeconds,
                    RequiredGateCount = point.requiredGateCount,
                    RequiredItemQuantity = point.requiredItemQuantity,
                    RequiredItemRarity = (ExtractionItemRarity)point.requiredItemRarity
                });
            }
        }

        /// <summary>
        /// Builds each item in two layers. The numbered preset is applied first through
        /// ExtractionItemActionPresetService.TryApply, and then the JSON actionPolicy may replace
        /// or adjust what the preset set. policyVersion decides which of the two adjustment
        /// branches below can run.
        /// </summary>
        private static void AddItems(ExtractionPlayableConfig config, ExtractionJsonItemData[] items, int policyVersion)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items)
            {
                if (item == null)
                {
                    continue;
                }

                // The id comes from id or else definitionId. Size, stacking and value fields are
                // copied as read, and a null compatibleTargetIds gives an empty list.
                var definition = new ExtractionItemDefinition(
                    FirstNonEmpty(item.id, item.definitionId),
                    item.width,
                    item.height,
                    item.canRotate,
                    item.maxStack,
                    item.canEmergencyExtract)
                {
                    Value = item.value,
                    Rarity = (ExtractionItemRarity)item.rarity,
                    DisplayNameKey = item.displayNameKey,
                    IconKey = item.iconKey,
                    Tags = item.tags,
                    Weight = item.weight,
                    MaxDurability = item.maxDurability,
                    CompatibleTargetIds = item.compatibleTargetIds == null
                        ? new List<string>()
                        : new List<string>(item.compatibleTargetIds)
                };
                // TryApply's result is not checked. Whatever it leaves on the definition is the
                // starting point for the policy steps below, and the item is added either way.
                ExtractionItemActionPresetService.TryApply(definition, (ExtractionItemActionPreset)item.actionPreset);
                // Full replacement. Under version 1 it happens only for the custom preset, whose
                // policy presence was enforced earlier. Under version 0 it happens whenever the
                // policy differs from the mirror class's initial values, whatever the preset is.
                // Example, version 0: actionPolicy {"canSell":false} replaces the preset's policy,
                // while {} does not.
                if (item.actionPolicy != null
                    && (policyVersion == 1
                        ? item.actionPreset == CustomActionPreset
                        : item.actionPolicy.HasExplicitOverride()))
                {
                    // The new object replaces the preset's policy entirely, so any member not
                    // assigned here takes ExtractionItemActionPolicy's own initial value rather
                    // than the preset's. Enum members are unchecked casts from the JSON ints.
                    definition.ActionPolicy = new ExtractionItemActionPolicy
                    {
                        PolicyInitialized = true,
                        CanEquip = item.actionPolicy.canEquip,
                        EquipmentSlotType = (ExtractionEquipmentSlotType)item.actionPolicy.equipmentSlotType,
                        EffectAdapterId = item.actionPolicy.effectAdapterId,
                        CanUse = item.actionPolicy.canUse,
                        UseActionId = item.actionPolicy.useActionId,
                        ConsumptionType = (ExtractionItemConsumptionType)item.actionPolicy.consumptionType,
                        CanDrop = item.actionPolicy.canDrop,
                        CanSell = item.actionPolicy.canSell,
                        DropOnDeath = item.actionPolicy.dropOnDeath,
                        CanPlaceInSecure = item.actionPolicy.canPlaceInSecure,
                        RaidBound = item.actionPolicy.raidBound,
                        DestroyOnSettlement = item.actionPolicy.destroyOnSettlement
                    };
                }
                else if (policyVersion == 1 && item.actionPolicy != null)
                {
                    // Version 1 with a non-custom preset: the preset keeps control of which
                    // capabilities exist, and JSON only fills detail fields for capabilities the
                    // preset enabled. Example: a preset with CanEquip true and CanUse false takes
                    // equipmentSlotType and effectAdapterId from JSON but ignores useActionId.
                    // This reads definition.ActionPolicy as TryApply left it.
                    if (definition.ActionPolicy.CanEquip)
                    {
                        definition.ActionPolicy.EquipmentSlotType = (ExtractionEquipmentSlotType)item.actionPolicy.equipmentSlotType;
                        definition.ActionPolicy.EffectAdapterId = item.actionPolicy.effectAdapterId;
                    }
                    if (definition.ActionPolicy.CanUse)
                    {
                        definition.ActionPolicy.UseActionId = item.actionPolicy.useActionId;
                    }
                }
                config.ItemDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// For each weapon item, enhancement and forge steps share AddGrowthSteps, and each affix
        /// gets its cost list through AddCosts, so all three apply the same
        /// itemDefinitionId-then-itemId rule to costs.
        /// </summary>
        private static void AddWeaponGrowth(ExtractionPlayableConfig config, ExtractionJsonWeaponGrowthData[] growthDefinitions)
        {
            if (growthDefinitions == null)
            {
                return;
            }

            foreach (var raw in growthDefinitions)
            {
                if (raw == null)
                {
                    continue;
                }
                // The weapon is referenced by itemDefinitionId alone; this section has no alias
                // key for it.
                var definition = new ExtractionWeaponGrowthDefinition
                {
                    ItemDefinitionId = raw.itemDefinitionId
                };
                AddGrowthSteps(definition.EnhancementSteps, raw.enhancementSteps);
                AddGrowthSteps(definition.ForgeSteps, raw.forgeSteps);
                if (raw.affixes != null)
                {
                    foreach (var rawAffix in raw.affixes)
                    {
                        if (rawAffix == null)
                        {
                            continue;
                        }
                        // Null affix entries are skipped; a non-null affix whose costs are absent
                        // still gets added with an empty cost list.
                        var affix = new ExtractionWeaponAffixDefinition(rawAffix.affixId);
                        AddCosts(affix.Costs, rawAffix.costs);
                        definition.Affixes.Add(affix);
                    }
                }
                config.WeaponGrowthDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// Appends into the list the caller passes, which belongs to the growth definition. Null
        /// steps are skipped, and steps keep JSON order, with targetLevel neither sorted nor
        /// checked.
        /// </summary>
        private static void AddGrowthSteps(
            List<ExtractionWeaponGrowthStepDefinition> results,
            ExtractionJsonWeaponGrowthStepData[] steps)
        {
            if (steps == null)
            {
                return;
            }
            foreach (var raw in steps)
            {
                if (raw == null)
                {
                    continue;
                }
                var step = new ExtractionWeaponGrowthStepDefinition(raw.targetLevel);
                AddCosts(step.Costs, raw.costs);
                results.Add(step);
            }
        }

        /// <summary>
        /// Shared cost reader for growth steps and affixes. results must be non-null. Each cost's
        /// id falls back from itemDefinitionId to itemId, and quantity is copied as read.
        /// </summary>
        private static void AddCosts(List<ExtractionItemCost> results, ExtractionJsonMapCostData[] costs)
        {
            if (costs == null)
            {
                return;
            }
            foreach (var cost in costs)
            {
                if (cost != null)
                {
                    results.Add(new ExtractionItemCost(FirstNonEmpty(cost.itemDefinitionId, cost.itemId), cost.quantity));
                }
            }
        }

        /// <summary>
        /// Adds loot tables in JSON order, taking the id from id or else tableId and copying isRare
        /// as read.
        /// </summary>
        private static void AddLootTables(ExtractionPlayableConfig config, ExtractionJsonLootTableData[] lootTables)
        {
            if (lootTables == null)
            {
                return;
            }

            foreach (var lootTable in lootTables)
            {
                if (lootTable == null)
                {
                    continue;
                }

                // The definition is cast to ExtractionLootRollTable to reach its Entries list.
                // Each entry's item id comes from itemId or else definitionId, and weight and
                // quantity are copied as read, so zero weights are not filtered out here.
                var definition = new ExtractionLootTableDefinition(FirstNonEmpty(lootTable.id, lootTable.tableId))
                {
                    IsRare = lootTable.isRare
                };

                if (lootTable.entries != null)
                {
                    foreach (var entry in lootTable.entries)
                    {
                        if (entry != null)
                        {
                            ((ExtractionLootRollTable)definition).Entries.Add(new ExtractionLootTableEntry(
                                FirstNonEmpty(entry.itemId, entry.definitionId),
                                entry.weight,
                                entry.quantity,
                                entry.canEnterSecureContainer));
                        }
                    }
                }

                config.LootTables.Add(definition);
            }
        }


        /// <summary>
        /// Adds one content tier per non-null entry, with the id from id or else contentTierId. The
        /// multipliers go through ToRarityFloatValues, which turns a null object into null.
        /// </summary>
        private static void AddContentTiers(ExtractionPlayableConfig config, ExtractionJsonContentTierData[] contentTiers)
        {
            if (contentTiers == null)
            {
                return;
            }
            foreach (var contentTier in contentTiers)
            {
                if (contentTier != null)
                {
                    config.ContentTiers.Add(new ExtractionContentTierDefinition(
                        FirstNonEmpty(contentTier.id, contentTier.contentTierId),
                        ToRarityFloatValues(contentTier.rarityWeightMultipliers)));
                }
            }
        }

        /// <summary>
        /// When a raw pity or revealTimes is null, which TryCreateConfig arranges for keys absent
        /// from the JSON, the matching property stays null. minimumGeneratedDropsByRarity is not
        /// cleared that way and goes through ToRarityIntValues. regionIds are appended whole.
        /// </summary>
        private static void AddLootProfiles(ExtractionPlayableConfig config, ExtractionJsonLootProfileData[] profiles)
        {
            if (profiles == null)
            {
                return;
            }
            foreach (var raw in profiles)
            {
                if (raw == null)
                {
                    continue;
                }
                // The id comes from lootProfileId when id is null or empty. contentTierId is
                // copied as a plain reference string with no alias.
                var definition = new ExtractionLootProfileDefinition(
                    FirstNonEmpty(raw.id, raw.lootProfileId),
                    raw.contentTierId)
                {
                    MinimumGeneratedDropsByRarity = ToRarityIntValues(raw.minimumGeneratedDropsByRarity),
                    Pity = raw.pity == null ? null : new ExtractionLootPityDefinition(
                        (ExtractionItemRarity)raw.pity.targetRarity,
                        raw.pity.weightMultiplierIncrementPerMiss,
                        raw.pity.maximumWeightMultiplier),
                    RevealTimes = raw.revealTimes == null ? null : new ExtractionRevealTimeDefinition(
                        ToRarityFloatValues(raw.revealTimes.baseRevealSeconds))
                };
                if (raw.regionIds != null)
                {
                    definition.RegionIds.AddRange(raw.regionIds);
                }
                config.LootProfiles.Add(definition);
            }
        }

        /// <summary>
        /// Each region takes its id from id or else regionId. The allowed container type ids and
        /// container spawn ids are appended whole, so their order and any duplicates are kept.
        /// </summary>
        private static void AddLootRegions(ExtractionPlayableConfig config, ExtractionJsonLootRegionData[] regions)
        {
            if (regions == null)
            {
                return;
            }
            foreach (var raw in regions)
            {
                if (raw == null)
                {
                    continue;
                }
                var definition = new ExtractionLootRegionDefinition(
                    FirstNonEmpty(raw.id, raw.regionId),
                    ToRarityFloatValues(raw.rarityWeightMultipliers));
                if (raw.allowedContainerTypeIds != null)
                {
                    definition.AllowedContainerTypeIds.AddRange(raw.allowedContainerTypeIds);
                }
                if (raw.containerSpawnIds != null)
                {
                    definition.ContainerSpawnIds.AddRange(raw.containerSpawnIds);
                }
                config.LootRegions.Add(definition);
            }
        }

        /// <summary>
        /// The id falls back to containerTypeId. Capacity, content counts and searchTimeMultiplier
        /// are passed as read, so nothing here rejects a minimum above the maximum.
        /// </summary>
        private static void AddContainerDefinitions(ExtractionPlayableConfig config, ExtractionJsonContainerDefinitionData[] containers)
        {
            if (containers == null)
            {
                return;
            }
            foreach (var raw in containers)
            {
                if (raw == null)
                {
                    continue;
                }
                var definition = new ExtractionContainerDefinition(
                    FirstNonEmpty(raw.id, raw.containerTypeId),
                    raw.capacity,
                    raw.minimumContentCount,
                    raw.maximumContentCount,
                    raw.searchTimeMultiplier)
                {
                    IsSpecial = raw.isSpecial
                };
                if (raw.lootTableIds != null)
                {
                    definition.LootTableIds.AddRange(raw.lootTableIds);
                }
                config.ContainerDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// Every spawn gets the default ExtractionLootPointKind, since the JSON shape has no key
        /// for it. always, chancePerRaid and chance are passed as read. Non-null candidates are
        /// appended in JSON order with their weight and difficultyLevel.
        /// </summary>
        private static void AddContainerSpawns(ExtractionPlayableConfig config, ExtractionJsonContainerSpawnData[] spawns)
        {
            if (spawns == null)
            {
                return;
            }
            foreach (var raw in spawns)
            {
                if (raw == null)
                {
                    continue;
                }
                var definition = new ExtractionContainerSpawnDefinition(
                    FirstNonEmpty(raw.id, raw.spawnId),
                    raw.regionId,
                    raw.always,
                    raw.chancePerRaid,
                    raw.chance,
                    default(ExtractionLootPointKind))
                {
                    BonusGroupId = raw.bonusGroupId
                };
                if (raw.candidates != null)
                {
                    foreach (var rawCandidate in raw.candidates)
                    {
                        if (rawCandidate != null)
                        {
                            definition.Candidates.Add(new ExtractionWeightedContainerCandidate(rawCandidate.containerTypeId, rawCandidate.weight, rawCandidate.difficultyLevel));
                        }
                    }
                }
                config.ContainerSpawns.Add(definition);
            }
        }

        /// <summary>
        /// Each lock takes its id from id or else lockId and keeps its mapId.
        /// compatibleKeyDefinitionIds are appended whole when present.
        /// </summary>
        private static void AddLocks(ExtractionPlayableConfig config, ExtractionJsonLockData[] locks)
        {
            if (locks == null)
            {
                return;
            }

            foreach (var raw in locks)
            {
                if (raw == null)
                {
                    continue;
                }
                var definition = new ExtractionLockDefinition(FirstNonEmpty(raw.id, raw.lockId), raw.mapId);
                if (raw.compatibleKeyDefinitionIds != null)
                {
                    definition.CompatibleKeyDefinitionIds.AddRange(raw.compatibleKeyDefinitionIds);
                }
                config.LockDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// Adds levers in JSON order, taking the id from id or else leverId.
        /// </summary>
        private static void AddLevers(ExtractionPlayableConfig config, ExtractionJsonLeverData[] levers)
        {
            if (levers == null)
            {
                return;
            }

            foreach (var raw in levers)
            {
                if (raw == null)
                {
                    continue;
                }
                // mode and requiredItemRarity are unchecked enum casts. singleUse starts as true
                // in the mirror class, so a lever is single-use unless the JSON says false.
                var definition = new ExtractionLeverDefinition(FirstNonEmpty(raw.id, raw.leverId), raw.mapId)
                {
                    SingleUse = raw.singleUse,
                    DisplayName = raw.displayName,
                    Description = raw.description,
                    Mode = (ExtractionGateMode)raw.mode,
                    ChannelSeconds = raw.channelSeconds,
                    RequiredItemQuantity = raw.requiredItemQuantity,
                    RequiredItemRarity = (ExtractionItemRarity)raw.requiredItemRarity,
                    CaptureEncounterId = raw.captureEncounterId,
                    EnemySpawnIntervalSeconds = raw.enemySpawnIntervalSeconds
                };
                // Both effectIds and inline effects are filled when present, and neither replaces
                // the other. Inline effects skip null entries and cast effectType unchecked.
                if (raw.effectIds != null)
                {
                    definition.EffectIds.AddRange(raw.effectIds);
                }
                if (raw.effects != null)
                {
                    foreach (var effect in raw.effects)
                    {
                        if (effect != null)
                        {
                            definition.Effects.Add(new ExtractionLeverEffectDefinition((ExtractionLeverEffectType)effect.effectType, effect.targetId, effect.amount, effect.safetyMinimumSeconds));
                        }
                    }
                }
                config.LeverDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// Maps the six rarity fields by position in the order common, uncommon, rare, epic,
        /// legendary, mythic. A null source gives null rather than a zero-filled object.
        /// </summary>
        private static ExtractionRarityFloatValues ToRarityFloatValues(ExtractionJsonRarityFloatData values)
        {
            return values == null ? null : new ExtractionRarityFloatValues(
                values.common,
                values.uncommon,
                values.rare,
                values.epic,
                values.legendary,
                values.mythic);
        }

        /// <summary>
        /// Same positional mapping as ToRarityFloatValues, for whole-number per-rarity values such
        /// as minimum drop counts.
        /// </summary>
        private static ExtractionRarityIntValues ToRarityIntValues(ExtractionJsonRarityIntData values)
        {
            return values == null ? null : new ExtractionRarityIntValues(
                values.common,
                values.uncommon,
                values.rare,
                values.epic,
                values.legendary,
                values.mythic);
        }

        /// <summary>
        /// Safe ids fall back to safeId. The loot table falls back from lootTableId to lootTable,
        /// and the key item falls back through requiredKeyItemDefinitionId, requiredKeyItemId and
        /// requiredKey in that order.
        /// </summary>
        private static void AddSafeDefinitions(ExtractionPlayableConfig config, ExtractionJsonSafeData[] safes)
        {
            if (safes == null)
            {
                return;
            }

            foreach (var safe in safes)
            {
                if (safe == null)
                {
                    continue;
                }

                config.SafeDefinitions.Add(new ExtractionSafeDefinition(
                    FirstNonEmpty(safe.id, safe.safeId),
                    safe.mapId,
                    FirstNonEmpty(safe.lootTableId, safe.lootTable),
                    FirstNonEmpty(
                        safe.requiredKeyItemDefinitionId,
                        FirstNonEmpty(safe.requiredKeyItemId, safe.requiredKey))));
            }
        }

        /// <summary>
        /// The actor comes from actorKey then actor, and the loot table from lootTableId then
        /// lootTable. spawnProbability starts at 1 in the mirror class, and weight and
        /// minThreatLevel are passed as read.
        /// </summary>
        private static void AddHostileExplorerEncounters(ExtractionPlayableConfig config, ExtractionJsonHostileExplorerData[] encounters)
        {
            if (encounters == null)
            {
                return;
            }

            foreach (var encounter in encounters)
            {
                if (encounter == null)
                {
                    continue;
                }

                config.HostileExplorerEncounters.Add(new ExtractionHostileExplorerDefinition(
                    FirstNonEmpty(encounter.id, encounter.encounterId),
                    encounter.mapId,
                    FirstNonEmpty(encounter.actorKey, encounter.actor),
                    FirstNonEmpty(encounter.lootTableId, encounter.lootTable),
                    encounter.minThreatLevel,
                    encounter.weight)
                {
                    SpawnPointId = encounter.spawnPointId,
                    DifficultyLevel = encounter.difficultyLevel,
                    IsBoss = encounter.isBoss,
                    SpawnProbability = encounter.spawnProbability
                });
            }
        }

        /// <summary>
        /// InitialStock and SelectionWeight fall back to 1 when not positive. Example: initialStock
        /// 0 gives 1, and 3 stays 3. quantity and priceQuantity are copied as read, and
        /// priceResourceId sits beside the price item id without either replacing the other.
        /// </summary>
        private static void AddMerchantOffers(ExtractionPlayableConfig config, ExtractionJsonMerchantOfferData[] offers)
        {
            if (offers == null)
            {
                return;
            }

            foreach (var offer in offers)
            {
                if (offer == null)
                {
                    continue;
                }
                config.MerchantOfferDefinitions.Add(new ExtractionMerchantOfferDefinition(
                    FirstNonEmpty(offer.id, offer.offerId),
                    FirstNonEmpty(offer.itemDefinitionId, offer.itemId),
                    offer.quantity,
                    FirstNonEmpty(offer.priceItemDefinitionId, offer.priceItemId),
                    offer.priceQuantity,
                    offer.requiredMerchantLevel)
                {
                    RequiredSharedUnlockId = offer.requiredSharedUnlockId,
                    RequiredSharedUnlockLevel = offer.requiredSharedUnlockLevel,
                    RequiredSharedTalentId = offer.requiredSharedTalentId,
                    PriceResourceId = offer.priceResourceId,
                    InitialStock = PositiveOrDefault(offer.initialStock, 1),
                    SelectionWeight = PositiveOrDefault(offer.selectionWeight, 1),
                    IsReliefOffer = offer.isReliefOffer
                });
            }
        }

        /// <summary>
        /// Pools list offer ids, and slots name a pool by poolId. Both are copied as strings
        /// without checking that the named offers or pools exist.
        /// </summary>
        private static void AddMerchantRotation(ExtractionPlayableConfig config, ExtractionJsonMerchantOfferPoolData[] pools, ExtractionJsonMerchantSlotData[] slots, ExtractionJsonMerchantRotationData rotation)
        {
            if (pools != null)
            {
                foreach (var pool in pools)
                {
                    if (pool == null) { continue; }
                    var definition = new ExtractionMerchantOfferPoolDefinition(pool.id);
                    if (pool.offerIds != null) { definition.OfferIds.AddRange(pool.offerIds); }
                    config.MerchantOfferPools.Add(definition);
                }
            }
            if (slots != null)
            {
                foreach (var slot in slots)
                {
                    if (slot != null) { config.MerchantSlots.Add(new ExtractionMerchantSlotDefinition(slot.id, slot.poolId)); }
                }
            }
            // Example: minimumValidRaidGameplaySeconds -10 becomes 0, basePaidRefreshCost 0
            // becomes 1, and paidRefreshCostIncrement -1 becomes 0. The writes go into the
            // config's existing MerchantRotation object, which therefore has to be non-null after
            // construction.
            if (rotation != null)
            {
                config.MerchantRotation.MinimumValidRaidGameplaySeconds = Math.Max(0, rotation.minimumValidRaidGameplaySeconds);
                config.MerchantRotation.BasePaidRefreshCost = PositiveOrDefault(rotation.basePaidRefreshCost, 1);
                config.MerchantRotation.PaidRefreshCostIncrement = Math.Max(0, rotation.paidRefreshCostIncrement);
            }
        }

        /// <summary>
        /// Recipe ids fall back to recipeId, and the output item falls back from
        /// outputItemDefinitionId to outputItemId. Non-null ingredients keep JSON order, each with
        /// the same item id fallback.
        /// </summary>
        private static void AddCraftingRecipes(ExtractionPlayableConfig config, ExtractionJsonCraftingRecipeData[] recipes)
        {
            if (recipes == null)
            {
                return;
            }

            foreach (var recipe in recipes)
            {
                if (recipe == null)
                {
                    continue;
                }
                var definition = new ExtractionCraftingRecipeDefinition(
                    FirstNonEmpty(recipe.id, recipe.recipeId),
                    FirstNonEmpty(recipe.outputItemDefinitionId, recipe.outputItemId),
                    recipe.outputQuantity,
                    recipe.requiredCraftingLevel)
                {
                    RequiredSharedUnlockId = recipe.requiredSharedUnlockId,
                    RequiredSharedUnlockLevel = recipe.requiredSharedUnlockLevel,
                    RequiredSharedTalentId = recipe.requiredSharedTalentId,
                    RequiredBlueprintId = recipe.requiredBlueprintId
                };
                if (recipe.ingredients != null)
                {
                    foreach (var ingredient in recipe.ingredients)
                    {
                        if (ingredient != null)
                        {
                            definition.Ingredients.Add(new ExtractionCraftingIngredient(FirstNonEmpty(ingredient.itemDefinitionId, ingredient.itemId), ingredient.quantity));
                        }
                    }
                }

                config.CraftingRecipeDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// Each non-null entry becomes one facility definition; a facility type with several levels
        /// appears as several entries.
        /// </summary>
        private static void AddFacilities(ExtractionPlayableConfig config, ExtractionJsonFacilityData[] facilities)
        {
            if (facilities == null)
            {
                return;
            }
            foreach (var facility in facilities)
            {
                if (facility == null)
                {
                    continue;
                }
                ExtractionFacilityType type;
                // facilityType is a name string parsed by Enum.TryParse, which is case-sensitive
                // in this overload and also accepts numeric text. A null, empty or unknown name
                // gives -1 cast to ExtractionFacilityType.
                var definition = new ExtractionFacilityDefinition(
                    Enum.TryParse(facility.facilityType, out type) ? type : (ExtractionFacilityType)(-1),
                    facility.level)
                {
                    RequiredSharedUnlockId = facility.requiredSharedUnlockId,
                    RequiredSharedUnlockLevel = facility.requiredSharedUnlockLevel,
                    RequiredSharedTalentId = facility.requiredSharedTalentId
                };
                if (facility.effects != null)
                {
                    foreach (var entry in facility.effects)
                    {
                        // Effects carry an id and an integer value, and upgrade costs use the
                        // itemDefinitionId-then-itemId fallback; null entries in both are skipped.
                        if (entry != null) { definition.Effects.Add(new ExtractionFacilityEffect(entry.effectId, entry.intValue)); }
                    }
                }
                if (facility.upgradeCosts != null)
                {
                    foreach (var cost in facility.upgradeCosts)
                    {
                        if (cost != null) { definition.UpgradeCosts.Add(new ExtractionFacilityUpgradeCost(FirstNonEmpty(cost.itemDefinitionId, cost.itemId), cost.quantity)); }
                    }
                }
                config.FacilityDefinitions.Add(definition);
            }
        }

        /// <summary>
        /// Treatment ids fall back to treatmentId, and the cost item falls back from
        /// costItemDefinitionId to costItemId. conditionId and the required levels are copied as
        /// read.
        /// </summary>
        private static void AddMedicalTreatments(ExtractionPlayableConfig config, ExtractionJsonMedicalTreatmentData[] treatments)
        {
            if (treatments == null)
            {
                return;
            }

            foreach (var t in treatments)
            {
                if (t != null)
                {
                    config.MedicalTreatmentDefinitions.Add(new ExtractionMedicalTreatmentDefinition(
                        FirstNonEmpty(t.id, t.treatmentId),
                        t.conditionId,
                        FirstNonEmpty(t.costItemDefinitionId, t.costItemId),
                        t.costQuantity,
                        t.requiredMedicalLevel)
                    {
                        RequiredSharedUnlockId = t.requiredSharedUnlockId,
                        RequiredSharedUnlockLevel = t.requiredSharedUnlockLevel,
                        RequiredSharedTalentId = t.requiredSharedTalentId
                    });
                }
            }
        }

        /// <summary>
        /// Each blueprint gets its id from id or blueprintId and its cost item from
        /// costItemDefinitionId or costItemId.
        /// </summary>
        private static void AddBlueprints(ExtractionPlayableConfig config, ExtractionJsonBlueprintData[] blueprints)
        {
            if (blueprints == null)
            {
                return;
            }

            foreach (var b in blueprints)
            {
                if (b != null)
                {
                    var definition = new ExtractionBlueprintDefinition(
                        FirstNonEmpty(b.id, b.blueprintId),
                        FirstNonEmpty(b.costItemDefinitionId, b.costItemId),
                        b.costQuantity);

                    config.BlueprintDefinitions.Add(definition);
                }
            }
        }

        /// <summary>
        /// Tiers are added in JSON order. minLoadPercent values are neither sorted nor checked for
        /// overlap here.
        /// </summary>
        private static void AddEncumbranceTiers(ExtractionPlayableConfig config, ExtractionJsonEncumbranceTierData[] tiers)
        {
            if (tiers == null)
            {
                return;
            }

            foreach (var tier in tiers)
            {
                if (tier != null)
                {
                    config.EncumbranceTiers.Add(new ExtractionEncumbranceTierDefinition(
                        tier.minLoadPercent,
                        tier.movementPercentModifier,
                        tier.disablesDoubleJump));
                }
            }
        }

        /// <summary>
        /// Exchange ids fall back to exchangeId, and the extraction item falls back from
        /// extractionItemDefinitionId to extractionItemId. mainlineResourceName is passed as a
        /// plain string.
        /// </summary>
        private static void AddMetaExchanges(ExtractionPlayableConfig config, ExtractionJsonMetaExchangeData[] exchanges)
        {
            if (exchanges == null)
            {
                return;
            }

            foreach (var exchange in exchanges)
            {
                if (exchange != null)
                {
                    config.MetaExchangeDefinitions.Add(new ExtractionMetaExchangeDefinition(
                        FirstNonEmpty(exchange.id, exchange.exchangeId),
                        FirstNonEmpty(exchange.extractionItemDefinitionId, exchange.extractionItemId),
                        exchange.extractionQuantity,
                        exchange.mainlineResourceName,
                        exchange.mainlineQuantity));
                }
            }
        }

        /// <summary>
        /// Only null and "" count as empty, so a whitespace-only first value still wins. When first
        /// is empty the result is second, even if second is also null or empty.
        /// </summary>
        private static string FirstNonEmpty(string first, string second)
        {
            return string.IsNullOrEmpty(first) ? second : first;
        }

        /// <summary>
        /// Returns the fallback for zero and negatives. Example: PositiveOrDefault(-3, 1) gives 1,
        /// and PositiveOrDefault(4, 1) gives 4.
        /// </summary>
        private static int PositiveOrDefault(int value, int fallback)
        {
            return value > 0 ? value : fallback;
        }

        /// <summary>
        /// NaN compares false with 0f, so NaN also gets the fallback, as do zero and negative
        /// values.
        /// </summary>
        private static float PositiveOrDefault(float value, float fallback)
        {
            return value > 0f ? value : fallback;
        }

        /// <summary>
        /// Returns one input array itself when the other is null or empty, so the result can be
        /// null when both are null, or the very array passed in. A new array is built only when
        /// both have elements. Example: [a, b] and [c] give [a, b, c].
        /// </summary>
        private static T[] CombineArrays<T>(T[] first, T[] second)
        {
            if (first == null || first.Length == 0)
            {
                return second;
            }

            if (second == null || second.Length == 0)
            {
                return first;
            }

            var combined = new T[first.Length + second.Length];
            Array.Copy(first, 0, combined, 0, first.Length);
            Array.Copy(second, 0, combined, first.Length, second.Length);
            return combined;
        }

        /// <summary>
        /// Root mirror of the JSON document. Each field name is the JSON key JsonUtility looks for,
        /// so renaming a field changes the accepted format. Scalars absent from the JSON stay 0.
        /// </summary>
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonConfigData
        {
            /// <summary>
            /// Absent means 0. Only 0 and 1 pass validation, and the value switches how AddItems
            /// treats actionPolicy.
            /// </summary>
            public int itemActionPolicyVersion;
            public int raidBackpackWidth;
            public int raidBackpackHeight;
            public int secureContainerWidth;
            public int secureContainerHeight;
            public ExtractionJsonMapData[] maps;
            public ExtractionJsonRaidRuleProfileData[] raidRuleProfiles;
            public ExtractionJsonRaidPhaseRuleData[] raidPhaseRules;
            public ExtractionJsonRaidEffectData[] raidEffects;
            public ExtractionJsonExtractionPointData[] extractionPoints;
            public ExtractionJsonItemData[] items;
            public ExtractionJsonWeaponGrowthData[] weaponGrowth;
            public ExtractionJsonLootTableData[] lootTables;
            public ExtractionJsonContentTierData[] contentTiers;
            public ExtractionJsonLootProfileData[] lootProfiles;
            public ExtractionJsonLootRegionData[] lootRegions;
            public ExtractionJsonContainerDefinitionData[] containerDefinitions;
            public ExtractionJsonContainerSpawnData[] containerSpawns;
            public ExtractionJsonLockData[] locks;
            public ExtractionJsonLeverData[] levers;
            /// <summary>
            /// safeDefinitions and safes are alternative keys for the same list and are
            /// concatenated, safeDefinitions first; the pairs below for hostiles, offers and
            /// recipes work the same way.
            /// </summary>
            public ExtractionJsonSafeData[] safeDefinitions;
            public ExtractionJsonSafeData[] safes;
            public ExtractionJsonHostileExplorerData[] hostileExplorerEncounters;
            public ExtractionJsonHostileExplorerData[] hostiles;
            public ExtractionJsonMerchantOfferData[] merchantOffers;
            public ExtractionJsonMerchantOfferData[] offers;
            public ExtractionJsonMerchantOfferPoolData[] merchantOfferPools;
            public ExtractionJsonMerchantSlotData[] merchantSlots;
            /// <summary>
            /// A single object rather than an array; it is nulled after deserialization when the
            /// JSON lacks it.
            /// </summary>
            public ExtractionJsonMerchantRotationData merchantRotation;
            public ExtractionJsonCraftingRecipeData[] craftingRecipes;
            public ExtractionJsonCraftingRecipeData[] recipes;
            public ExtractionJsonFacilityData[] facilities;
            public ExtractionJsonMedicalTreatmentData[] medicalTreatments;
            public ExtractionJsonBlueprintData[] blueprints;
            public ExtractionJsonMetaExchangeData[] metaExchanges;
            public int encumbranceCapacity;
            public ExtractionJsonEncumbranceTierData[] encumbranceTiers;
            public float difficultyCorpseLossLenientFraction;
            public float difficultyEnemyDamageHalfMultiplier;
            public float difficultyEnemyDamageHardMultiplier;
            public ExtractionJsonCharacterData character;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonCharacterData
        {
            /// <summary>
            /// Starts at 1, and AddCharacter copies it without a positive check.
            /// </summary>
            public float defaultSearchSpeedMultiplier = 1f;
            public ExtractionJsonCharacterAttributeData[] attributes;
            public ExtractionJsonCharacterTalentData[] talents;
            public ExtractionJsonCharacterInjuryData[] injuries;
            public string[] equipmentSlotIds;
            public string[] baselineAbilityIds;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonCharacterAttributeData
        {
            public string id;
            public float defaultValue;
            public float minValue;
            public float maxValue;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonCharacterTalentData
        {
            public string id;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonCharacterInjuryData
        {
            public string id;
            public int maxSeverity;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMapData
        {
            public string id;
            public string raidRoomName;
            public string raidRoom;
            public int durationSeconds;
            public int threatLevel;
            public bool unlockedByDefault;
            public bool allowEmergencyExtraction;
            public string displayName;
            public string description;
            public int dangerLevel;
            public int recommendedGearLevel;
            public string raidRuleProfileId;
            public string contentTierId;
            public string lootProfileId;
            public string[] lootTableIds;
            public string[] lootTables;
            public string[] spawnPointIds;
            public string[] spawnPoints;
            public string[] corpseRegionIds;
            public string[] corpseRegions;
            public string starterWeaponDefinitionId;
            public string[] lootSpawnPointIds;
            public string[] rareLootSpawnPointIds;
            public bool hazardEnabled;
            public float hazardStartY;
            public float hazardRiseRate;
            public float hazardDamagePerSecond;
            public ExtractionJsonMapCostData[] unlockCosts;
        }

        /// <summary>
        /// A rule profile is just an id with a duration; phase rules refer to it by id.
        /// </summary>
        [Serializable]
        private sealed class ExtractionJsonRaidRuleProfileData { public string id; public int durationSeconds; }
        [Serializable]
        private sealed class ExtractionJsonRaidPhaseRuleData
        {
            public string id;
            public string profileId;
            public int difficultyLevel;
            public int remainingSeconds;
            public string effectId;
        }
        [Serializable]
        private sealed class ExtractionJsonRaidEffectData
        {
            public string id;
            /// <summary>
            /// Stored as int and cast to ExtractionRaidEffectType in AddRaidRules; amount is a
            /// float here, unlike the int amount on lever effects.
            /// </summary>
            public int effectType;
            public string targetId;
            public float amount;
            public int safetyMinimumSeconds;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMapCostData
        {
            public string itemDefinitionId;
            public string itemId;
            public int quantity;
        }


        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonExtractionPointData
        {
            public string id;
            public string pointId;
            public string mapId;
            public int channelSeconds;
            public bool defaultOpen;
            public int openAtElapsedSeconds;
            public bool singleUse;
            public bool allowEmergencyExtractionOverride;
            public string requiredItemDefinitionId;
            public string requiredItemId;
            public string requiredItem;
            public string requiredKeyItemDefinitionId;
            public string requiredKeyItemId;
            public string requiredKey;
            public bool consumeRequiredItemOnExtraction;
            public bool consumeRequiredItem;
            public string requiredRaidFlagId;
            public string requiredRaidFlag;
            public int mode;
            public int openDurationSeconds;
            public int requiredGateCount;
            public int requiredItemQuantity;
            public int requiredItemRarity;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonItemData
        {
            public string id;
            public string definitionId;
            public int width;
            public int height;
            public bool canRotate;
            public int maxStack;
            public bool canEmergencyExtract;
            public int value;
            /// <summary>
            /// Cast to ExtractionItemRarity without a range check.
            /// </summary>
            public int rarity;
            public string displayNameKey;
            public string iconKey;
            public string[] tags;
            public int weight;
            public int maxDurability;
            public string[] compatibleTargetIds;
            /// <summary>
            /// Preset number applied through TryApply; under version 1 it must be between 0 and 6.
            /// </summary>
            public int actionPreset;
            public ExtractionJsonItemActionPolicyData actionPolicy;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonItemActionPolicyData
        {
            public bool canEquip;
            public int equipmentSlotType;
            public string effectAdapterId;
            public bool canUse;
            public string useActionId;
            public int consumptionType;
            public bool canDrop = true;
            public bool canSell = true;
            public bool dropOnDeath = true;
            public bool canPlaceInSecure = true;
            public bool raidBound;
            public bool destroyOnSettlement;

            /// <summary>
            /// True when any member differs from its initializer: booleans that start false count
            /// when true, the four that start true count when false, ints count when nonzero, and
            /// strings count when they hold non-whitespace text. Example: effectAdapterId of spaces
            /// alone gives false.
            /// </summary>
            public bool HasExplicitOverride()
            {
                return canEquip || equipmentSlotType != 0 || !string.IsNullOrWhiteSpace(effectAdapterId)
                    || canUse || !string.IsNullOrWhiteSpace(useActionId) || consumptionType != 0
                    || !canDrop || !canSell || !dropOnDeath || !canPlaceInSecure
                    || raidBound || destroyOnSettlement;
            }
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonWeaponGrowthData
        {
            public string itemDefinitionId;
            public ExtractionJsonWeaponGrowthStepData[] enhancementSteps;
            public ExtractionJsonWeaponGrowthStepData[] forgeSteps;
            public ExtractionJsonWeaponAffixData[] affixes;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonWeaponGrowthStepData
        {
            public int targetLevel;
            public ExtractionJsonMapCostData[] costs;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonWeaponAffixData
        {
            public string affixId;
            public ExtractionJsonMapCostData[] costs;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLootTableData
        {
            public string id;
            public string tableId;
            public bool isRare;
            public ExtractionJsonLootTableEntryData[] entries;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLootTableEntryData
        {
            public string itemId;
            public string definitionId;
            public int weight;
            public int quantity;
            public bool canEnterSecureContainer;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonContentTierData
        {
            public string id;
            public string contentTierId;
            public ExtractionJsonRarityFloatData rarityWeightMultipliers;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLootProfileData
        {
            public string id;
            public string lootProfileId;
            public string contentTierId;
            public ExtractionJsonRarityIntData minimumGeneratedDropsByRarity;
            public ExtractionJsonLootPityData pity;
            public ExtractionJsonRevealTimeData revealTimes;
            public string[] regionIds;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLootPityData
        {
            public int targetRarity;
            public float weightMultiplierIncrementPerMiss;
            public float maximumWeightMultiplier;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonRevealTimeData { public ExtractionJsonRarityFloatData baseRevealSeconds; }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLootRegionData
        {
            public string id;
            public string regionId;
            public ExtractionJsonRarityFloatData rarityWeightMultipliers;
            public string[] allowedContainerTypeIds;
            public string[] containerSpawnIds;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonContainerDefinitionData
        {
            public string id;
            public string containerTypeId;
            public int capacity;
            public int minimumContentCount;
            public int maximumContentCount;
            public float searchTimeMultiplier;
            public string[] lootTableIds;
            public bool isSpecial;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonContainerSpawnData
        {
            public string id;
            public string spawnId;
            public string regionId;
            public ExtractionJsonWeightedContainerCandidateData[] candidates;
            public bool always;
            public bool chancePerRaid;
            public float chance = 1f;
            public string bonusGroupId;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLockData
        {
            public string id;
            public string lockId;
            public string mapId;
            public string[] compatibleKeyDefinitionIds;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLeverData
        {
            public string id;
            public string leverId;
            public string mapId;
            public bool singleUse = true;
            public string displayName;
            public string description;
            public ExtractionJsonLeverEffectData[] effects;
            public int mode;
            public int channelSeconds;
            public int requiredItemQuantity;
            public int requiredItemRarity;
            public string captureEncounterId;
            public int enemySpawnIntervalSeconds;
            public string[] effectIds;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonLeverEffectData
        {
            public int effectType;
            public string targetId;
            /// <summary>
            /// Integer amount, unlike the float amount on raid effects.
            /// </summary>
            public int amount;
            public int safetyMinimumSeconds;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonWeightedContainerCandidateData
        {
            public string containerTypeId;
            public int weight;
            public int difficultyLevel;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonRarityFloatData
        {
            public float common;
            public float uncommon;
            public float rare;
            public float epic;
            public float legendary;
            public float mythic;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonRarityIntData
        {
            public int common;
            public int uncommon;
            public int rare;
            public int epic;
            public int legendary;
            public int mythic;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonSafeData
        {
            public string id;
            public string safeId;
            public string mapId;
            public string lootTableId;
            public string lootTable;
            public string requiredKeyItemDefinitionId;
            public string requiredKeyItemId;
            public string requiredKey;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonHostileExplorerData
        {
            public string id;
            public string encounterId;
            public string mapId;
            public string actorKey;
            public string actor;
            public string lootTableId;
            public string lootTable;
            public int minThreatLevel;
            public int weight;
            public string spawnPointId;
            public int difficultyLevel;
            public bool isBoss;
            /// <summary>
            /// Starts at 1 when deserialization does not overwrite it.
            /// </summary>
            public float spawnProbability = 1f;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMerchantOfferData
        {
            public string id;
            public string offerId;
            public string itemDefinitionId;
            public string itemId;
            public int quantity;
            public string priceItemDefinitionId;
            public string priceItemId;
            public string priceResourceId;
            public int priceQuantity;
            public bool isReliefOffer;
            /// <summary>
            /// initialStock and selectionWeight start at 1, and AddMerchantOffers also turns zero
            /// or negative values into 1.
            /// </summary>
            public int initialStock = 1;
            public int selectionWeight = 1;
            public int requiredMerchantLevel;
            public string requiredSharedUnlockId;
            public int requiredSharedUnlockLevel;
            public string requiredSharedTalentId;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMerchantOfferPoolData { public string id; public string[] offerIds; }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMerchantSlotData { public string id; public string poolId; }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMerchantRotationData
        {
            /// <summary>
            /// Clamped to at least 0 when applied to the config.
            /// </summary>
            public int minimumValidRaidGameplaySeconds;
            /// <summary>
            /// Replaced by 1 when zero or negative.
            /// </summary>
            public int basePaidRefreshCost;
            public int paidRefreshCostIncrement;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonCraftingRecipeData
        {
            public string id;
            public string recipeId;
            public string outputItemDefinitionId;
            public string outputItemId;
            public int outputQuantity;
            public int requiredCraftingLevel;
            public string requiredSharedUnlockId;
            public int requiredSharedUnlockLevel;
            public string requiredSharedTalentId;
            public string requiredBlueprintId;
            public ExtractionJsonCraftingIngredientData[] ingredients;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonCraftingIngredientData
        {
            public string itemDefinitionId;
            public string itemId;
            public int quantity;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonFacilityData
        {
            /// <summary>
            /// A name string, parsed into ExtractionFacilityType; it is not an int like the other
            /// enum fields.
            /// </summary>
            public string facilityType;
            public int level;
            public ExtractionJsonFacilityEffectData[] effects;
            public ExtractionJsonFacilityUpgradeCostData[] upgradeCosts;
            public string requiredSharedUnlockId;
            public int requiredSharedUnlockLevel;
            public string requiredSharedTalentId;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonFacilityEffectData
        {
            public string effectId;
            public int intValue;
        }
        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonFacilityUpgradeCostData
        {
            public string itemDefinitionId;
            public string itemId;
            public int quantity;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMedicalTreatmentData
        {
            /// <summary>
            /// Id from id or treatmentId; cost item from costItemDefinitionId or costItemId.
            /// </summary>
            public string id;
            public string treatmentId;
            public string conditionId;
            public string costItemDefinitionId;
            public string costItemId;
            public int costQuantity;
            public int requiredMedicalLevel;
            public string requiredSharedUnlockId;
            public int requiredSharedUnlockLevel;
            public string requiredSharedTalentId;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonBlueprintData
        {
            /// <summary>
            /// Id from id or blueprintId; the cost item uses the same DefinitionId-then-Id
            /// fallback.
            /// </summary>
            public string id;
            public string blueprintId;
            public string costItemDefinitionId;
            public string costItemId;
            public int costQuantity;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonMetaExchangeData
        {
            /// <summary>
            /// Id from id or exchangeId; mainlineResourceName is passed through as a plain name.
            /// </summary>
            public string id;
            public string exchangeId;
            public string extractionItemDefinitionId;
            public string extractionItemId;
            public int extractionQuantity;
            public string mainlineResourceName;
            public int mainlineQuantity;
        }

        [Serializable]
        [MovedFrom(true, null, "DALROVO.Runtime", null)]
        private sealed class ExtractionJsonEncumbranceTierData
        {
            /// <summary>
            /// Copied as read with no sorting or range check; movementPercentModifier and
            /// disablesDoubleJump go with it into the tier definition.
            /// </summary>
            public int minLoadPercent;
            public float movementPercentModifier;
            public bool disablesDoubleJump;
        }
    }
}
