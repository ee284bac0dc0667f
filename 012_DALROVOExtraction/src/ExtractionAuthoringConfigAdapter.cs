/*
 * Turns authoring JSON into an ExtractionPlayableConfig by reshaping it into the form
 * ExtractionJsonConfigProvider reads. TryCreateConfig checks the three singleton tables through a
 * typed Newtonsoft read, parses the same text into a ConfigNode tree, runs ProjectItemAuthoring
 * and then ConvertRoot over it, and hands the result to the provider as canonical UTF-8 JSON.
 * ProjectItemAuthoring validates the type, rarity, tag, item, loot table and container tables,
 * computes item values, and expands tag-weighted loot tables into explicit weighted entries,
 * including one derived table for each container and loot table it binds. ConvertRoot then
 * flattens the singleton tables, sorts arrays by their order fields, strips order and singleton
 * ids, and collapses single-value rows to scalars. Validation failures throw
 * InvalidOperationException, and the catch in TryCreateConfig turns them into a false result with
 * the message as the issue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Numerics;
using Newtonsoft.Json;
using DALROVO.Extraction.Generated;
using TALVOLIX.ConfigPipeline.Runtime;

namespace DALROVO.Extraction
{
    public static class ExtractionAuthoringConfigAdapter
    {
        /// <summary>
        /// Factor applied to every candidate weight before the GCD reduction in MaterializeEntries;
        /// because that reduction divides out common factors, it does not change the ratios written
        /// out, only the size of the intermediate values and what the long range check sees.
        /// </summary>
        private const int WeightPrecision = 1000;
        /// <summary>
        /// Shared empty gain-tag set passed when authored loot tables are materialized outside any
        /// container, so no item gets the gain-tag doubling there; nothing in this class adds to
        /// it.
        /// </summary>
        private static readonly ISet<string> EmptyGainTags =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Validated item row: its ordinal tag set, its quantity range (always 1..1 as built by
        /// ReadItems), the resolved secure-container flag, and the row rewritten for the provider.
        /// </summary>
        private sealed class ItemProjection
        {
            public ItemProjection(
                string id,
                HashSet<string> tags,
                int minimumQuantity,
                int maximumQuantity,
                bool canEnterSecureContainer,
                ConfigObjectNode projectedRow)
            {
                Id = id;
                Tags = tags;
                MinimumQuantity = minimumQuantity;
                MaximumQuantity = maximumQuantity;
                CanEnterSecureContainer = canEnterSecureContainer;
                ProjectedRow = projectedRow;
            }

            public string Id { get; }
            public HashSet<string> Tags { get; }
            public int MinimumQuantity { get; }
            public int MaximumQuantity { get; }
            public bool CanEnterSecureContainer { get; }
            public ConfigObjectNode ProjectedRow { get; }
        }

        /// <summary>
        /// Validated loot table, kept so containers can derive their own tables from it: authored
        /// order, rarity flag, explicit entries keyed by item id, tag weights keyed by tag id, and
        /// the projected row.
        /// </summary>
        private sealed class LootTableProjection
        {
            public LootTableProjection(
                string id,
                int order,
                bool isRare,
                Dictionary<string, ExplicitEntry> explicitEntries,
                Dictionary<string, int> tagWeights,
                ConfigObjectNode projectedRow)
            {
                Id = id;
                Order = order;
                IsRare = isRare;
                ExplicitEntries = explicitEntries;
                TagWeights = tagWeights;
                ProjectedRow = projectedRow;
            }

            public string Id { get; }
            public int Order { get; }
            public bool IsRare { get; }
            public Dictionary<string, ExplicitEntry> ExplicitEntries { get; }
            public Dictionary<string, int> TagWeights { get; }
            public ConfigObjectNode ProjectedRow { get; }
        }

        /// <summary>
        /// Authored loot entry for one item: positive weight, positive fixed quantity, and its own
        /// secure-container flag, which is used instead of the item's flag when materialized.
        /// </summary>
        private readonly struct ExplicitEntry
        {
            public ExplicitEntry(
                int weight,
                int quantity,
                bool canEnterSecureContainer)
            {
                Weight = weight;
                Quantity = quantity;
                CanEnterSecureContainer = canEnterSecureContainer;
            }

            public int Weight { get; }
            public int Quantity { get; }
            public bool CanEnterSecureContainer { get; }
        }

        /// <summary>
        /// Item that passed filtering in MaterializeEntries, with its quantity range and its weight
        /// already multiplied by WeightPrecision, and also by 2 for gain-tagged items weighted
        /// through tags.
        /// </summary>
        private readonly struct MaterializedCandidate
        {
            public MaterializedCandidate(
                string itemId,
                int minimumQuantity,
                int maximumQuantity,
                long scaledWeight,
                bool canEnterSecureContainer)
            {
                ItemId = itemId;
                MinimumQuantity = minimumQuantity;
                MaximumQuantity = maximumQuantity;
                ScaledWeight = scaledWeight;
                CanEnterSecureContainer = canEnterSecureContainer;
            }

            public string ItemId { get; }
            public int MinimumQuantity { get; }
            public int MaximumQuantity { get; }
            public long ScaledWeight { get; }
            public bool CanEnterSecureContainer { get; }
        }

        /// <summary>
        /// One item and quantity pair with its unreduced BigInteger weight; the weights of all
        /// outcomes are later divided by their common GCD before being written as Int32.
        /// </summary>
        private readonly struct WeightedOutcome
        {
            public WeightedOutcome(
                string itemId,
                int quantity,
                bool canEnterSecureContainer,
                BigInteger weight)
            {
                ItemId = itemId;
                Quantity = quantity;
                CanEnterSecureContainer = canEnterSecureContainer;
                Weight = weight;
            }

            public string ItemId { get; }
            public int Quantity { get; }
            public bool CanEnterSecureContainer { get; }
            public BigInteger Weight { get; }
        }

        /// <summary>
        /// Pairs a node with the sort key ReadOrder found for it, so ConvertArray can sort by the
        /// key and then convert the original node.
        /// </summary>
        private readonly struct OrderedNode
        {
            public OrderedNode(ConfigNode node, long order)
            {
                Node = node;
                Order = order;
            }

            public ConfigNode Node { get; }
            public long Order { get; }
        }

        public static bool TryCreateConfig(
            string authoringJson,
            out ExtractionPlayableConfig config)
        {
            // Convenience overload that discards the failure message.
            return TryCreateConfig(authoringJson, out config, out _);
        }

        /// <summary>
        /// Returns true with a config, or false with issue set; exceptions from parsing,
        /// projection, the provider or normalization are caught and reported through issue instead
        /// of propagating.
        /// </summary>
        public static bool TryCreateConfig(
            string authoringJson,
            out ExtractionPlayableConfig config,
            out string issue)
        {
            config = null;
            issue = null;
            // Null, empty and whitespace-only input fail before any parsing.
            if (string.IsNullOrWhiteSpace(authoringJson))
            {
                return Fail("Authoring JSON is empty.", out issue);
            }

            try
            {
                // Unknown JSON members are ignored, so extra authoring columns do not fail this
                // typed read.
                var settings = new JsonSerializerSettings
                {
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };
                ExtractionAuthoringConfig authoringConfig =
                    JsonConvert.DeserializeObject<ExtractionAuthoringConfig>(
                        authoringJson,
                        settings);
                // The typed result is only checked for the three singleton tables; all further
                // work reads the untyped node tree parsed below.
                if (authoringConfig?.Settings == null ||
                    authoringConfig.CharacterSettings == null ||
                    authoringConfig.MerchantRotationSettings == null)
                {
                    return Fail(
                        "Required singleton authoring tables are missing.",
                        out issue);
                }

                // The same text is parsed again into a ConfigNode tree; a root that parses to an
                // array or scalar fails here.
                ConfigObjectNode sourceRoot =
                    ConfigJsonParser.Parse(System.Text.Encoding.UTF8.GetBytes(authoringJson)) as
                    ConfigObjectNode;
                if (sourceRoot == null)
                {
                    return Fail("Authoring root is not an object.", out issue);
                }

                // Projection has to run before ConvertRoot: it reads relation rows as objects with
                // a value field and loot tables with their order field, both of which ConvertRoot
                // collapses or strips.
                ConfigObjectNode projectedRoot = ConvertRoot(
                    ProjectItemAuthoring(sourceRoot));
                // The projected tree is serialized to canonical JSON and read back by the
                // provider, so any shape the provider rejects makes this method return false.
                ExtractionJsonConfigProvider provider =
                    new ExtractionJsonConfigProvider(
                        System.Text.Encoding.UTF8.GetString(
                            CanonicalJsonWriter.WriteUtf8(projectedRoot)));
                if (!provider.TryCreateConfig(out config) || config == null)
                {
                    return Fail(
                        "Projected data cannot be read by ExtractionJsonConfigProvider.",
                        out issue);
                }

                // Runs only after the provider has produced a config, filling null lever effect
                // target ids with empty strings.
                NormalizeLegacyDefaults(config);

                return true;
            }
            catch (Exception exception)
            {
                // Every InvalidOperationException thrown by the Require and Read helpers below
                // lands here, so its message becomes the issue text; config is cleared even if the
                // provider had already set it.
                config = null;
                issue = exception.Message;
                return false;
            }
        }

        /// <summary>
        /// True only when the root has an integer itemActionPolicyVersion equal to 1; a missing
        /// field, another number or a non-integer value all leave the authored secure flags in
        /// place.
        /// </summary>
        private static bool UsesExclusiveItemPolicies(ConfigObjectNode root)
        {
            return root.TryGetValue("itemActionPolicyVersion", out ConfigNode marker) &&
                   marker is ConfigIntegerNode integer &&
                   integer.Value == 1;
        }

        /// <summary>
        /// Tables are read in dependency order: types, rarities and tags before items, items before
        /// loot tables (which check item ids and tags), and loot tables before containers (which
        /// derive tables from them). Each read throws on the first invalid row, so nothing is
        /// projected from partly valid data.
        /// </summary>
        private static ConfigObjectNode ProjectItemAuthoring(ConfigObjectNode source)
        {
            Dictionary<string, decimal> typeCoefficients =
                ReadCoefficientDictionary(source, "itemTypeDefinitions");
            Dictionary<int, decimal> rarityCoefficients =
                ReadRarityCoefficients(source);
            HashSet<string> tags = ReadIdDictionary(source, "itemTagDefinitions");
            List<ItemProjection> items =
                ReadItems(source, typeCoefficients, rarityCoefficients, tags);
            Dictionary<string, LootTableProjection> lootTables =
                ReadLootTables(source, items, tags);
            ProjectContainers(
                source,
                items,
                tags,
                lootTables,
                out List<ConfigObjectNode> projectedContainers,
                out List<ConfigObjectNode> derivedTables);
            // The root is rebuilt in the source property order, so each replaced table keeps its
            // original position.
            var properties = new List<ConfigProperty>();
            foreach (ConfigProperty property in source.Properties)
            {
                switch (property.Name)
                {
                    case "items":
                        properties.Add(new ConfigProperty(
                            property.Name,
                            new ConfigArrayNode(items.Select(item => (ConfigNode)item.ProjectedRow))));
                        break;
                    case "containerDefinitions":
                        properties.Add(new ConfigProperty(
                            property.Name,
                            new ConfigArrayNode(projectedContainers.Select(row => (ConfigNode)row))));
                        break;
                    case "lootTables":
                        // Authored tables are emitted by order with ties broken by ordinal id,
                        // followed by the derived container tables; ConvertArray later re-sorts by
                        // order stably, and derived orders start above the highest authored order,
                        // so derived tables stay last.
                        IEnumerable<ConfigNode> materializedTables =
                            lootTables.Values.OrderBy(table => table.Order)
                                .ThenBy(table => table.Id, StringComparer.Ordinal)
                                .Select(table => (ConfigNode)table.ProjectedRow)
                                .Concat(derivedTables.Select(table => (ConfigNode)table));
                        properties.Add(new ConfigProperty(
                            property.Name,
                            new ConfigArrayNode(materializedTables)));
                        break;
                    // These authoring-only tables are left out of the output; the type, rarity and
                    // tag data has already been folded into item values and loot materialization
                    // above.
                    case "itemTypeDefinitions":
                    case "itemRarityValueRules":
                    case "itemTagDefinitions":
                    case "equipmentPartDefinitions":
                        break;
                    // Any other root property passes through unchanged to ConvertRoot.
                    default:
                        properties.Add(property);
                        break;
                }
            }

            return new ConfigObjectNode(properties);
        }

        /// <summary>
        /// Maps each row's id to its positive valueCoefficient with ordinal keys; a duplicate id or
        /// an empty table throws.
        /// </summary>
        private static Dictionary<string, decimal> ReadCoefficientDictionary(
            ConfigObjectNode root,
            string tableName)
        {
            var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
            // Each row must be an object with a non-empty id and a positive numeric
            // valueCoefficient; the id is also the error context for the coefficient.
            foreach (ConfigNode node in RequireArray(root, tableName).Items)
            {
                var row = RequireObject(node, tableName);
                string id = RequireString(row, "id", tableName);
                decimal coefficient =
                    RequirePositiveDecimal(row, "valueCoefficient", id);
                if (!result.TryAdd(id, coefficient))
                {
                    throw new InvalidOperationException(
                        tableName + " contains duplicate id '" + id + "'.");
                }
            }

            if (result.Count == 0)
            {
                throw new InvalidOperationException(
                    tableName + " must contain at least one row.");
            }

            return result;
        }

        /// <summary>
        /// Same rules as ReadCoefficientDictionary, but keyed by the integer rarity field, which
        /// must fit in Int32.
        /// </summary>
        private static Dictionary<int, decimal> ReadRarityCoefficients(
            ConfigObjectNode root)
        {
            var result = new Dictionary<int, decimal>();
            foreach (ConfigNode node in RequireArray(
                root,
                "itemRarityValueRules").Items)
            {
                var row = RequireObject(node, "itemRarityValueRules");
                int rarity = RequireInt32(row, "rarity", "itemRarityValueRules");
                decimal coefficient =
                    RequirePositiveDecimal(
                        row,
                        "valueCoefficient",
                        rarity.ToString());
                if (!result.TryAdd(rarity, coefficient))
                {
                    throw new InvalidOperationException(
                        $"Duplicate rarity value rule '{rarity}'.");
                }
            }

            if (result.Count == 0)
            {
                throw new InvalidOperationException(
                    "itemRarityValueRules must contain at least one row.");
            }

            return result;
        }

        /// <summary>
        /// Collects the ids of a table whose rows only need an id, such as the tag definitions; a
        /// duplicate id or an empty table throws.
        /// </summary>
        private static HashSet<string> ReadIdDictionary(
            ConfigObjectNode root,
            string tableName)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (ConfigNode node in RequireArray(root, tableName).Items)
            {
                string id = RequireString(RequireObject(node, tableName), "id", tableName);
                if (!ids.Add(id))
                {
                    throw new InvalidOperationException(
                        tableName + " contains duplicate id '" + id + "'.");
                }
            }

            if (ids.Count == 0)
            {
                throw new InvalidOperationException(
                    tableName + " must contain at least one row.");
            }

            return ids;
        }

        /// <summary>
        /// Validates each item row and computes its value and secure flag. typeId and rarity must
        /// resolve to coefficients read earlier, and every tag must be declared and appear once.
        /// </summary>
        private static List<ItemProjection> ReadItems(
            ConfigObjectNode root,
            IReadOnlyDictionary<string, decimal> typeCoefficients,
            IReadOnlyDictionary<int, decimal> rarityCoefficients,
            ISet<string> declaredTags)
        {
            var result = new List<ItemProjection>();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (ConfigNode node in RequireArray(root, "items").Items)
            {
                var row = RequireObject(node, "items");
                string id = RequireString(row, "id", "items");
                // Ids are compared ordinally, so ids differing only in case count as different
                // items.
                if (!ids.Add(id))
                {
                    throw new InvalidOperationException($"Duplicate item id '{id}'.");
                }

                string typeId = RequireString(row, "typeId", id);
                if (!typeCoefficients.TryGetValue(
                        typeId,
                        out decimal typeCoefficient))
                {
                    throw new InvalidOperationException(
                        $"Item '{id}' references missing type '{typeId}'.");
                }
                // rarity has to match an itemRarityValueRules row exactly; there is no
                // nearest-match fallback.
                int rarity = RequireInt32(row, "rarity", id);
                if (!rarityCoefficients.TryGetValue(
                        rarity,
                        out decimal rarityCoefficient))
                {
                    throw new InvalidOperationException(
                        $"Item '{id}' references missing rarity rule '{rarity}'.");
                }
                int width = RequirePositiveInt32(row, "width", id);
                int height = RequirePositiveInt32(row, "height", id);
                int basePrice = RequireNonNegativeInt32(row, "basePrice", id);
                // maxStack is only checked to be positive; the field stays in the projected row
                // unchanged.
                RequirePositiveInt32(row, "maxStack", id);
                // Tags come as relation rows whose value field holds the tag id. An empty list is
                // allowed, but such an item can reach loot only through an explicit entry of an
                // authored table, because tag weights and container allowed-tag filters both need
                // at least one tag.
                var authoredTags = ReadRelationStrings(
                    row,
                    "tags",
                    "value",
                    id,
                    allowEmpty: true);
                // Kept as an ordinal set for the tag lookups in MaterializeEntries.
                var tags = new HashSet<string>(StringComparer.Ordinal);
                foreach (string tag in authoredTags)
                {
                    if (!declaredTags.Contains(tag))
                    {
                        throw new InvalidOperationException(
                            $"Item '{id}' references missing tag '{tag}'.");
                    }
                    if (!tags.Add(tag))
                    {
                        throw new InvalidOperationException(
                            $"Item '{id}' contains duplicate tag '{tag}'.");
                    }
                }
                // inventoryCost is basePrice times the type coefficient times the rarity
                // coefficient, rounded half away from zero; for example 100 × 1.5 × 1.25 = 187.5
                // becomes 188.
                int inventoryCost = RoundAwayFromZeroToInt32(
                    basePrice * typeCoefficient * rarityCoefficient,
                    $"Item '{id}' inventoryCost");
                // value scales that cost by the item's grid area: a 2 × 3 item with cost 188 gets
                // 1128, and a product beyond Int32 throws naming the item.
                int value;
                try
                {
                    value = checked(width * height * inventoryCost);
                }
                catch (OverflowException)
                {
                    throw new InvalidOperationException(
                        $"Item '{id}' value overflows Int32.");
                }
                // Starting secure flag comes from actionPolicy.canPlaceInSecure, and is false when
                // the object or flag is absent or not a boolean.
                bool canPlaceInSecure =
                    ReadNestedBoolean(row, "actionPolicy", "canPlaceInSecure", false);
                bool exclusiveProgressionRequired = UsesExclusiveItemPolicies(root);
                // With the policy marker set, any actionPreset other than Custom replaces the
                // authored flag: a scratch definition built from the item's id and size is passed
                // through the preset service, and its resulting ActionPolicy supplies the flag. A
                // missing or non-integer actionPreset counts as 0, and a value outside Int32
                // throws OverflowException.
                if (exclusiveProgressionRequired)
                {
                    int preset = row.TryGetValue("actionPreset", out ConfigNode presetNode) &&
                        presetNode is ConfigIntegerNode presetInteger
                            ? checked((int)presetInteger.Value)
                            : 0;
                    if (preset != (int)ExtractionItemActionPreset.Custom)
                    {
                        var resolved = new ExtractionItemDefinition(
                            id,
                            width,
                            height,
                            false,
                            1,
                            false);
                        // A preset number TryApply does not accept stops the whole conversion.
                        if (!ExtractionItemActionPresetService.TryApply(
                                resolved,
                                (ExtractionItemActionPreset)preset))
                        {
                            throw new InvalidOperationException(
                                $"Item '{id}' has an unknown action preset.");
                        }
                        canPlaceInSecure = resolved.ActionPolicy.CanPlaceInSecure;
                    }
                }

                ConfigObjectNode sourceSnapshot = row;
                // The provider row loses the authoring-only naming and pricing fields; value
                // replaces any authored value in place, or is appended at the end when the row had
                // none.
                var projectedRow = ReplaceProperties(
                    sourceSnapshot,
                    new HashSet<string>(StringComparer.Ordinal)
                    {
                        "authoringName",
                        "typeId",
                        "basePrice",
                        "inventoryCost",
                        "abilityCardId"
                    },
                    new Dictionary<string, ConfigNode>(StringComparer.Ordinal)
                    {
                        ["value"] = new ConfigIntegerNode(value)
                    });
                // Every item gets the fixed quantity range 1..1, so outcomes materialized from tag
                // weights always have quantity 1.
                result.Add(new ItemProjection(
                    id,
                    tags,
                    1,
                    1,
                    canPlaceInSecure,
                    projectedRow));
            }

            if (result.Count == 0)
            {
                throw new InvalidOperationException("items must contain at least one row.");
            }

            return result;
        }

        /// <summary>
        /// Validates loot tables and resolves their entries. A table with at least one tag weight
        /// has its entries replaced by the materialized list; a table without tag weights keeps its
        /// entries array as authored.
        /// </summary>
        private static Dictionary<string, LootTableProjection> ReadLootTables(
            ConfigObjectNode root,
            IReadOnlyList<ItemProjection> items,
            ISet<string> declaredTags)
        {
            // Ordinal set of the item ids from ReadItems, used to check entry references.
            HashSet<string> itemIds = new HashSet<string>(
                items.Select(item => item.Id),
                StringComparer.Ordinal);
            var result = new Dictionary<string, LootTableProjection>(StringComparer.Ordinal);
            foreach (ConfigNode node in RequireArray(root, "lootTables").Items)
            {
                var row = RequireObject(node, "lootTables");
                string id = RequireString(row, "id", "lootTables");
                int order = RequireInt32(row, "order", id);
                var entries = new Dictionary<string, ExplicitEntry>(StringComparer.Ordinal);
                // entries is required even when empty; each row needs a positive weight, a
                // positive quantity and an explicit canEnterSecureContainer boolean.
                foreach (ConfigNode entryNode in RequireArray(row, "entries").Items)
                {
                    var entry = RequireObject(entryNode, id + ".entries");
                    string itemId = RequireString(entry, "itemId", id + ".entries");
                    if (!itemIds.Contains(itemId))
                    {
                        throw new InvalidOperationException(
                            $"Loot table '{id}' references missing item '{itemId}'.");
                    }
                    var candidate = new ExplicitEntry(
                        RequirePositiveInt32(entry, "weight", id),
                        RequirePositiveInt32(entry, "quantity", id),
                        RequireBoolean(entry, "canEnterSecureContainer", id));
                    // An item may appear in one table's explicit entries only once.
                    if (!entries.TryAdd(itemId, candidate))
                    {
                        throw new InvalidOperationException(
                            $"Loot table '{id}' has duplicate item '{itemId}'.");
                    }
                }

                var tagWeights = new Dictionary<string, int>(StringComparer.Ordinal);
                // tagWeights is required too but may be empty; each tag must be declared and
                // appear once, and a zero weight is accepted and simply adds nothing in
                // MaterializeEntries.
                foreach (ConfigNode tagNode in RequireArray(row, "tagWeights").Items)
                {
                    var tagRow = RequireObject(tagNode, id + ".tagWeights");
                    string tagId = RequireString(tagRow, "tagId", id + ".tagWeights");
                    if (!declaredTags.Contains(tagId))
                    {
                        throw new InvalidOperationException(
                            $"Loot table '{id}' references missing tag '{tagId}'.");
                    }
                    int tagWeight = RequireNonNegativeInt32(
                        tagRow,
                        "weight",
                        id);
                    if (!tagWeights.TryAdd(tagId, tagWeight))
                    {
                        throw new InvalidOperationException(
                            $"Loot table '{id}' has duplicate tag '{tagId}'.");
                    }
                }
                // Authored tables are materialized with no allowed-tag filter and no gain tags, so
                // every item with an explicit entry or a positive tag weight is a candidate.
                ConfigArrayNode materializedEntries = tagWeights.Count == 0
                    ? RequireArray(row, "entries")
                    : MaterializeEntries(
                        id,
                        items,
                        allowedTags: null,
                        gainTags: EmptyGainTags,
                        entries,
                        tagWeights);
                var sourceLootTableSnapshot = row;
                // tagWeights is removed from the provider row; the explicit entries and tag
                // weights stay in the projection for the container tables derived later.
                var projectedRow = ReplaceProperties(
                    sourceLootTableSnapshot,
                    new HashSet<string>(StringComparer.Ordinal) { "tagWeights" },
                    new Dictionary<string, ConfigNode>(StringComparer.Ordinal)
                    {
                        ["entries"] = materializedEntries
                    });
                // isRare reads as false when absent or not a boolean.
                var projection = new LootTableProjection(
                    id,
                    order,
                    ReadOptionalBoolean(row, "isRare"),
                    entries,
                    tagWeights,
                    projectedRow);
                // A duplicate table id is detected only after that table has been fully read and
                // materialized.
                if (!result.TryAdd(id, projection))
                {
                    throw new InvalidOperationException(
                        $"Duplicate loot table id '{id}'.");
                }
            }

            if (result.Count == 0)
            {
                throw new InvalidOperationException(
                    "lootTables must contain at least one row.");
            }

            return result;
        }

        /// <summary>
        /// Builds the provider container rows and one derived loot table for each container and
        /// bound table. Each derived table re-materializes the parent's explicit entries and tag
        /// weights, limited to items carrying one of the container's allowed tags, with gain tags
        /// doubling tag-based weights.
        /// </summary>
        private static void ProjectContainers(
            ConfigObjectNode root,
            IReadOnlyList<ItemProjection> items,
            ISet<string> declaredTags,
            IReadOnlyDictionary<string, LootTableProjection> lootTables,
            out List<ConfigObjectNode> projectedContainers,
            out List<ConfigObjectNode> derivedTables)
        {
            projectedContainers = new List<ConfigObjectNode>();
            derivedTables = new List<ConfigObjectNode>();
            // Seeded with the authored table ids, so a derived id that equals an authored id or an
            // earlier derived id throws instead of overwriting.
            var lootTableIds = new HashSet<string>(lootTables.Keys, StringComparer.Ordinal);
            // Derived tables get consecutive orders above the highest authored order; lootTables
            // is not empty here because ReadLootTables throws on an empty table list. For example,
            // authored orders 0 and 4 start the derived orders at 5.
            int derivedOrder = lootTables.Values.Max(table => table.Order) + 1;
            foreach (ConfigNode node in RequireArray(root, "containerDefinitions").Items)
            {
                var row = RequireObject(node, "containerDefinitions");
                string containerId = RequireString(row, "id", "containerDefinitions");
                // allowedTags must be non-empty; its relation rows hold the tag in tagId, whereas
                // item tags use value.
                var allowedTags = ReadRelationStrings(
                    row,
                    "allowedTags",
                    "tagId",
                    containerId,
                    allowEmpty: false);
                var allowed = new HashSet<string>(StringComparer.Ordinal);
                foreach (string tag in allowedTags)
                {
                    if (!declaredTags.Contains(tag))
                    {
                        throw new InvalidOperationException(
                            $"Container '{containerId}' references missing tag '{tag}'.");
                    }
                    if (!allowed.Add(tag))
                    {
                        throw new InvalidOperationException(
                            $"Container '{containerId}' contains duplicate allowed tag '{tag}'.");
                    }
                }
                // gainTags may be empty; each entry must be declared and unique within the
                // container.
                var gainTagIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (ConfigNode gainNode in RequireArray(row, "gainTags").Items)
                {
                    string gainTag = RequireString(
                        RequireObject(gainNode, containerId + ".gainTags"),
                        "tagId",
                        containerId + ".gainTags");
                    if (!declaredTags.Contains(gainTag))
                    {
                        throw new InvalidOperationException(
                            $"Container '{containerId}' references missing gain tag '{gainTag}'.");
                    }
                    if (!gainTagIds.Add(gainTag))
                    {
                        throw new InvalidOperationException(
                            $"Container '{containerId}' contains duplicate gain tag '{gainTag}'.");
                    }
                }

                // rows × columns becomes the container's capacity, checked for Int32 overflow;
                // rows and columns themselves are removed from the provider row.
                int rows = RequirePositiveInt32(row, "rows", containerId);
                int columns = RequirePositiveInt32(row, "columns", containerId);
                int capacity;
                try
                {
                    capacity = checked(rows * columns);
                }
                catch (OverflowException)
                {
                    throw new InvalidOperationException(
                        $"Container '{containerId}' capacity overflows Int32.");
                }
                // Each container must bind at least one loot table.
                var lootTableRefs = ReadRelationStrings(
                    row,
                    "lootTableIds",
                    "value",
                    containerId,
                    allowEmpty: false);
                // boundIds catches a table repeated inside this container; lootTableIds catches
                // derived id collisions across all containers.
                var boundIds = new HashSet<string>(StringComparer.Ordinal);
                var boundNodes = new List<ConfigNode>();
                foreach (string lootTableId in lootTableRefs)
                {
                    if (!boundIds.Add(lootTableId))
                    {
                        throw new InvalidOperationException(
                            $"Container '{containerId}' repeats loot table '{lootTableId}'.");
                    }
                    if (!lootTables.TryGetValue(
                            lootTableId,
                            out LootTableProjection parent))
                    {
                        throw new InvalidOperationException(
                            $"Container '{containerId}' references missing loot table '{lootTableId}'.");
                    }

                    // The derived id joins the parent and container ids, so table common in
                    // container crate gives common__container__crate.
                    string derivedId = lootTableId + "__container__" + containerId;
                    if (!lootTableIds.Add(derivedId))
                    {
                        throw new InvalidOperationException(
                            $"Derived loot table id collision '{derivedId}'.");
                    }

                    // The parent's explicit entries are used even when the parent had no tag
                    // weights, so in derived tables explicit entries are filtered by the
                    // container's allowed tags as well.
                    var materializedEntries =
                        MaterializeEntries(
                            derivedId,
                            items,
                            allowed,
                            gainTagIds,
                            parent.ExplicitEntries,
                            parent.TagWeights);
                    // Derived table rows are built directly in provider form with order, id,
                    // materialized entries and the parent's isRare.
                    derivedTables.Add(new ConfigObjectNode(new []
                    {
                        new ConfigProperty("order", new ConfigIntegerNode(derivedOrder++)),
                        new ConfigProperty("id", new ConfigStringNode(derivedId)),
                        new ConfigProperty("entries", materializedEntries),
                        new ConfigProperty("isRare", new ConfigBooleanNode(parent.IsRare))
                    }));
                    // The container refers to the derived table instead of the parent; this
                    // value-only object collapses to a plain string in ConvertObjectOrValue.
                    boundNodes.Add(new ConfigObjectNode(new []
                    {
                        new ConfigProperty("value", new ConfigStringNode(derivedId))
                    }));
                }

                // Layout and tag fields are removed; capacity and lootTableIds are replaced in
                // place or appended when absent.
                projectedContainers.Add(ReplaceProperties(
                    row,
                    new HashSet<string>(StringComparer.Ordinal)
                    {
                        "authoringName",
                        "rows",
                        "columns",
                        "allowedTags",
                        "gainTags"
                    },
                    new Dictionary<string, ConfigNode>(StringComparer.Ordinal)
                    {
                        ["capacity"] = new ConfigIntegerNode(capacity),
                        ["lootTableIds"] = new ConfigArrayNode(boundNodes)
                    }));
            }

            // containerDefinitions must have at least one row.
            if (projectedContainers.Count == 0)
            {
                throw new InvalidOperationException(
                    "containerDefinitions must contain at least one row.");
            }
        }

        /// <summary>
        /// Expands a table into explicit weighted item and quantity rows. Items are visited in
        /// ordinal id order; an explicit entry wins over tag weights for its item, keeps its own
        /// quantity and secure flag, and is not doubled by gain tags, while other items sum the
        /// weights of their tags. Weights are then spread over each quantity in an item's range,
        /// reduced by their GCD, and written in item and quantity order.
        /// </summary>
        private static ConfigArrayNode MaterializeEntries(
            string context,
            IReadOnlyList<ItemProjection> items,
            ISet<string> allowedTags,
            ISet<string> gainTags,
            IReadOnlyDictionary<string, ExplicitEntry> explicitEntries,
            IReadOnlyDictionary<string, int> tagWeights)
        {
            var candidates = new List<MaterializedCandidate>();
            foreach (ItemProjection item in items.OrderBy(
                value => value.Id,
                StringComparer.Ordinal))
            {
                // An item qualifies if any one of its tags is allowed; items with no tags are
                // always skipped when a filter is given.
                if (allowedTags != null && !item.Tags.Any(allowedTags.Contains))
                {
                    continue;
                }

                if (explicitEntries.TryGetValue(item.Id, out ExplicitEntry explicitEntry))
                {
                    // The explicit weight times WeightPrecision is computed in long with overflow
                    // checking.
                    candidates.Add(new MaterializedCandidate(
                        item.Id,
                        explicitEntry.Quantity,
                        explicitEntry.Quantity,
                        checked(explicitEntry.Weight * (long)WeightPrecision),
                        explicitEntry.CanEnterSecureContainer));
                    continue;
                }

                // Summed in long with overflow checking; tags without a weight add nothing, and a
                // total of zero drops the item. For example, tags weighted 2 and 4 give 6.
                long rawWeight = 0L;
                foreach (string tag in item.Tags)
                {
                    if (tagWeights.TryGetValue(tag, out int tagWeight))
                    {
                        rawWeight = checked(rawWeight + tagWeight);
                    }
                }
                if (rawWeight <= 0L)
                {
                    continue;
                }

                // Any gain tag doubles the item's weight once, not once per matching tag: raw
                // weight 6 with a gain tag becomes 6 × 2 × 1000 = 12000.
                bool fromGain = item.Tags.Any(gainTags.Contains);
                decimal scaled = rawWeight * (fromGain ? 2m : 1m) * WeightPrecision;
                // Guards the cast below: the scaled value must be whole and fit in long.
                if (scaled != decimal.Truncate(scaled) || scaled > long.MaxValue)
                {
                    throw new InvalidOperationException(
                        $"Loot materialization '{context}' has an invalid scaled weight.");
                }
                candidates.Add(new MaterializedCandidate(
                    item.Id,
                    item.MinimumQuantity,
                    item.MaximumQuantity,
                    (long)scaled,
                    item.CanEnterSecureContainer));
            }

            // A table or container whose filters leave no candidate fails the whole conversion,
            // naming the context id.
            if (candidates.Count == 0)
            {
                throw new InvalidOperationException(
                    $"Loot materialization '{context}' produced no eligible candidates.");
            }

            // LCM of all quantity-range sizes, so each candidate's weight can be split evenly
            // across its quantities; with 1..1 ranges it stays 1.
            BigInteger quantitySolutions = BigInteger.One;
            foreach (MaterializedCandidate candidate in candidates)
            {
                int quantitySpan = candidate.MaximumQuantity -
                    candidate.MinimumQuantity + 1;
                quantitySolutions = LeastCommonMultiple(
                    quantitySolutions,
                    quantitySpan);
            }

            var outcomes = new List<WeightedOutcome>();
            foreach (MaterializedCandidate candidate in candidates)
            {
                int quantitySpan = candidate.MaximumQuantity -
                    candidate.MinimumQuantity + 1;
                // Each quantity gets weight × LCM / span, so a candidate's quantities together
                // keep weight × LCM and candidates keep their relative odds. With spans 2 and 3
                // the LCM is 6, and each quantity of the first gets weight × 3 while each of the
                // second gets weight × 2.
                BigInteger outcomeWeight = new BigInteger(candidate.ScaledWeight) *
                    quantitySolutions / quantitySpan;
                for (int quantity = candidate.MinimumQuantity;
                    quantity <= candidate.MaximumQuantity;
                    quantity++)
                {
                    // One outcome per quantity in the candidate's range, all sharing the
                    // candidate's secure flag.
                    outcomes.Add(new WeightedOutcome(
                        candidate.ItemId,
                        quantity,
                        candidate.CanEnterSecureContainer,
                        outcomeWeight));
                }
            }

            // outcomes is not empty because every candidate adds at least one quantity. The GCD of
            // all weights divides out common factors, WeightPrecision included: weights 3000 and
            // 12000 reduce to 1 and 4.
            BigInteger divisor = outcomes[0].Weight;
            foreach (WeightedOutcome outcome in outcomes.Skip(1))
            {
                divisor = BigInteger.GreatestCommonDivisor(divisor, outcome.Weight);
            }

            var result = new List<ConfigNode>(outcomes.Count);
            int order = 0;
            // Rows are numbered from 0 in ordinal item id and then ascending quantity order; that
            // order field drives ConvertArray's sort and is then stripped.
            foreach (WeightedOutcome outcome in outcomes.OrderBy(
                value => value.ItemId,
                StringComparer.Ordinal)
                .ThenBy(value => value.Quantity))
            {
                BigInteger reduced = outcome.Weight / divisor;
                // A reduced weight must fit in a positive Int32; a larger one throws instead of
                // being truncated by the cast.
                if (reduced <= 0 || reduced > int.MaxValue)
                {
                    throw new InvalidOperationException(
                        $"Loot materialization '{context}' weight overflows Int32.");
                }
                result.Add(new ConfigObjectNode(new []
                {
                    new ConfigProperty("order", new ConfigIntegerNode(order++)),
                    new ConfigProperty("itemId", new ConfigStringNode(outcome.ItemId)),
                    new ConfigProperty("weight", new ConfigIntegerNode((int)reduced)),
                    new ConfigProperty("quantity", new ConfigIntegerNode(outcome.Quantity)),
                    new ConfigProperty(
                        "canEnterSecureContainer",
                        new ConfigBooleanNode(outcome.CanEnterSecureContainer))
                }));
            }

            return new ConfigArrayNode(result);
        }

        /// <summary>
        /// Divides by the GCD before multiplying to keep the intermediate smaller; right is a range
        /// size of at least 1 in every call here.
        /// </summary>
        private static BigInteger LeastCommonMultiple(BigInteger left, int right)
        {
            BigInteger rightInteger = new BigInteger(right);
            return left / BigInteger.GreatestCommonDivisor(left, rightInteger) *
                rightInteger;
        }

        /// <summary>
        /// Rebuilds a row in the source property order: removed names are skipped, names found in
        /// replacements are swapped in place, and replacements the source lacked are appended in
        /// dictionary order. A name in both sets loses its place and is appended at the end.
        /// </summary>
        private static ConfigObjectNode ReplaceProperties(
            ConfigObjectNode source,
            ISet<string> removed,
            IReadOnlyDictionary<string, ConfigNode> replacements)
        {
            var properties = new List<ConfigProperty>();
            var emitted = new HashSet<string>(StringComparer.Ordinal);
            foreach (ConfigProperty property in source.Properties)
            {
                if (removed.Contains(property.Name))
                {
                    continue;
                }
                if (replacements.TryGetValue(property.Name, out ConfigNode replacement))
                {
                    properties.Add(new ConfigProperty(property.Name, replacement));
                    emitted.Add(property.Name);
                }
                else
                {
                    properties.Add(property);
                }
            }
            // Appends replacements whose names the source row did not have, such as value on an
            // item row that had none.
            foreach (KeyValuePair<string, ConfigNode> replacement in replacements)
            {
                if (!emitted.Contains(replacement.Key))
                {
                    properties.Add(new ConfigProperty(replacement.Key, replacement.Value));
                }
            }
            return new ConfigObjectNode(properties);
        }

        /// <summary>
        /// Fails when the field is missing or holds anything other than an array; an empty array
        /// passes.
        /// </summary>
        private static ConfigArrayNode RequireArray(
            ConfigObjectNode owner,
            string field)
        {
            if (owner.TryGetValue(field, out ConfigNode node) &&
                node is ConfigArrayNode array)
            {
                return array;
            }

            throw new InvalidOperationException($"Required array '{field}' is missing.");
        }

        /// <summary>
        /// context is used only to name the table in the error message.
        /// </summary>
        private static ConfigObjectNode RequireObject(
            ConfigNode node,
            string context)
        {
            if (node is ConfigObjectNode value)
            {
                return value;
            }

            throw new InvalidOperationException(
                $"'{context}' contains a non-object row.");
        }

        /// <summary>
        /// Missing, non-string, empty and whitespace-only values all throw; a valid value is
        /// returned untrimmed.
        /// </summary>
        private static string RequireString(
            ConfigObjectNode row,
            string field,
            string context)
        {
            string value = ReadOptionalString(row, field);
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }

            throw new InvalidOperationException(
                $"'{context}.{field}' is empty.");
        }

        /// <summary>
        /// Returns null for a missing field or any non-string node.
        /// </summary>
        private static string ReadOptionalString(ConfigObjectNode row, string field)
        {
            if (row.TryGetValue(field, out ConfigNode node) &&
                node is ConfigStringNode value)
            {
                return value.Value;
            }

            return null;
        }

        /// <summary>
        /// Accepts only integer nodes whose value lies in Int32 range; any other node type, an
        /// out-of-range integer or a missing field throws.
        /// </summary>
        private static int RequireInt32(
            ConfigObjectNode row,
            string field,
            string context)
        {
            if (row.TryGetValue(field, out ConfigNode node) &&
                node is ConfigIntegerNode value &&
                value.Value >= int.MinValue && value.Value <= int.MaxValue)
            {
                return (int)value.Value;
            }

            throw new InvalidOperationException(
                $"'{context}.{field}' must be an Int32.");
        }

        /// <summary>
        /// Zero and negative values throw.
        /// </summary>
        private static int RequirePositiveInt32(
            ConfigObjectNode row,
            string field,
            string context)
        {
            int value = RequireInt32(row, field, context);
            if (value > 0)
            {
                return value;
            }

            throw new InvalidOperationException(
                $"'{context}.{field}' must be positive.");
        }

        /// <summary>
        /// Zero is accepted; negative values throw.
        /// </summary>
        private static int RequireNonNegativeInt32(
            ConfigObjectNode row,
            string field,
            string context)
        {
            int value = RequireInt32(row, field, context);
            if (value >= 0)
            {
                return value;
            }

            throw new InvalidOperationException(
                $"'{context}.{field}' must be non-negative.");
        }

        /// <summary>
        /// Accepts integer nodes as they are and number nodes converted with the invariant culture
        /// and rounded to six decimals using decimal.Round's default banker's rounding; any other
        /// node, or a result of zero or less, throws. A tiny value such as 0.0000004 rounds to 0
        /// and is rejected as not positive.
        /// </summary>
        private static decimal RequirePositiveDecimal(
            ConfigObjectNode row,
            string field,
            string context)
        {
            if (!row.TryGetValue(field, out ConfigNode node))
            {
                throw new InvalidOperationException(
                    $"'{context}.{field}' is missing.");
            }

            decimal value;
            if (node is ConfigIntegerNode integer)
            {
                // Integer values convert to decimal exactly, without the six-decimal rounding.
                value = integer.Value;
            }
            else if (node is ConfigNumberNode number)
            {
                value = decimal.Round(
                    Convert.ToDecimal(number.Value, CultureInfo.InvariantCulture),
                    6);
            }
            else
            {
                throw new InvalidOperationException(
                    $"'{context}.{field}' must be numeric.");
            }

            if (value > 0)
            {
                return value;
            }

            throw new InvalidOperationException(
                $"'{context}.{field}' must be positive.");
        }

        /// <summary>
        /// The field must be present and boolean; there is no default.
        /// </summary>
        private static bool RequireBoolean(
            ConfigObjectNode row,
            string field,
            string context)
        {
            if (row.TryGetValue(field, out ConfigNode node) &&
                node is ConfigBooleanNode value)
            {
                return value.Value;
            }

            throw new InvalidOperationException(
                $"'{context}.{field}' must be boolean.");
        }

        /// <summary>
        /// Absent, non-boolean and false values all read as false.
        /// </summary>
        private static bool ReadOptionalBoolean(ConfigObjectNode row, string field)
        {
            return row.TryGetValue(field, out ConfigNode node) &&
                   node is ConfigBooleanNode value &&
                   value.Value;
        }

        /// <summary>
        /// Returns defaultValue when the outer field is missing or not an object, or when the inner
        /// field is missing or not a boolean.
        /// </summary>
        private static bool ReadNestedBoolean(
            ConfigObjectNode row,
            string objectField,
            string boolField,
            bool defaultValue)
        {
            if (!row.TryGetValue(objectField, out ConfigNode objectNode) ||
                objectNode is not ConfigObjectNode nested)
            {
                return defaultValue;
            }

            return nested.TryGetValue(boolField, out ConfigNode value) &&
                   value is ConfigBooleanNode flag
                       ? flag.Value
                       : defaultValue;
        }

        /// <summary>
        /// Reads an array of relation objects and returns each object's required string field in
        /// source order; duplicate checks are left to the callers.
        /// </summary>
        private static List<string> ReadRelationStrings(
            ConfigObjectNode row,
            string relationField,
            string valueField,
            string context,
            bool allowEmpty)
        {
            var result = new List<string>();
            foreach (ConfigNode node in RequireArray(row, relationField).Items)
            {
                var relation = RequireObject(node, context + "." + relationField);
                result.Add(RequireString(relation, valueField, context + "." + relationField));
            }

            // With allowEmpty false, an empty relation array throws naming the relation field.
            if (!allowEmpty && result.Count == 0)
            {
                throw new InvalidOperationException(
                    $"'{context}.{relationField}' must not be empty.");
            }

            return result;
        }

        /// <summary>
        /// Rounds half away from zero, so 2.5 becomes 3 and -2.5 becomes -3, then range-checks so
        /// an out-of-range value throws with context instead of an OverflowException from ToInt32.
        /// </summary>
        private static int RoundAwayFromZeroToInt32(decimal value, string context)
        {
            decimal rounded = decimal.Round(value, 0, MidpointRounding.AwayFromZero);
            if (rounded < int.MinValue || rounded > int.MaxValue)
            {
                throw new InvalidOperationException(context + " overflows Int32.");
            }
            return decimal.ToInt32(rounded);
        }

        /// <summary>
        /// Sets issue and returns false so each failure path is a single return statement.
        /// </summary>
        private static bool Fail(string message, out string issue)
        {
            issue = message;
            return false;
        }

        /// <summary>
        /// Replaces a null TargetId on each lever effect with an empty string; null levers, null
        /// effect lists and null effects are skipped.
        /// </summary>
        private static void NormalizeLegacyDefaults(ExtractionPlayableConfig config)
        {
            foreach (ExtractionLeverDefinition lever in config.LeverDefinitions)
            {
                if (lever?.Effects == null)
                {
                    continue;
                }

                foreach (ExtractionLeverEffectDefinition effect in lever.Effects)
                {
                    if (effect != null && effect.TargetId == null)
                    {
                        effect.TargetId = string.Empty;
                    }
                }
            }
        }

        /// <summary>
        /// Converts the projected root into provider shape: the settings row is spliced into the
        /// root, characterSettings and merchantRotationSettings become single objects named
        /// character and merchantRotation, and every other property is converted recursively.
        /// </summary>
        private static ConfigObjectNode ConvertRoot(ConfigObjectNode source)
        {
            var destinationProperties = new List<ConfigProperty>();
            foreach (ConfigProperty property in source.Properties)
            {
                switch (property.Name)
                {
                    // The settings row's properties are merged into the root itself instead of
                    // being nested.
                    case "settings":
                        AppendSingleton(destinationProperties, property.Value, null);
                        break;
                    case "characterSettings":
                        AppendSingleton(
                            destinationProperties,
                            property.Value,
                            "character");
                        break;
                    case "merchantRotationSettings":
                        AppendSingleton(
                            destinationProperties,
                            property.Value,
                            "merchantRotation");
                        break;
                    default:
                        destinationProperties.Add(new ConfigProperty(
                            property.Name,
                            ConvertNode(property.Value)));
                        break;
                }
            }

            return new ConfigObjectNode(destinationProperties);
        }

        /// <summary>
        /// The table must be an array holding exactly one object row; that row is converted like
        /// any other object and is either nested under objectName or, when objectName is null, has
        /// its properties added directly to the destination.
        /// </summary>
        private static void AppendSingleton(
            ICollection<ConfigProperty> destination,
            ConfigNode node,
            string objectName)
        {
            if (node is not ConfigArrayNode array || array.Items.Count != 1 ||
                array.Items[0] is not ConfigObjectNode row)
            {
                throw new InvalidOperationException(
                    "Authoring singleton table must contain exactly one row.");
            }

            var converted = ConvertObject(row);
            if (objectName != null)
            {
                destination.Add(new ConfigProperty(objectName, converted));
                return;
            }

            foreach (ConfigProperty property in converted.Properties)
            {
                destination.Add(property);
            }
        }

        /// <summary>
        /// Arrays are sorted and converted, objects may collapse to their value, and scalars are
        /// returned unchanged.
        /// </summary>
        private static ConfigNode ConvertNode(ConfigNode node)
        {
            if (node is ConfigArrayNode array)
            {
                return ConvertArray(array);
            }

            if (node is ConfigObjectNode obj)
            {
                return ConvertObjectOrValue(obj);
            }

            return node;
        }

        /// <summary>
        /// Sorts by each element's integer order, falling back to its index; OrderBy is stable, so
        /// equal keys keep source order. For example, orders 5, none and 0 at indexes 0, 1 and 2
        /// give keys 5, 1 and 0, so the result is the third, second, then first element.
        /// </summary>
        private static ConfigArrayNode ConvertArray(ConfigArrayNode source)
        {
            return new ConfigArrayNode(source.Items
                .Select((node, index) => new OrderedNode(node, ReadOrder(node, index)))
                .OrderBy(value => value.Order)
                .Select(value => ConvertNode(value.Node)));
        }

        /// <summary>
        /// An object left with only a value property after conversion becomes that value, so
        /// relation rows such as order plus value turn into plain strings.
        /// </summary>
        private static ConfigNode ConvertObjectOrValue(ConfigObjectNode source)
        {
            ConfigObjectNode converted = ConvertObject(source);
            // A row holding value and any other field that survives conversion stays an object.
            return converted.Properties.Count == 1 &&
                converted.Properties[0].Name == "value"
                ? converted.Properties[0].Value
                : converted;
        }

        /// <summary>
        /// Removes every order property, since arrays were already sorted by it, and removes id
        /// only where IsSingletonIdentity holds; all other properties are converted recursively.
        /// </summary>
        private static ConfigObjectNode ConvertObject(ConfigObjectNode source)
        {
            return new ConfigObjectNode(source.Properties
                .Where(property => property.Name != "id" ||
                    !IsSingletonIdentity(source, property))
                .Where(property => property.Name != "order")
                .Select(property => new ConfigProperty(
                    property.Name,
                    ConvertNode(property.Value))));
        }

        /// <summary>
        /// True only for a string id equal to official on an object that also has an order
        /// property; ids on objects without order are kept.
        /// </summary>
        private static bool IsSingletonIdentity(
            ConfigObjectNode source,
            ConfigProperty property)
        {
            return property.Value is ConfigStringNode id &&
                   id.Value == "official" &&
                   source.TryGetValue("order", out _);
        }

        /// <summary>
        /// Returns the integer order of an object element, or fallback, the element's index, for
        /// non-objects, objects without order, or a non-integer order.
        /// </summary>
        private static long ReadOrder(ConfigNode node, int fallback)
        {
            return node is ConfigObjectNode obj &&
                   obj.TryGetValue("order", out ConfigNode order) &&
                   order is ConfigIntegerNode integer
                       ? integer.Value
                       : fallback;
        }
    }
}
