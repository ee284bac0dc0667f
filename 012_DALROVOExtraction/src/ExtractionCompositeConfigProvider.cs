/*
 * Merges the config from one base provider and any number of extension providers into a single new
 * ExtractionPlayableConfig. TryCreateConfig asks the base for its config and rebuilds it through
 * TryCreateDetachedCopy: shape and character data come first, then every list and scalar through
 * AppendContent. It then walks the extensions in constructor order and appends each one's lists
 * and character definitions onto that same copy. Each list entry passes through AddClones and a
 * per-type Clone method that builds a new definition object from the source's fields, keeping null
 * entries as null. The instance holds only provider references, so each call yields its own
 * result.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Builds one detached mutable content snapshot from ordered providers.
    ///
    /// The first provider is the required content base.  Every later provider
    /// is an extension whose content is appended to a copy of the base.  The
    /// composite clones every definition it takes over and never stores
    /// references to a provider's config.  Generated backpack/container
    /// capacity always comes from the base config shape.
    /// </summary>
    public sealed class ExtractionCompositeConfigProvider : IExtractionPlayableConfigProvider
    {
        /// <summary>
        /// Null is accepted here; TryCreateConfig then returns false on every call instead of
        /// throwing.
        /// </summary>
        private readonly IExtractionPlayableConfigProvider baseProvider;
        /// <summary>
        /// Filled once by the constructor and not changed afterwards. Its order decides both the
        /// append order of list content and which extension's scalar values win, since a later
        /// extension overwrites an earlier one.
        /// </summary>
        private readonly List<IExtractionPlayableConfigProvider> extensionProviders = new List<IExtractionPlayableConfigProvider>();

        /// <summary>
        /// Forwards to the enumerable overload. A call with no extensions passes an empty array and
        /// gives a base-only composite. An explicit null array arrives there as a null sequence and
        /// is treated the same way.
        /// </summary>
        public ExtractionCompositeConfigProvider(IExtractionPlayableConfigProvider baseProvider, params IExtractionPlayableConfigProvider[] extensionProviders)
            : this(baseProvider, (IEnumerable<IExtractionPlayableConfigProvider>)extensionProviders)
        {
        }

        /// <summary>
        /// The extension sequence is enumerated once here and its items are copied into the private
        /// list. Adding to the caller's array or collection afterwards does not change this
        /// composite. Null entries are kept and only rejected when TryCreateConfig reaches them.
        /// </summary>
        public ExtractionCompositeConfigProvider(
            IExtractionPlayableConfigProvider baseProvider,
            IEnumerable<IExtractionPlayableConfigProvider> extensionProviders)
        {
            this.baseProvider = baseProvider;
            // A null sequence leaves the extension list empty, so TryCreateConfig returns just a
            // detached copy of the base config.
            if (extensionProviders == null)
            {
                return;
            }
            // Entries are taken as they come, null and duplicates included. The same provider
            // passed twice has its content appended twice.
            foreach (var provider in extensionProviders)
            {
                this.extensionProviders.Add(provider);
            }
        }

        /// <summary>
        /// Creates a fresh detached snapshot.  Extension references are read
        /// only while creating this copy; they are not retained by the result.
        /// </summary>
        public bool TryCreateConfig(out ExtractionPlayableConfig config)
        {
            // The out value stays null on every false return, including failures that happen after
            // the working copy has been partly filled.
            config = null;
            // The base config must exist. A missing provider, a false return from the base, or a
            // true return with a null config all count as failure.
            if (baseProvider == null || !baseProvider.TryCreateConfig(out var baseConfig) || baseConfig == null)
            {
                return false;
            }
            // All later appends go into this copy, so nothing below writes into the object the
            // base provider returned.
            if (!TryCreateDetachedCopy(baseConfig, out var target))
            {
                return false;
            }

            // Extensions are applied one after another onto the same target. With extensions A
            // then B, the result's lists hold base items, then A's, then B's, and any positive
            // scalar from B replaces A's.
            foreach (var provider in extensionProviders)
            {
                // One failing or null extension aborts the whole call. The partly merged target is
                // then dropped instead of being returned without that extension.
                if (provider == null || !provider.TryCreateConfig(out var extensionConfig) || extensionConfig == null)
                {
                    return false;
                }
                // Adds the extension's lists and, where it supplies valid values, its scalars. The
                // target's backpack and container sizes are never touched here.
                AppendContent(target, extensionConfig);
                // Character content needs a separate step because AppendContent does not touch
                // Character. If the base had no Character object, the target's Character is null
                // and the extension's character definitions are skipped.
                AppendCharacterDefinitions(target.Character, extensionConfig.Character);
            }

            // The result is only published after every extension has merged successfully.
            config = target;
            return true;
        }

        /// <summary>
        /// Produces a copy that owns its own list contents. It gets dimensions and character data
        /// from CloneShape, and every list and scalar from AppendContent run against an empty
        /// target. Returns false only for a null source.
        /// </summary>
        internal static bool TryCreateDetachedCopy(
            ExtractionPlayableConfig source,
            out ExtractionPlayableConfig copy)
        {
            copy = null;
            if (source == null)
            {
                return false;
            }
            // Capacity and character data must be set first, because only the constructor takes
            // the four dimensions and AppendContent never copies Character.
            copy = CloneShape(source);
            // Scalars reach the copy through PositiveOrDefault against the constructor's defaults.
            // A source EncumbranceCapacity of 0 therefore leaves the copy with whatever
            // ExtractionPlayableConfig sets by default, not 0.
            AppendContent(copy, source);
            return true;
        }

        /// <summary>
        /// Copies only the four grid dimensions plus a cloned Character. Every other field starts
        /// at what the ExtractionPlayableConfig constructor sets.
        /// </summary>
        private static ExtractionPlayableConfig CloneShape(ExtractionPlayableConfig source)
        {
            return new ExtractionPlayableConfig(
                source.RaidBackpackWidth,
                source.RaidBackpackHeight,
                source.SecureContainerWidth,
                source.SecureContainerHeight)
            {
                Character = CloneCharacter(source.Character)
            };
        }

        /// <summary>
        /// Appends clones of every source list onto the target's lists, then merges scalars. It is
        /// used both to fill a fresh copy from the base and to layer an extension onto that copy.
        /// No entry is deduplicated by id, so two definitions with the same id both remain.
        /// </summary>
        private static void AppendContent(ExtractionPlayableConfig target, ExtractionPlayableConfig source)
        {
            // A null target or source makes the whole merge a no-op, lists and scalars alike.
            if (target == null || source == null)
            {
                return;
            }

            // Each list is appended independently. A null list on either side skips only that
            // list, and AddClones keeps the source order.
            AddClones(target.Maps, source.Maps, CloneMap);
            AddClones(target.RaidRuleProfiles, source.RaidRuleProfiles, CloneRaidRuleProfile);
            AddClones(target.RaidPhaseRules, source.RaidPhaseRules, CloneRaidPhaseRule);
            AddClones(target.RaidEffects, source.RaidEffects, CloneRaidEffect);
            AddClones(target.ExtractionPoints, source.ExtractionPoints, ClonePoint);
            AddClones(target.ItemDefinitions, source.ItemDefinitions, CloneItem);
            AddClones(target.LootTables, source.LootTables, CloneLootTable);
            AddClones(target.ContentTiers, source.ContentTiers, CloneContentTier);
            AddClones(target.LootProfiles, source.LootProfiles, CloneLootProfile);
            AddClones(target.LootRegions, source.LootRegions, CloneLootRegion);
            AddClones(target.ContainerDefinitions, source.ContainerDefinitions, CloneContainerDefinition);
            AddClones(target.ContainerSpawns, source.ContainerSpawns, CloneContainerSpawn);
            AddClones(target.LockDefinitions, source.LockDefinitions, CloneLock);
            AddClones(target.LeverDefinitions, source.LeverDefinitions, CloneLever);
            AddClones(target.WeaponGrowthDefinitions, source.WeaponGrowthDefinitions, CloneWeaponGrowth);
            AddClones(target.SafeDefinitions, source.SafeDefinitions, CloneSafe);
            AddClones(target.HostileExplorerEncounters, source.HostileExplorerEncounters, CloneHostileExplorer);
            AddClones(target.BuybackQuoteDefinitions, source.BuybackQuoteDefinitions, CloneBuybackQuote);
            AddClones(target.FacilityDefinitions, source.FacilityDefinitions, CloneFacility);
            AddClones(target.IntelHintDefinitions, source.IntelHintDefinitions, CloneIntelHint);
            AddClones(target.MerchantOfferDefinitions, source.MerchantOfferDefinitions, CloneMerchantOffer);
            AddClones(target.MerchantOfferPools, source.MerchantOfferPools, CloneMerchantOfferPool);
            AddClones(target.MerchantSlots, source.MerchantSlots, CloneMerchantSlot);
            AddClones(target.CraftingRecipeDefinitions, source.CraftingRecipeDefinitions, CloneCraftingRecipe);
            AddClones(target.TrainingPassiveDefinitions, source.TrainingPassiveDefinitions, CloneTrainingPassive);
            AddClones(target.MedicalTreatmentDefinitions, source.MedicalTreatmentDefinitions, CloneMedicalTreatment);
            AddClones(target.BlueprintDefinitions, source.BlueprintDefinitions, CloneBlueprint);
            AddClones(target.MetaExchangeDefinitions, source.MetaExchangeDefinitions, CloneMetaExchange);
            AddClones(target.EncumbranceTiers, source.EncumbranceTiers, CloneEncumbranceTier);

            // Scalars override only when the donor supplies an explicit valid value.
            target.EncumbranceCapacity = PositiveOrDefault(source.EncumbranceCapacity, target.EncumbranceCapacity);
            // Worked example: with a target value of 1.5 and a donor value of 0 or less, the
            // target keeps 1.5; with a donor value of 2.0, it becomes 2.0. NaN fails the
            // greater-than test and also keeps the target value.
            target.DifficultyCorpseLossLenientFraction = PositiveOrDefault(source.DifficultyCorpseLossLenientFraction, target.DifficultyCorpseLossLenientFraction);
            target.DifficultyEnemyDamageHalfMultiplier = PositiveOrDefault(source.DifficultyEnemyDamageHalfMultiplier, target.DifficultyEnemyDamageHalfMultiplier);
            target.DifficultyEnemyDamageHardMultiplier = PositiveOrDefault(source.DifficultyEnemyDamageHardMultiplier, target.DifficultyEnemyDamageHardMultiplier);
            // A donor without a MerchantRotation leaves all three rotation values on the target
            // unchanged.
            if (source.MerchantRotation != null)
            {
                // Unlike the positive-or-default fields, this value and PaidRefreshCostIncrement
                // are taken from the donor whenever MerchantRotation is present, with negatives
                // clamped to 0. A donor value of -5 becomes 0 and replaces the target's value.
                target.MerchantRotation.MinimumValidRaidGameplaySeconds =
                    Math.Max(0, source.MerchantRotation.MinimumValidRaidGameplaySeconds);
                target.MerchantRotation.BasePaidRefreshCost =
                    PositiveOrDefault(source.MerchantRotation.BasePaidRefreshCost, target.MerchantRotation.BasePaidRefreshCost);
                target.MerchantRotation.PaidRefreshCostIncrement =
                    Math.Max(0, source.MerchantRotation.PaidRefreshCostIncrement);
            }
        }

        /// <summary>
        /// Treats zero and negatives as "not supplied". PositiveOrDefault(0, 100) returns 100 and
        /// PositiveOrDefault(250, 100) returns 250.
        /// </summary>
        private static int PositiveOrDefault(int value, int fallback)
        {
            return value > 0 ? value : fallback;
        }

        /// <summary>
        /// The float overload follows the same rule. Because any comparison with NaN is false, a
        /// NaN value also falls back.
        /// </summary>
        private static float PositiveOrDefault(float value, float fallback)
        {
            return value > 0f ? value : fallback;
        }

        /// <summary>
        /// Used only for the base config's character data through CloneShape. Extensions go through
        /// AppendCharacterDefinitions and never replace DefaultSearchSpeedMultiplier. A null source
        /// gives a null Character on the copy.
        /// </summary>
        private static ExtractionCharacterConfig CloneCharacter(ExtractionCharacterConfig source)
        {
            if (source == null)
            {
                return null;
            }

            // The three definition lists are filled through AddClones, and the two id lists are
            // copied with AddRange.
            var result = new ExtractionCharacterConfig
            {
                DefaultSearchSpeedMultiplier = source.DefaultSearchSpeedMultiplier
            };
            AddClones(result.AttributeDefinitions, source.AttributeDefinitions, CloneCharacterAttribute);
            AddClones(result.TalentDefinitions, source.TalentDefinitions, CloneCharacterTalent);
            AddClones(result.InjuryDefinitions, source.InjuryDefinitions, CloneCharacterInjury);
            // Id strings are copied into the new list's own storage, so later changes to the
            // source list do not reach the result.
            if (source.EquipmentSlotIds != null)
            {
                result.EquipmentSlotIds.AddRange(source.EquipmentSlotIds);
            }
            if (source.BaselineAbilityIds != null)
            {
                result.BaselineAbilityIds.AddRange(source.BaselineAbilityIds);
            }
            return result;
        }

        /// <summary>
        /// Merges an extension's character lists onto the target. It appends without deduplication,
        /// so an equipment slot id present in both base and extension appears twice. Scalar
        /// character fields are left as they are.
        /// </summary>
        private static void AppendCharacterDefinitions(
            ExtractionCharacterConfig target,
            ExtractionCharacterConfig source)
        {
            // A null target, which happens when the base had no Character, or a null source makes
            // this a no-op.
            if (target == null || source == null)
            {
                return;
            }
            // Attribute, talent and injury clones are appended after the base's, keeping extension
            // order.
            AddClones(target.AttributeDefinitions, source.AttributeDefinitions, CloneCharacterAttribute);
            AddClones(target.TalentDefinitions, source.TalentDefinitions, CloneCharacterTalent);
            AddClones(target.InjuryDefinitions, source.InjuryDefinitions, CloneCharacterInjury);
            if (source.EquipmentSlotIds != null)
            {
                target.EquipmentSlotIds.AddRange(source.EquipmentSlotIds);
            }
            if (source.BaselineAbilityIds != null)
            {
                target.BaselineAbilityIds.AddRange(source.BaselineAbilityIds);
            }
        }

        /// <summary>
        /// Builds a new attribute definition from its id, default and bounds through the
        /// constructor.
        /// </summary>
        private static ExtractionCharacterAttributeDefinition CloneCharacterAttribute(
            ExtractionCharacterAttributeDefinition source)
        {
            return new ExtractionCharacterAttributeDefinition(
                source.AttributeId,
                source.DefaultValue,
                source.MinValue,
                source.MaxValue);
        }

        /// <summary>
        /// Talents carry only their id in this copy.
        /// </summary>
        private static ExtractionCharacterTalentDefinition CloneCharacterTalent(
            ExtractionCharacterTalentDefinition source)
        {
            return new ExtractionCharacterTalentDefinition(source.TalentId);
        }

        /// <summary>
        /// Keeps the injury id and its maximum severity.
        /// </summary>
        private static ExtractionCharacterInjuryDefinition CloneCharacterInjury(
            ExtractionCharacterInjuryDefinition source)
        {
            return new ExtractionCharacterInjuryDefinition(source.InjuryId, source.MaxSeverity);
        }

        /// <summary>
        /// Shared append helper used for every definition list. It iterates the source in order and
        /// adds one element per source element. A null list on either side adds nothing.
        /// </summary>
        private static void AddClones<T>(List<T> target, List<T> source, Func<T, T> clone) where T : class
        {
            if (target == null || source == null)
            {
                return;
            }
            foreach (var item in source)
            {
                // Null source entries stay null in the target instead of being dropped, so
                // positions and counts match the source. Each Clone method therefore only handles
                // non-null input.
                target.Add(item == null ? null : clone(item));
            }
        }

        /// <summary>
        /// Copies the map through its constructor plus initializer. The two loot spawn-point lists
        /// get new List instances, with null becoming an empty list. UnlockCosts is filled entry by
        /// entry below.
        /// </summary>
        private static ExtractionMapDefinition CloneMap(ExtractionMapDefinition source)
        {
            var copy = new ExtractionMapDefinition(
                source.MapId,
                source.RaidRoomName,
                source.DurationSeconds,
                source.ThreatLevel,
                source.AllowEmergencyExtraction,
                source.DisplayName,
                source.Description,
                source.DangerLevel,
                source.RecommendedGearLevel,
                source.LootTableIds,
                source.SpawnPointIds,
                source.CorpseRegionIds,
                source.UnlockedByDefault)
            {
                StarterWeaponDefinitionId = source.StarterWeaponDefinitionId,
                ContentTierId = source.ContentTierId,
                LootProfileId = source.LootProfileId,
                LootSpawnPointIds = source.LootSpawnPointIds == null ? new List<string>() : new List<string>(source.LootSpawnPointIds),
                RareLootSpawnPointIds = source.RareLootSpawnPointIds == null ? new List<string>() : new List<string>(source.RareLootSpawnPointIds),
                HazardEnabled = source.HazardEnabled,
                HazardStartY = source.HazardStartY,
                HazardRiseRate = source.HazardRiseRate,
                HazardDamagePerSecond = source.HazardDamagePerSecond,
                RaidRuleProfileId = source.RaidRuleProfileId
            };
            // A null UnlockCosts on the source leaves the copy's list as constructed.
            if (source.UnlockCosts != null)
            {
                foreach (var cost in source.UnlockCosts)
                {
                    // Each cost becomes a new ExtractionItemCost with the same item id and
                    // quantity, and null costs stay null.
                    copy.UnlockCosts.Add(cost == null ? null : new ExtractionItemCost(cost.ItemDefinitionId, cost.Quantity));
                }
            }
            return copy;
        }

        /// <summary>
        /// A rule profile is just its id and duration.
        /// </summary>
        private static ExtractionRaidRuleProfileDefinition CloneRaidRuleProfile(
            ExtractionRaidRuleProfileDefinition source)
        {
            return new ExtractionRaidRuleProfileDefinition(source.ProfileId, source.DurationSeconds);
        }

        /// <summary>
        /// Copies the phase rule's id, owning profile, difficulty, remaining-seconds trigger and
        /// effect id.
        /// </summary>
        private static ExtractionRaidPhaseRuleDefinition CloneRaidPhaseRule(
            ExtractionRaidPhaseRuleDefinition source)
        {
            return new ExtractionRaidPhaseRuleDefinition(
                source.RuleId,
                source.ProfileId,
                source.DifficultyLevel,
                source.RemainingSeconds,
                source.EffectId);
        }

        /// <summary>
        /// Copies all five effect fields through the constructor.
        /// </summary>
        private static ExtractionRaidEffectDefinition CloneRaidEffect(
            ExtractionRaidEffectDefinition source)
        {
            return new ExtractionRaidEffectDefinition(
                source.EffectId,
                source.EffectType,
                source.TargetId,
                source.Amount,
                source.SafetyMinimumSeconds);
        }

        /// <summary>
        /// Internal, so it is reachable from elsewhere in the assembly. Constructor arguments carry
        /// the core timing and open-state fields, and the initializer copies the requirement, mode
        /// and window fields.
        /// </summary>
        internal static ExtractionPointDefinition ClonePoint(ExtractionPointDefinition source)
        {
            return new ExtractionPointDefinition(
                source.PointId,
                source.MapId,
                source.ChannelSeconds,
                source.DefaultOpen,
                source.OpenAtElapsedSeconds,
                source.SingleUse,
                source.AllowEmergencyExtractionOverride)
            {
                RequiredItemDefinitionId = source.RequiredItemDefinitionId,
                ConsumeRequiredItemOnExtraction = source.ConsumeRequiredItemOnExtraction,
                RequiredRaidFlagId = source.RequiredRaidFlagId,
                Mode = source.Mode,
                TimedWindowSeconds = source.TimedWindowSeconds,
                RequiredGateCount = source.RequiredGateCount,
                OpenDurationSeconds = source.OpenDurationSeconds,
                RequiredItemQuantity = source.RequiredItemQuantity,
                RequiredItemRarity = source.RequiredItemRarity
            };
        }

        /// <summary>
        /// Copies item geometry and stacking through the constructor and the rest through the
        /// initializer. Tags is copied as a new array, and a null stays null. A null
        /// CompatibleTargetIds becomes an empty list, and ActionPolicy goes through
        /// CloneActionPolicy.
        /// </summary>
        private static ExtractionItemDefinition CloneItem(ExtractionItemDefinition source)
        {
            return new ExtractionItemDefinition(
                source.DefinitionId,
                source.Width,
                source.Height,
                source.CanRotate,
                source.MaxStack,
                source.CanEmergencyExtract)
            {
                Weight = source.Weight,
                Value = source.Value,
                Rarity = source.Rarity,
                DisplayNameKey = source.DisplayNameKey,
                IconKey = source.IconKey,
                Tags = source.Tags == null ? null : (string[])source.Tags.Clone(),
                MaxDurability = source.MaxDurability,
                CompatibleTargetIds = source.CompatibleTargetIds == null
                    ? new List<string>()
                    : new List<string>(source.CompatibleTargetIds),
                ActionPolicy = CloneActionPolicy(source.ActionPolicy)
            };
        }

        /// <summary>
        /// Copies every listed flag and id of the policy onto a new instance.
        /// </summary>
        private static ExtractionItemActionPolicy CloneActionPolicy(ExtractionItemActionPolicy source)
        {
            if (source == null)
            {
                // A missing policy is replaced by the default loot policy, so the clone may carry
                // a policy where the source had none.
                return ExtractionItemActionPolicy.CreateDefaultLoot();
            }
            return new ExtractionItemActionPolicy
            {
                PolicyInitialized = source.PolicyInitialized,
                CanEquip = source.CanEquip,
                EquipmentSlotType = source.EquipmentSlotType,
                EffectAdapterId = source.EffectAdapterId,
                CanUse = source.CanUse,
                UseActionId = source.UseActionId,
                ConsumptionType = source.ConsumptionType,
                CanDrop = source.CanDrop,
                CanSell = source.CanSell,
                DropOnDeath = source.DropOnDeath,
                CanPlaceInSecure = source.CanPlaceInSecure,
                RaidBound = source.RaidBound,
                DestroyOnSettlement = source.DestroyOnSettlement
            };
        }

        /// <summary>
        /// Internal helper. It copies the table id and rarity flag, then rebuilds each entry; a
        /// table with a null Entries list keeps the copy's constructed list.
        /// </summary>
        internal static ExtractionLootTableDefinition CloneLootTable(ExtractionLootTableDefinition source)
        {
            var copy = new ExtractionLootTableDefinition(source.TableId)
            {
                IsRare = source.IsRare
            };
            // Returning early leaves the copy with whatever Entries list its constructor created.
            if (source.Entries == null)
            {
                return copy;
            }
            foreach (var entry in source.Entries)
            {
                // Each entry keeps its item id, weight, quantity and secure-container flag, and
                // null entries stay null.
                copy.Entries.Add(entry == null
                    ? null
                    : new ExtractionLootTableEntry(
                        entry.DefinitionId,
                        entry.Weight,
                        entry.Quantity,
                        entry.CanEnterSecureContainer));
            }
            return copy;
        }

        /// <summary>
        /// A tier is its id plus a copied set of rarity weight multipliers, or null if the source
        /// had none.
        /// </summary>
        private static ExtractionContentTierDefinition CloneContentTier(ExtractionContentTierDefinition source)
        {
            return new ExtractionContentTierDefinition(
                source.ContentTierId,
                CloneRarityFloatValues(source.RarityWeightMultipliers));
        }

        /// <summary>
        /// Copies the profile's rarity minimums, its optional pity settings and its optional reveal
        /// times into new objects, then its region ids.
        /// </summary>
        private static ExtractionLootProfileDefinition CloneLootProfile(ExtractionLootProfileDefinition source)
        {
            // Pity and RevealTimes stay null when absent instead of being given defaults.
            var result = new ExtractionLootProfileDefinition(source.LootProfileId, source.ContentTierId)
            {
                MinimumGeneratedDropsByRarity =
                    CloneRarityIntValues(source.MinimumGeneratedDropsByRarity),
                Pity = source.Pity == null ? null : new ExtractionLootPityDefinition(
                    source.Pity.TargetRarity,
                    source.Pity.WeightMultiplierIncrementPerMiss,
                    source.Pity.MaximumWeightMultiplier),
                RevealTimes = source.RevealTimes == null ? null : new ExtractionRevealTimeDefinition(
                    CloneRarityFloatValues(source.RevealTimes.BaseRevealSeconds))
            };
            if (source.RegionIds != null)
            {
                result.RegionIds.AddRange(source.RegionIds);
            }
            return result;
        }

        /// <summary>
        /// Copies the region's rarity multipliers, then appends its allowed container types and
        /// spawn ids when present.
        /// </summary>
        private static ExtractionLootRegionDefinition CloneLootRegion(ExtractionLootRegionDefinition source)
        {
            var result = new ExtractionLootRegionDefinition(
                source.RegionId,
                CloneRarityFloatValues(source.RarityWeightMultipliers));
            if (source.AllowedContainerTypeIds != null)
            {
                result.AllowedContainerTypeIds.AddRange(source.AllowedContainerTypeIds);
            }
            if (source.ContainerSpawnIds != null)
            {
                result.ContainerSpawnIds.AddRange(source.ContainerSpawnIds);
            }
            return result;
        }

        /// <summary>
        /// Copies capacity, content-count range and search multiplier through the constructor, then
        /// the IsSpecial flag and the loot table ids.
        /// </summary>
        private static ExtractionContainerDefinition CloneContainerDefinition(ExtractionContainerDefinition source)
        {
            var result = new ExtractionContainerDefinition(
                source.ContainerTypeId,
                source.Capacity,
                source.MinimumContentCount,
                source.MaximumContentCount,
                source.SearchTimeMultiplier)
            {
                IsSpecial = source.IsSpecial
            };
            if (source.LootTableIds != null)
            {
                result.LootTableIds.AddRange(source.LootTableIds);
            }
            return result;
        }

        /// <summary>
        /// Copies spawn chance settings, then each weighted container candidate as a new object,
        /// keeping null candidates as null.
        /// </summary>
        private static ExtractionContainerSpawnDefinition CloneContainerSpawn(ExtractionContainerSpawnDefinition source)
        {
            // The constructor receives Any for the point kind, and the initializer immediately
            // sets PointKind from the source, so the copy ends up with the source's kind.
            var result = new ExtractionContainerSpawnDefinition(
                source.SpawnId,
                source.RegionId,
                source.Always,
                source.ChancePerRaid,
                source.Chance,
                ExtractionLootPointKind.Any)
            {
                BonusGroupId = source.BonusGroupId,
                PointKind = source.PointKind
            };
            // Without candidates the spawn keeps the list its constructor created.
            if (source.Candidates == null)
            {
                return result;
            }
            foreach (var candidate in source.Candidates)
            {
                result.Candidates.Add(candidate == null
                    ? null
                    : new ExtractionWeightedContainerCandidate(
                        candidate.ContainerTypeId,
                        candidate.Weight,
                        candidate.DifficultyLevel));
            }
            return result;
        }

        /// <summary>
        /// A lock is its id and map, plus the ids of keys that open it.
        /// </summary>
        private static ExtractionLockDefinition CloneLock(ExtractionLockDefinition source)
        {
            var result = new ExtractionLockDefinition(source.LockId, source.MapId);
            if (source.CompatibleKeyDefinitionIds != null)
            {
                result.CompatibleKeyDefinitionIds.AddRange(source.CompatibleKeyDefinitionIds);
            }
            return result;
        }

        /// <summary>
        /// Copies the lever's scalar settings, then both its effect id list and its inline effect
        /// definitions.
        /// </summary>
        private static ExtractionLeverDefinition CloneLever(ExtractionLeverDefinition source)
        {
            var result = new ExtractionLeverDefinition(source.LeverId, source.MapId)
            {
                SingleUse = source.SingleUse,
                DisplayName = source.DisplayName,
                Description = source.Description,
                Mode = source.Mode,
                ChannelSeconds = source.ChannelSeconds,
                RequiredItemQuantity = source.RequiredItemQuantity,
                RequiredItemRarity = source.RequiredItemRarity,
                CaptureEncounterId = source.CaptureEncounterId,
                EnemySpawnIntervalSeconds = source.EnemySpawnIntervalSeconds
            };
            // EffectIds and Effects are copied independently; either may be null on the source
            // without affecting the other.
            if (source.EffectIds != null)
            {
                result.EffectIds.AddRange(source.EffectIds);
            }
            if (source.Effects != null)
            {
                foreach (var effect in source.Effects)
                {
                    result.Effects.Add(effect == null
                        ? null
                        : new ExtractionLeverEffectDefinition(
                            effect.EffectType,
                            effect.TargetId,
                            effect.Amount,
                            effect.SafetyMinimumSeconds));
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the item id, both step lists and the affix list. Each step and each affix gets
        /// its own cost list.
        /// </summary>
        private static ExtractionWeaponGrowthDefinition CloneWeaponGrowth(ExtractionWeaponGrowthDefinition source)
        {
            var result = new ExtractionWeaponGrowthDefinition { ItemDefinitionId = source.ItemDefinitionId };
            CloneGrowthSteps(result.EnhancementSteps, source.EnhancementSteps);
            CloneGrowthSteps(result.ForgeSteps, source.ForgeSteps);
            if (source.Affixes != null)
            {
                foreach (var affix in source.Affixes)
                {
                    // Null affixes are kept as null placeholders so the list keeps the same length
                    // and order as the source.
                    if (affix == null)
                    {
                        result.Affixes.Add(null);
                        continue;
                    }
                    var copy = new ExtractionWeaponAffixDefinition(affix.AffixId);
                    CloneCosts(copy.Costs, affix.Costs);
                    result.Affixes.Add(copy);
                }
            }
            return result;
        }

        /// <summary>
        /// Appends a copy of each step with its target level and costs into the given list. A null
        /// source adds nothing, and null steps are kept as null.
        /// </summary>
        private static void CloneGrowthSteps(
            List<ExtractionWeaponGrowthStepDefinition> results,
            List<ExtractionWeaponGrowthStepDefinition> source)
        {
            if (source == null) return;
            foreach (var step in source)
            {
                if (step == null)
                {
                    results.Add(null);
                    continue;
                }
                var copy = new ExtractionWeaponGrowthStepDefinition(step.TargetLevel);
                CloneCosts(copy.Costs, step.Costs);
                results.Add(copy);
            }
        }

        /// <summary>
        /// Appends new ExtractionItemCost objects with the same item id and quantity. A null source
        /// list adds nothing.
        /// </summary>
        private static void CloneCosts(List<ExtractionItemCost> results, List<ExtractionItemCost> source)
        {
            if (source == null) return;
            foreach (var cost in source)
            {
                results.Add(cost == null
                    ? null
                    : new ExtractionItemCost(cost.ItemDefinitionId, cost.Quantity));
            }
        }

        /// <summary>
        /// Copies all six rarity values. A null source gives null, not a zeroed set.
        /// </summary>
        private static ExtractionRarityFloatValues CloneRarityFloatValues(ExtractionRarityFloatValues source)
        {
            return source == null ? null : new ExtractionRarityFloatValues(
                source.Common,
                source.Uncommon,
                source.Rare,
                source.Epic,
                source.Legendary,
                source.Mythic);
        }

        /// <summary>
        /// Integer counterpart of CloneRarityFloatValues with the same null handling.
        /// </summary>
        private static ExtractionRarityIntValues CloneRarityIntValues(ExtractionRarityIntValues source)
        {
            return source == null ? null : new ExtractionRarityIntValues(
                source.Common,
                source.Uncommon,
                source.Rare,
                source.Epic,
                source.Legendary,
                source.Mythic);
        }

        /// <summary>
        /// Internal helper that copies the safe's id, map, loot table and required key item.
        /// </summary>
        internal static ExtractionSafeDefinition CloneSafe(ExtractionSafeDefinition source)
        {
            return new ExtractionSafeDefinition(
                source.SafeId,
                source.MapId,
                source.LootTableId,
                source.RequiredKeyItemDefinitionId);
        }

        /// <summary>
        /// Internal helper. It copies the encounter's core fields through the constructor and its
        /// spawn point, difficulty, boss flag and spawn probability through the initializer.
        /// </summary>
        internal static ExtractionHostileExplorerDefinition CloneHostileExplorer(
            ExtractionHostileExplorerDefinition source)
        {
            return new ExtractionHostileExplorerDefinition(
                source.EncounterId,
                source.MapId,
                source.ActorKey,
                source.LootTableId,
                source.MinThreatLevel,
                source.Weight)
            {
                SpawnPointId = source.SpawnPointId,
                DifficultyLevel = source.DifficultyLevel,
                IsBoss = source.IsBoss,
                SpawnProbability = source.SpawnProbability
            };
        }

        /// <summary>
        /// Copies the buyback pricing fields: target item, cost item, per-unit cost and minimum.
        /// </summary>
        private static ExtractionBuybackQuoteDefinition CloneBuybackQuote(
            ExtractionBuybackQuoteDefinition source)
        {
            return new ExtractionBuybackQuoteDefinition(
                source.ItemDefinitionId,
                source.CostItemDefinitionId,
                source.CostPerUnit,
                source.MinimumCost);
        }

        /// <summary>
        /// Copies the facility's type, level and shared-unlock requirements, then rebuilds its
        /// effects and upgrade costs entry by entry with nulls kept.
        /// </summary>
        private static ExtractionFacilityDefinition CloneFacility(ExtractionFacilityDefinition source)
        {
            var result = new ExtractionFacilityDefinition(source.FacilityType, source.Level)
            {
                RequiredSharedUnlockId = source.RequiredSharedUnlockId,
                RequiredSharedUnlockLevel = source.RequiredSharedUnlockLevel,
                RequiredSharedTalentId = source.RequiredSharedTalentId
            };
            if (source.Effects != null)
            {
                foreach (var effect in source.Effects)
                {
                    result.Effects.Add(effect == null
                        ? null
                        : new ExtractionFacilityEffect(effect.EffectId, effect.IntValue));
                }
            }
            if (source.UpgradeCosts != null)
            {
                foreach (var cost in source.UpgradeCosts)
                {
                    result.UpgradeCosts.Add(cost == null
                        ? null
                        : new ExtractionFacilityUpgradeCost(cost.ItemDefinitionId, cost.Quantity));
                }
            }
            return result;
        }

        /// <summary>
        /// Copies the hint's map, required intel level and shared-unlock requirements.
        /// </summary>
        private static ExtractionIntelHintDefinition CloneIntelHint(ExtractionIntelHintDefinition source)
        {
            return new ExtractionIntelHintDefinition(source.HintId, source.MapId, source.RequiredIntelLevel)
            {
                RequiredSharedUnlockId = source.RequiredSharedUnlockId,
                RequiredSharedUnlockLevel = source.RequiredSharedUnlockLevel,
                RequiredSharedTalentId = source.RequiredSharedTalentId
            };
        }

        /// <summary>
        /// Internal helper that copies pricing, level gate, shared-unlock requirements, stock,
        /// selection weight and relief flag.
        /// </summary>
        internal static ExtractionMerchantOfferDefinition CloneMerchantOffer(ExtractionMerchantOfferDefinition source)
        {
            return new ExtractionMerchantOfferDefinition(
                source.OfferId,
                source.ItemDefinitionId,
                source.Quantity,
                source.PriceItemDefinitionId,
                source.PriceQuantity,
                source.RequiredMerchantLevel)
            {
                RequiredSharedUnlockId = source.RequiredSharedUnlockId,
                RequiredSharedUnlockLevel = source.RequiredSharedUnlockLevel,
                RequiredSharedTalentId = source.RequiredSharedTalentId,
                PriceResourceId = source.PriceResourceId,
                InitialStock = source.InitialStock,
                SelectionWeight = source.SelectionWeight,
                IsReliefOffer = source.IsReliefOffer
            };
        }

        /// <summary>
        /// A pool is its id plus a copied list of offer ids. The offers themselves are separate
        /// entries in MerchantOfferDefinitions.
        /// </summary>
        private static ExtractionMerchantOfferPoolDefinition CloneMerchantOfferPool(
            ExtractionMerchantOfferPoolDefinition source)
        {
            var result = new ExtractionMerchantOfferPoolDefinition(source.PoolId);
            if (source.OfferIds != null)
            {
                result.OfferIds.AddRange(source.OfferIds);
            }
            return result;
        }

        /// <summary>
        /// A slot only names its id and the pool it draws from.
        /// </summary>
        private static ExtractionMerchantSlotDefinition CloneMerchantSlot(ExtractionMerchantSlotDefinition source)
        {
            return new ExtractionMerchantSlotDefinition(source.SlotId, source.PoolId);
        }

        /// <summary>
        /// Internal helper. It copies output, level and unlock requirements, then each ingredient
        /// as a new object with nulls kept; a null ingredient list leaves the constructed list.
        /// </summary>
        internal static ExtractionCraftingRecipeDefinition CloneCraftingRecipe(
            ExtractionCraftingRecipeDefinition source)
        {
            var result = new ExtractionCraftingRecipeDefinition(
                source.RecipeId,
                source.OutputItemDefinitionId,
                source.OutputQuantity,
                source.RequiredCraftingLevel)
            {
                RequiredSharedUnlockId = source.RequiredSharedUnlockId,
                RequiredSharedUnlockLevel = source.RequiredSharedUnlockLevel,
                RequiredSharedTalentId = source.RequiredSharedTalentId,
                RequiredBlueprintId = source.RequiredBlueprintId
            };
            if (source.Ingredients == null)
            {
                return result;
            }
            foreach (var ingredient in source.Ingredients)
            {
                result.Ingredients.Add(ingredient == null
                    ? null
                    : new ExtractionCraftingIngredient(ingredient.ItemDefinitionId, ingredient.Quantity));
            }
            return result;
        }

        /// <summary>
        /// Copies the passive's id, level requirement, value and shared-unlock requirements.
        /// </summary>
        private static ExtractionTrainingPassiveDefinition CloneTrainingPassive(
            ExtractionTrainingPassiveDefinition source)
        {
            return new ExtractionTrainingPassiveDefinition(
                source.PassiveId,
                source.RequiredTrainingLevel,
                source.IntValue)
            {
                RequiredSharedUnlockId = source.RequiredSharedUnlockId,
                RequiredSharedUnlockLevel = source.RequiredSharedUnlockLevel,
                RequiredSharedTalentId = source.RequiredSharedTalentId
            };
        }

        /// <summary>
        /// Copies the treatment's condition, cost, level requirement and shared-unlock
        /// requirements.
        /// </summary>
        private static ExtractionMedicalTreatmentDefinition CloneMedicalTreatment(
            ExtractionMedicalTreatmentDefinition source)
        {
            return new ExtractionMedicalTreatmentDefinition(
                source.TreatmentId,
                source.ConditionId,
                source.CostItemDefinitionId,
                source.CostQuantity,
                source.RequiredMedicalLevel)
            {
                RequiredSharedUnlockId = source.RequiredSharedUnlockId,
                RequiredSharedUnlockLevel = source.RequiredSharedUnlockLevel,
                RequiredSharedTalentId = source.RequiredSharedTalentId
            };
        }

        /// <summary>
        /// A blueprint carries its id and the item cost that unlocks it.
        /// </summary>
        private static ExtractionBlueprintDefinition CloneBlueprint(ExtractionBlueprintDefinition source)
        {
            return new ExtractionBlueprintDefinition(
                source.BlueprintId,
                source.CostItemDefinitionId,
                source.CostQuantity);
        }

        /// <summary>
        /// Copies both sides of the exchange: the extraction item and quantity, and the mainline
        /// resource name and quantity.
        /// </summary>
        private static ExtractionMetaExchangeDefinition CloneMetaExchange(ExtractionMetaExchangeDefinition source)
        {
            return new ExtractionMetaExchangeDefinition(
                source.ExchangeId,
                source.ExtractionItemDefinitionId,
                source.ExtractionQuantity,
                source.MainlineResourceName,
                source.MainlineQuantity);
        }

        /// <summary>
        /// Copies the load threshold, movement modifier and double-jump flag for one tier. The
        /// order of tiers in the list is kept by AddClones.
        /// </summary>
        private static ExtractionEncumbranceTierDefinition CloneEncumbranceTier(
            ExtractionEncumbranceTierDefinition source)
        {
            return new ExtractionEncumbranceTierDefinition(
                source.MinLoadPercent,
                source.MovementPercentModifier,
                source.DisablesDoubleJump);
        }
    }
}
