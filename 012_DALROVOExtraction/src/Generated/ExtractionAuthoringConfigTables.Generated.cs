using Newtonsoft.Json;

namespace DALROVO.Extraction.Generated
{
    /// <summary>
    /// The rows of the pass-through tables bind only the keys every row has; the adapter reads the
    /// rest from the node tree. This is the single settings row; its other keys are flattened into the runtime root.
    /// </summary>
    public sealed class ExtractionAuthoringConfigSettingsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    /// <summary>
    /// The single character settings row; it becomes the runtime "character" object.
    /// </summary>
    public sealed class ExtractionAuthoringConfigCharacterSettingsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigEncumbranceTiersItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigMapsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigRaidRuleProfilesItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigRaidPhaseRulesItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigRaidEffectsItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigContentTiersItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    public sealed class ExtractionAuthoringConfigLootProfilesItemDto
    {
        [JsonProperty("order")]
        public int Order;

        [JsonProperty("id")]
        public string Id;
    }

    /// <summary>
    /// One weight multiplier per rarity. A missing key leaves its multiplier at 0.
    /// </summary>
    public sealed class ExtractionAuthoringConfigLootRegionsItemDtoRarityWeightMultipliersDto
    {
        [JsonProperty("common")]
        public float Common;

        [JsonProperty("uncommon")]
        public float Uncommon;

        [JsonProperty("rare")]
        public float Rare;

        [JsonProperty("epic")]
        public float Epic;

        [JsonProperty("legendary")]
        public float Legendary;

        [JsonProperty("mythic")]
        public float Mythic;
    }
}
