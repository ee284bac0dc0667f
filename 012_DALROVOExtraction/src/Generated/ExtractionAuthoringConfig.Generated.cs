/*
 * Describes the authoring JSON as plain classes that Newtonsoft.Json fills by matching each
 * JsonProperty name to a key in the input. ExtractionAuthoringConfig is the root, and each of its
 * lists holds one class per kind of record. Those classes nest smaller classes for their own
 * sub-lists and sub-objects. Records point at one another only through string ids such as TypeId,
 * PoolId or the entries of LootTableIds, and nothing here resolves those ids. None of these
 * classes has a method, constructor or check, so whatever the JSON holds, including missing keys,
 * ends up in the fields as read.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace DALROVO.Extraction.Generated
{
    /// <summary>
    /// Wraps one string in an object, so the JSON for this list is an array of objects such as
    /// [{"value":"crate"}] rather than an array of bare strings.
    /// </summary>
    public sealed class ExtractionAuthoringConfigLootRegionsItemDtoAllowedContainerTypeIdsItemDto
    {
        [JsonProperty("value")]
        public string Value;
    }

    public sealed class ExtractionAuthoringConfigLootRegionsItemDtoContainerSpawnIdsItemDto
    {
        [JsonProperty("value")]
        public string Value;
    }

    /// <summary>
    /// One loot region. A list key missing from the JSON leaves its field null rather than an empty
    /// list, because fields have no initializers. Code that walks AllowedContainerTypeIds or
    /// ContainerSpawnIds must therefore allow for null.
    /// </summary>
    public sealed class ExtractionAuthoringConfigLootRegionsItemDto
    {
        /// <summary>
        /// Read as a plain number. No class here sorts by it, so each list keeps the sequence of
        /// the JSON array whatever the Order values are.
        /// </summary>
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        /// <summary>
        /// A single nested object, unlike the list fields beside it. It is null when the key is
        /// absent or holds JSON null.
        /// </summary>
        [JsonProperty("rarityWeightMultipliers")]
        public ExtractionAuthoringConfigLootRegionsItemDtoRarityWeightMultipliersDto RarityWeightMultipliers;

        [JsonProperty("allowedContainerTypeIds")]
        public List<ExtractionAuthoringConfigLootRegionsItemDtoAllowedContainerTypeIdsItemDto> AllowedContainerTypeIds;

        [JsonProperty("containerSpawnIds")]
        public List<ExtractionAuthoringConfigLootRegionsItemDtoContainerSpawnIdsItemDto> ContainerSpawnIds;
    }

    /// <summary>
    /// Has the same one-field wrapper shape as the region lists, with the key "value". The two tag
    /// classes below use "tagId" instead.
    /// </summary>
    public sealed class ExtractionAuthoringConfigContainerDefinitionsItemDtoLootTableIdsItemDto
    {
        [JsonProperty("value")]
        public string Value;
    }

    /// <summary>
    /// Keyed "tagId", not "value". Under Newtonsoft's default handling, an element written as
    /// {"value":"x"} is ignored as an unknown member and leaves TagId null.
    /// </summary>
    public sealed class ExtractionAuthoringConfigContainerDefinitionsItemDtoAllowedTagsItemDto
    {
        [JsonProperty("tagId")]
        public string TagId;
    }

    public sealed class ExtractionAuthoringConfigContainerDefinitionsItemDtoGainTagsItemDto
    {
        [JsonProperty("tagId")]
        public string TagId;
    }

    /// <summary>
    /// One container definition. Grid size, capacity and content counts are independent fields. For
    /// example, Rows 4 and Columns 5 need not match a Capacity of 20, and nothing here relates them
    /// or compares MinimumContentCount with MaximumContentCount.
    /// </summary>
    public sealed class ExtractionAuthoringConfigContainerDefinitionsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("rows")]
        public int Rows;

        [JsonProperty("columns")]
        public int Columns;

        [JsonProperty("capacity")]
        public int Capacity;

        [JsonProperty("minimumContentCount")]
        public int MinimumContentCount;

        [JsonProperty("maximumContentCount")]
        public int MaximumContentCount;

        /// <summary>
        /// Held as a float, so a JSON value such as 1.5 keeps its fraction, unlike the integer
        /// fields around it.
        /// </summary>
        [JsonProperty("searchTimeMultiplier")]
        public float SearchTimeMultiplier;

        [JsonProperty("lootTableIds")]
        public List<ExtractionAuthoringConfigContainerDefinitionsItemDtoLootTableIdsItemDto> LootTableIds;

        /// <summary>
        /// A missing key leaves IsSpecial false, which is the same value an explicit false gives.
        /// </summary>
        [JsonProperty("isSpecial")]
        public bool IsSpecial;

        [JsonProperty("allowedTags")]
        public List<ExtractionAuthoringConfigContainerDefinitionsItemDtoAllowedTagsItemDto> AllowedTags;

        [JsonProperty("gainTags")]
        public List<ExtractionAuthoringConfigContainerDefinitionsItemDtoGainTagsItemDto> GainTags;
    }

    /// <summary>
    /// Pairs a type id with a float ValueCoefficient. Items point at a record like this through
    /// their string TypeId.
    /// </summary>
    public sealed class ExtractionAuthoringConfigItemTypeDefinitionsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("valueCoefficient")]
        public float ValueCoefficient;
    }

    /// <summary>
    /// Pairs an integer Rarity with a float ValueCoefficient. The int type lines up with the Rarity
    /// field on items, but these classes perform no lookup between them.
    /// </summary>
    public sealed class ExtractionAuthoringConfigItemRarityValueRulesItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("rarity")]
        public int Rarity;

        [JsonProperty("valueCoefficient")]
        public float ValueCoefficient;
    }

    public sealed class ExtractionAuthoringConfigItemTagDefinitionsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigEquipmentPartDefinitionsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    /// <summary>
    /// Item tags use the "value" key, unlike the container tag lists, which use "tagId".
    /// </summary>
    public sealed class ExtractionAuthoringConfigItemsItemDtoTagsItemDto
    {
        [JsonProperty("value")]
        public string Value;
    }

    /// <summary>
    /// Per-item permissions and adapter ids as one nested object. EquipmentSlotType and
    /// ConsumptionType are raw integers, and these classes give their numbers no names.
    /// </summary>
    public sealed class ExtractionAuthoringConfigItemsItemDtoActionPolicyDto
    {
        [JsonProperty("canEquip")]
        public bool CanEquip;

        [JsonProperty("equipmentSlotType")]
        public int EquipmentSlotType;

        [JsonProperty("effectAdapterId")]
        public string EffectAdapterId;

        [JsonProperty("canUse")]
        public bool CanUse;

        [JsonProperty("consumptionType")]
        public int ConsumptionType;

        [JsonProperty("canDrop")]
        public bool CanDrop;

        [JsonProperty("canSell")]
        public bool CanSell;

        [JsonProperty("dropOnDeath")]
        public bool DropOnDeath;

        [JsonProperty("canPlaceInSecure")]
        public bool CanPlaceInSecure;

        [JsonProperty("useActionId")]
        public string UseActionId;
    }

    public sealed class ExtractionAuthoringConfigItemsItemDtoCompatibleTargetIdsItemDto
    {
        [JsonProperty("value")]
        public string Value;
    }

    /// <summary>
    /// One item definition. Two kinds of reference sit side by side here: TypeId and
    /// EquipmentPartId are single string ids, while Tags and CompatibleTargetIds are lists of
    /// one-field wrapper objects.
    /// </summary>
    public sealed class ExtractionAuthoringConfigItemsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("typeId")]
        public string TypeId;

        /// <summary>
        /// BasePrice and Value are separate integer keys, and neither is computed from the other
        /// here.
        /// </summary>
        [JsonProperty("basePrice")]
        public int BasePrice;

        [JsonProperty("width")]
        public int Width;

        [JsonProperty("height")]
        public int Height;

        [JsonProperty("canRotate")]
        public bool CanRotate;

        [JsonProperty("maxStack")]
        public int MaxStack;

        [JsonProperty("weight")]
        public int Weight;

        [JsonProperty("inventoryCost")]
        public int InventoryCost;

        [JsonProperty("value")]
        public int Value;

        [JsonProperty("rarity")]
        public int Rarity;

        [JsonProperty("displayNameKey")]
        public string DisplayNameKey;

        [JsonProperty("iconKey")]
        public string IconKey;

        [JsonProperty("tags")]
        public List<ExtractionAuthoringConfigItemsItemDtoTagsItemDto> Tags;

        /// <summary>
        /// An integer stored next to the explicit ActionPolicy object. Both are kept as read, and
        /// these classes decide nothing about which one applies.
        /// </summary>
        [JsonProperty("actionPreset")]
        public int ActionPreset;

        [JsonProperty("actionPolicy")]
        public ExtractionAuthoringConfigItemsItemDtoActionPolicyDto ActionPolicy;

        [JsonProperty("canEmergencyExtract")]
        public bool CanEmergencyExtract;

        /// <summary>
        /// When their keys are missing, MaxDurability, DestroyOnZeroDurability and
        /// DurabilityReductionAmount fall to 0, false and 0.
        /// </summary>
        [JsonProperty("maxDurability")]
        public int MaxDurability;

        [JsonProperty("destroyOnZeroDurability")]
        public bool DestroyOnZeroDurability;

        [JsonProperty("durabilityReductionAmount")]
        public int DurabilityReductionAmount;

        /// <summary>
        /// A float, and values outside 0 to 1 are not rejected here.
        /// </summary>
        [JsonProperty("durabilityReductionProbability")]
        public float DurabilityReductionProbability;

        [JsonProperty("equipmentPartId")]
        public string EquipmentPartId;

        [JsonProperty("compatibleTargetIds")]
        public List<ExtractionAuthoringConfigItemsItemDtoCompatibleTargetIdsItemDto> CompatibleTargetIds;
    }

    /// <summary>
    /// The enhancement, forge and affix cost classes share one JSON shape, itemDefinitionId plus
    /// quantity. They are still distinct C# types, so a list of one kind cannot be assigned to a
    /// field of another without copying its elements.
    /// </summary>
    public sealed class ExtractionAuthoringConfigWeaponGrowthItemDtoEnhancementStepsItemDtoCostsItemDto
    {
        [JsonProperty("itemDefinitionId")]
        public string ItemDefinitionId;

        [JsonProperty("quantity")]
        public int Quantity;
    }

    /// <summary>
    /// TargetLevel is stored per step and is separate from list position. Nothing here checks that
    /// steps rise by one or that levels are unique.
    /// </summary>
    public sealed class ExtractionAuthoringConfigWeaponGrowthItemDtoEnhancementStepsItemDto
    {
        [JsonProperty("targetLevel")]
        public int TargetLevel;

        [JsonProperty("costs")]
        public List<ExtractionAuthoringConfigWeaponGrowthItemDtoEnhancementStepsItemDtoCostsItemDto> Costs;
    }

    public sealed class ExtractionAuthoringConfigWeaponGrowthItemDtoForgeStepsItemDtoCostsItemDto
    {
        [JsonProperty("itemDefinitionId")]
        public string ItemDefinitionId;

        [JsonProperty("quantity")]
        public int Quantity;
    }

    public sealed class ExtractionAuthoringConfigWeaponGrowthItemDtoForgeStepsItemDto
    {
        [JsonProperty("targetLevel")]
        public int TargetLevel;

        [JsonProperty("costs")]
        public List<ExtractionAuthoringConfigWeaponGrowthItemDtoForgeStepsItemDtoCostsItemDto> Costs;
    }

    public sealed class ExtractionAuthoringConfigWeaponGrowthItemDtoAffixesItemDtoCostsItemDto
    {
        [JsonProperty("itemDefinitionId")]
        public string ItemDefinitionId;

        [JsonProperty("quantity")]
        public int Quantity;
    }

    /// <summary>
    /// Affixes are keyed by a string AffixId rather than by a level, and each affix has its own
    /// cost list.
    /// </summary>
    public sealed class ExtractionAuthoringConfigWeaponGrowthItemDtoAffixesItemDto
    {
        [JsonProperty("affixId")]
        public string AffixId;

        [JsonProperty("costs")]
        public List<ExtractionAuthoringConfigWeaponGrowthItemDtoAffixesItemDtoCostsItemDto> Costs;
    }

    /// <summary>
    /// Growth data attaches to an item through ItemDefinitionId instead of being nested inside the
    /// item record.
    /// </summary>
    public sealed class ExtractionAuthoringConfigWeaponGrowthItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("itemDefinitionId")]
        public string ItemDefinitionId;

        [JsonProperty("enhancementSteps")]
        public List<ExtractionAuthoringConfigWeaponGrowthItemDtoEnhancementStepsItemDto> EnhancementSteps;

        [JsonProperty("forgeSteps")]
        public List<ExtractionAuthoringConfigWeaponGrowthItemDtoForgeStepsItemDto> ForgeSteps;

        [JsonProperty("affixes")]
        public List<ExtractionAuthoringConfigWeaponGrowthItemDtoAffixesItemDto> Affixes;
    }

    /// <summary>
    /// A loot table weights whole tags as well as single entries. Weights are integers, so a share
    /// of three to one is written as 3 and 1 rather than as fractions.
    /// </summary>
    public sealed class ExtractionAuthoringConfigLootTablesItemDtoTagWeightsItemDto
    {
        [JsonProperty("tagId")]
        public string TagId;

        [JsonProperty("weight")]
        public int Weight;
    }

    /// <summary>
    /// Quantity and CanEnterSecureContainer belong to each entry, so the same ItemId listed in two
    /// tables can carry different values.
    /// </summary>
    public sealed class ExtractionAuthoringConfigLootTablesItemDtoEntriesItemDto
    {
        [JsonProperty("itemId")]
        public string ItemId;

        [JsonProperty("weight")]
        public int Weight;

        [JsonProperty("quantity")]
        public int Quantity;

        [JsonProperty("canEnterSecureContainer")]
        public bool CanEnterSecureContainer;
    }

    public sealed class ExtractionAuthoringConfigLootTablesItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("tagWeights")]
        public List<ExtractionAuthoringConfigLootTablesItemDtoTagWeightsItemDto> TagWeights;

        [JsonProperty("entries")]
        public List<ExtractionAuthoringConfigLootTablesItemDtoEntriesItemDto> Entries;

        [JsonProperty("isRare")]
        public bool IsRare;
    }

    /// <summary>
    /// The price is a pair, PriceResourceId plus PriceQuantity, rather than a single number. Offers
    /// priced in different resources therefore share one shape.
    /// </summary>
    public sealed class ExtractionAuthoringConfigMerchantOffersItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("itemDefinitionId")]
        public string ItemDefinitionId;

        [JsonProperty("quantity")]
        public int Quantity;

        [JsonProperty("priceResourceId")]
        public string PriceResourceId;

        [JsonProperty("priceQuantity")]
        public int PriceQuantity;

        /// <summary>
        /// InitialStock, SelectionWeight and RequiredMerchantLevel are all zero when their keys are
        /// absent.
        /// </summary>
        [JsonProperty("initialStock")]
        public int InitialStock;

        [JsonProperty("selectionWeight")]
        public int SelectionWeight;

        [JsonProperty("requiredMerchantLevel")]
        public int RequiredMerchantLevel;

        [JsonProperty("isReliefOffer")]
        public bool IsReliefOffer;
    }

    public sealed class ExtractionAuthoringConfigMerchantOfferPoolsItemDtoOfferIdsItemDto
    {
        [JsonProperty("value")]
        public string Value;
    }

    /// <summary>
    /// Pools list offers by id through the "value" wrapper, and slots point at a pool by PoolId.
    /// This gives a chain from slot to pool to offer, joined only by strings.
    /// </summary>
    public sealed class ExtractionAuthoringConfigMerchantOfferPoolsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("offerIds")]
        public List<ExtractionAuthoringConfigMerchantOfferPoolsItemDtoOfferIdsItemDto> OfferIds;
    }

    public sealed class ExtractionAuthoringConfigMerchantSlotsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("poolId")]
        public string PoolId;
    }

    /// <summary>
    /// Here the id key is declared before order, unlike most records. Key order in the JSON has no
    /// effect on binding.
    /// </summary>
    public sealed class ExtractionAuthoringConfigMerchantRotationSettingsItemDto
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("order")]
        public int Order;

        [JsonProperty("minimumValidRaidGameplaySeconds")]
        public int MinimumValidRaidGameplaySeconds;

        /// <summary>
        /// The base refresh cost and its increment are kept as two integers. No total cost for a
        /// given refresh count is computed in these classes.
        /// </summary>
        [JsonProperty("basePaidRefreshCost")]
        public int BasePaidRefreshCost;

        [JsonProperty("paidRefreshCostIncrement")]
        public int PaidRefreshCostIncrement;
    }

    /// <summary>
    /// A blueprint costs a single item id and quantity. Recipes refer back to a blueprint through
    /// RequiredBlueprintId.
    /// </summary>
    public sealed class ExtractionAuthoringConfigBlueprintsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("costItemDefinitionId")]
        public string CostItemDefinitionId;

        [JsonProperty("costQuantity")]
        public int CostQuantity;
    }

    public sealed class ExtractionAuthoringConfigCraftingRecipesItemDtoIngredientsItemDto
    {
        [JsonProperty("itemDefinitionId")]
        public string ItemDefinitionId;

        [JsonProperty("quantity")]
        public int Quantity;
    }

    public sealed class ExtractionAuthoringConfigCraftingRecipesItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("outputItemDefinitionId")]
        public string OutputItemDefinitionId;

        [JsonProperty("outputQuantity")]
        public int OutputQuantity;

        [JsonProperty("requiredCraftingLevel")]
        public int RequiredCraftingLevel;

        /// <summary>
        /// Each ingredient is an item id and quantity, the same shape as the growth and upgrade
        /// costs but a separate type.
        /// </summary>
        [JsonProperty("ingredients")]
        public List<ExtractionAuthoringConfigCraftingRecipesItemDtoIngredientsItemDto> Ingredients;

        /// <summary>
        /// A string matched against a blueprint's Id. It is null when the key is missing.
        /// </summary>
        [JsonProperty("requiredBlueprintId")]
        public string RequiredBlueprintId;
    }

    /// <summary>
    /// Effect values are integers only, paired with a string EffectId.
    /// </summary>
    public sealed class ExtractionAuthoringConfigFacilitiesItemDtoEffectsItemDto
    {
        [JsonProperty("effectId")]
        public string EffectId;

        [JsonProperty("intValue")]
        public int IntValue;
    }

    public sealed class ExtractionAuthoringConfigFacilitiesItemDtoUpgradeCostsItemDto
    {
        [JsonProperty("itemDefinitionId")]
        public string ItemDefinitionId;

        [JsonProperty("quantity")]
        public int Quantity;
    }

    /// <summary>
    /// Facilities are keyed by FacilityType plus Level rather than by an Id field. Each entry
    /// carries its own effects and upgrade cost lists.
    /// </summary>
    public sealed class ExtractionAuthoringConfigFacilitiesItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("facilityType")]
        public string FacilityType;

        [JsonProperty("level")]
        public int Level;

        [JsonProperty("effects")]
        public List<ExtractionAuthoringConfigFacilitiesItemDtoEffectsItemDto> Effects;

        [JsonProperty("upgradeCosts")]
        public List<ExtractionAuthoringConfigFacilitiesItemDtoUpgradeCostsItemDto> UpgradeCosts;
    }

    /// <summary>
    /// Ties a ConditionId to a single cost item and quantity, gated by RequiredMedicalLevel.
    /// </summary>
    public sealed class ExtractionAuthoringConfigMedicalTreatmentsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;

        [JsonProperty("conditionId")]
        public string ConditionId;

        [JsonProperty("costItemDefinitionId")]
        public string CostItemDefinitionId;

        [JsonProperty("costQuantity")]
        public int CostQuantity;

        [JsonProperty("requiredMedicalLevel")]
        public int RequiredMedicalLevel;
    }

    /// <summary>
    /// Pairs a quantity of an extraction item with a quantity of a resource named by
    /// MainlineResourceName, which is a plain string rather than an item id.
    /// </summary>
    public sealed class ExtractionAuthoringConfigMetaExchangesItemDto
    {
        [JsonProperty("id")]
        public string Id;

        [JsonProperty("order")]
        public int Order;

        [JsonProperty("extractionItemDefinitionId")]
        public string ExtractionItemDefinitionId;

        [JsonProperty("extractionQuantity")]
        public int ExtractionQuantity;

        [JsonProperty("mainlineResourceName")]
        public string MainlineResourceName;

        [JsonProperty("mainlineQuantity")]
        public int MainlineQuantity;
    }

    /// <summary>
    /// Root object. Each list field stays null if its key is absent, so a partial JSON file yields
    /// a config with some lists null and others filled.
    /// </summary>
    public sealed class ExtractionAuthoringConfig
    {
        /// <summary>
        /// A top-level integer read like any other field. These classes attach no behaviour to its
        /// value.
        /// </summary>
        [JsonProperty("itemActionPolicyVersion")]
        public int ItemActionPolicyVersion;

        [JsonProperty("settings")]
        public List<ExtractionAuthoringConfigSettingsItemDto> Settings;

        [JsonProperty("characterSettings")]
        public List<ExtractionAuthoringConfigCharacterSettingsItemDto> CharacterSettings;

        [JsonProperty("encumbranceTiers")]
        public List<ExtractionAuthoringConfigEncumbranceTiersItemDto> EncumbranceTiers;

        [JsonProperty("maps")]
        public List<ExtractionAuthoringConfigMapsItemDto> Maps;

        [JsonProperty("raidRuleProfiles")]
        public List<ExtractionAuthoringConfigRaidRuleProfilesItemDto> RaidRuleProfiles;

        [JsonProperty("raidPhaseRules")]
        public List<ExtractionAuthoringConfigRaidPhaseRulesItemDto> RaidPhaseRules;

        [JsonProperty("raidEffects")]
        public List<ExtractionAuthoringConfigRaidEffectsItemDto> RaidEffects;

        [JsonProperty("contentTiers")]
        public List<ExtractionAuthoringConfigContentTiersItemDto> ContentTiers;

        [JsonProperty("lootProfiles")]
        public List<ExtractionAuthoringConfigLootProfilesItemDto> LootProfiles;

        [JsonProperty("lootRegions")]
        public List<ExtractionAuthoringConfigLootRegionsItemDto> LootRegions;

        [JsonProperty("containerDefinitions")]
        public List<ExtractionAuthoringConfigContainerDefinitionsItemDto> ContainerDefinitions;

        [JsonProperty("itemTypeDefinitions")]
        public List<ExtractionAuthoringConfigItemTypeDefinitionsItemDto> ItemTypeDefinitions;

        [JsonProperty("itemRarityValueRules")]
        public List<ExtractionAuthoringConfigItemRarityValueRulesItemDto> ItemRarityValueRules;

        [JsonProperty("itemTagDefinitions")]
        public List<ExtractionAuthoringConfigItemTagDefinitionsItemDto> ItemTagDefinitions;

        [JsonProperty("equipmentPartDefinitions")]
        public List<ExtractionAuthoringConfigEquipmentPartDefinitionsItemDto> EquipmentPartDefinitions;

        [JsonProperty("items")]
        public List<ExtractionAuthoringConfigItemsItemDto> Items;

        [JsonProperty("weaponGrowth")]
        public List<ExtractionAuthoringConfigWeaponGrowthItemDto> WeaponGrowth;

        [JsonProperty("lootTables")]
        public List<ExtractionAuthoringConfigLootTablesItemDto> LootTables;

        [JsonProperty("merchantOffers")]
        public List<ExtractionAuthoringConfigMerchantOffersItemDto> MerchantOffers;

        [JsonProperty("merchantOfferPools")]
        public List<ExtractionAuthoringConfigMerchantOfferPoolsItemDto> MerchantOfferPools;

        [JsonProperty("merchantSlots")]
        public List<ExtractionAuthoringConfigMerchantSlotsItemDto> MerchantSlots;

        [JsonProperty("merchantRotationSettings")]
        public List<ExtractionAuthoringConfigMerchantRotationSettingsItemDto> MerchantRotationSettings;

        [JsonProperty("blueprints")]
        public List<ExtractionAuthoringConfigBlueprintsItemDto> Blueprints;

        [JsonProperty("craftingRecipes")]
        public List<ExtractionAuthoringConfigCraftingRecipesItemDto> CraftingRecipes;

        [JsonProperty("facilities")]
        public List<ExtractionAuthoringConfigFacilitiesItemDto> Facilities;

        [JsonProperty("medicalTreatments")]
        public List<ExtractionAuthoringConfigMedicalTreatmentsItemDto> MedicalTreatments;

        [JsonProperty("metaExchanges")]
        public List<ExtractionAuthoringConfigMetaExchangesItemDto> MetaExchanges;
    }
}
