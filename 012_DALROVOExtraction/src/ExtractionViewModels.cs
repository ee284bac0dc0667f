/*
 * Holds immutable display snapshots for items, world pickups, searchable containers, loot entries
 * and levers, each filled once through its constructor and read through get-only properties. Two
 * static resolvers turn an item definition id into a sprite or a display name, using the runtime
 * service's item definitions. Icon lookup tries a source chosen by the definition's action-policy
 * adapter id, then a weapon sprite by icon key, then any food image. Name lookup returns the
 * definition id whenever localization cannot give a usable string.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Stores the three ids exactly as passed, so null arguments stay null rather than becoming
    /// empty strings.
    /// </summary>
    public sealed class ExtractionWorldPickupView
    {
        public ExtractionWorldPickupView(string itemInstanceId, string definitionId, string worldPickupId)
        {
            ItemInstanceId = itemInstanceId;
            DefinitionId = definitionId;
            WorldPickupId = worldPickupId;
        }

        public string ItemInstanceId { get; }
        public string DefinitionId { get; }
        public string WorldPickupId { get; }
    }

    public sealed class ExtractionItemActionView
    {
        /// <summary>
        /// Captures per-item flags and stats in one immutable object. Nothing here checks them
        /// against each other, so for example CanEquip and EquipmentSlotType can disagree if the
        /// caller passes them that way.
        /// </summary>
        public ExtractionItemActionView(
            string itemInstanceId,
            string definitionId,
            ExtractionInventoryContainerType container,
            string locationSubtype,
            string locationId,
            bool canEquip,
            ExtractionEquipmentSlotType equipmentSlotType,
            bool canUse,
            string useActionId,
            bool canDrop,
            bool canSell,
            bool dropOnDeath,
            bool canPlaceInSecure,
            int currentDurability,
            int enhancementLevel,
            int forgeTier,
            System.Collections.Generic.IReadOnlyList<string> affixIds)
        {
            ItemInstanceId = itemInstanceId;
            DefinitionId = definitionId;
            Container = container;
            LocationSubtype = locationSubtype;
            LocationId = locationId;
            CanEquip = canEquip;
            EquipmentSlotType = equipmentSlotType;
            CanUse = canUse;
            UseActionId = useActionId;
            CanDrop = canDrop;
            CanSell = canSell;
            DropOnDeath = dropOnDeath;
            CanPlaceInSecure = canPlaceInSecure;
            CurrentDurability = currentDurability;
            EnhancementLevel = enhancementLevel;
            ForgeTier = forgeTier;
            // Copies the affix ids into a new list, so later changes to the caller's list do not
            // show through this view. A null argument becomes an empty list, so readers can
            // iterate AffixIds without a null check.
            AffixIds = affixIds == null
                ? new System.Collections.Generic.List<string>()
                : new System.Collections.Generic.List<string>(affixIds);
        }

        public string ItemInstanceId { get; }
        public string DefinitionId { get; }
        /// <summary>
        /// Computed from Container on each read instead of stored, so it cannot contradict the
        /// container value.
        /// </summary>
        public bool IsEquipped => Container == ExtractionInventoryContainerType.Equipped;
        public ExtractionInventoryContainerType Container { get; }
        public string LocationSubtype { get; }
        public string LocationId { get; }
        public bool CanEquip { get; }
        public ExtractionEquipmentSlotType EquipmentSlotType { get; }
        public bool CanUse { get; }
        public string UseActionId { get; }
        public bool CanDrop { get; }
        public bool CanSell { get; }
        public bool DropOnDeath { get; }
        public bool CanPlaceInSecure { get; }
        public int CurrentDurability { get; }
        public int EnhancementLevel { get; }
        public int ForgeTier { get; }
        public System.Collections.Generic.IReadOnlyList<string> AffixIds { get; }
    }

    public sealed class ExtractionContainerSearchView
    {
        /// <summary>
        /// Counts and flags are stored unchecked. Nothing requires hidden plus revealed to equal
        /// the total, or the progress value to lie between 0 and 1.
        /// </summary>
        public ExtractionContainerSearchView(
            string containerId,
            bool opened,
            bool searching,
            bool completed,
            int totalCount,
            int hiddenCount,
            int revealedCount,
            int transferredCount,
            float currentEntryProgress01)
        {
            ContainerId = containerId;
            Opened = opened;
            Searching = searching;
            Completed = completed;
            TotalCount = totalCount;
            HiddenCount = hiddenCount;
            RevealedCount = revealedCount;
            TransferredCount = transferredCount;
            CurrentEntryProgress01 = currentEntryProgress01;
        }

        public string ContainerId { get; }
        public bool Opened { get; }
        public bool Searching { get; }
        public bool Completed { get; }
        public int TotalCount { get; }
        public int HiddenCount { get; }
        public int RevealedCount { get; }
        public int TransferredCount { get; }
        public float CurrentEntryProgress01 { get; }
    }

    /// <summary>
    /// Extraction-scoped display model for a revealed container loot entry.
    /// </summary>
    public sealed class ExtractionContainerLootEntryView
    {
        public ExtractionContainerLootEntryView(
            string entryId,
            string definitionId,
            int quantity,
            ExtractionItemRarity rarity)
        {
            // Unlike the other views in this namespace, this one turns null ids into empty
            // strings, so its readers never see null for EntryId or DefinitionId.
            EntryId = entryId ?? string.Empty;
            DefinitionId = definitionId ?? string.Empty;
            Quantity = quantity;
            Rarity = rarity;
        }

        public string EntryId { get; }
        public string DefinitionId { get; }
        public int Quantity { get; }
        public ExtractionItemRarity Rarity { get; }
    }

    public sealed class ExtractionLeverView
    {
        /// <summary>
        /// The name and description keys are kept as raw keys. No lookup happens here, so the
        /// reader must resolve them before showing them.
        /// </summary>
        public ExtractionLeverView(
            string leverId,
            string displayNameKey,
            string descriptionKey,
            bool singleUse,
            bool activated)
        {
            LeverId = leverId;
            DisplayNameKey = displayNameKey;
            DescriptionKey = descriptionKey;
            SingleUse = singleUse;
            Activated = activated;
        }

        public string LeverId { get; }
        public string DisplayNameKey { get; }
        public string DescriptionKey { get; }
        public bool SingleUse { get; }
        public bool Activated { get; }
    }

    public static class ExtractionItemIconResolver
    {
        public static bool TryResolve(
            ExtractionRuntimeService service,
            string definitionId,
            out UnityEngine.Sprite sprite)
        {
            sprite = null;
            // Returns false with a null sprite if the service is missing, the id is empty, or the
            // definition is unknown. In those cases the food-image fallback below is never
            // reached.
            if (service == null || string.IsNullOrEmpty(definitionId)
                || !service.TryGetItemDefinition(definitionId, out var def))
            {
                return false;
            }

            // The policy may be null, and the null-conditional turns that into a null adapter id.
            // The method then skips straight to the icon-key fallback.
            var policy = ExtractionItemActionPolicyService.GetPolicy(def);
            var adapterId = policy?.EffectAdapterId;
            if (!string.IsNullOrEmpty(adapterId))
            {
                // The asset id is worked out once and shared by whichever of the prefix branches
                // matches.
                var assetId = ResolveAssetId(adapterId, def.IconKey, definitionId);

                // Prefix checks are ordinal and case-sensitive. If a matching branch's lookup
                // fails, control falls through to the icon-key fallback rather than returning
                // false.
                if (adapterId.StartsWith("pob.weapon", System.StringComparison.Ordinal) &&
                    TryGetWeaponSprite(assetId, out sprite))
                {
                    return true;
                }

                // Each level of the relic config is null-checked, and the entry must have a
                // non-null Icon, before it counts as a hit.
                if (adapterId.StartsWith("pob.relic", System.StringComparison.Ordinal) &&
                    DALROVO.POBAssets.RelicConfig != null &&
                    DALROVO.POBAssets.RelicConfig.RelicData != null &&
                    DALROVO.POBAssets.RelicConfig.RelicData.TryGetValue(assetId, out var relicData) &&
                    relicData != null && relicData.Icon != null)
                {
                    sprite = relicData.Icon;
                    return true;
                }

                if (adapterId.StartsWith("pob.card", System.StringComparison.Ordinal) &&
                    DALROVO.CardDataProvider.TryGetCard(assetId, out var cardData) &&
                    cardData != null && cardData.CardSprite != null)
                {
                    sprite = cardData.CardSprite;
                    return true;
                }
            }

            // Fallback: try weapon sprite by iconKey
            if (!string.IsNullOrEmpty(def.IconKey) &&
                TryGetWeaponSprite(def.IconKey, out sprite))
            {
                return true;
            }

            // As a last resort this returns a food image whenever any food has one. A true result
            // therefore does not mean the sprite belongs to this item.
            sprite = ResolveFallbackSprite();
            return sprite != null;
        }

        /// <summary>
        /// Walks AllFoods in order and returns the first non-null FoodImage. It returns null if the
        /// config, the list, or every image is missing.
        /// </summary>
        public static UnityEngine.Sprite ResolveFallbackSprite()
        {
            var foods = DALROVO.POBAssets.PickupConfig?.AllFoods;
            if (foods == null) return null;
            foreach (var food in foods)
            {
                if (food != null && food.FoodImage != null)
                    return food.FoodImage;
            }
            return null;
        }

        private static string ResolveAssetId(
            string adapterId, string iconKey, string definitionId)
        {
            // Text after the first colon wins. For example "pob.relic:amulet" gives "amulet".
            // "pob.card:" has the colon as its last character, so colonIndex + 1 equals Length and
            // the icon key, then the definition id, is used instead.
            var colonIndex = adapterId.IndexOf(':');
            if (colonIndex >= 0 && colonIndex + 1 < adapterId.Length)
                return adapterId.Substring(colonIndex + 1);

            if (!string.IsNullOrEmpty(iconKey))
                return iconKey;

            return definitionId;
        }

        /// <summary>
        /// Returns true only when a non-null PickupSprite is found. A loaded entry without a sprite
        /// does not stop the config lookup.
        /// </summary>
        private static bool TryGetWeaponSprite(string weaponId, out UnityEngine.Sprite sprite)
        {
            sprite = null;
            if (string.IsNullOrEmpty(weaponId)) return false;

            // Try runtime cache first
            if (DALROVO.WeaponDataProvider.TryGetLoaded(weaponId, out var loadedData) &&
                loadedData != null && loadedData.PickupSprite != null)
            {
                sprite = loadedData.PickupSprite;
                return true;
            }

            // Fallback to WeaponConfig dictionary
            if (DALROVO.POBAssets.WeaponConfig != null &&
                DALROVO.POBAssets.WeaponConfig.AllWeaponData != null &&
                DALROVO.POBAssets.WeaponConfig.AllWeaponData.TryGetValue(weaponId, out var weaponData) &&
                weaponData != null && weaponData.PickupSprite != null)
            {
                sprite = weaponData.PickupSprite;
                return true;
            }

            return false;
        }
    }

    public static class ExtractionItemNameResolver
    {
        /// <summary>
        /// Resolves display name for an item definition through localization.
        /// Falls back to definitionId string if localization unavailable.
        /// </summary>
        public static string Resolve(string definitionId)
        {
            // This overload asks the runtime context for the service. Without one it returns the
            // definition id, or an empty string when the id is null, which matches what the other
            // overload does for empty ids.
            if (!DALROVO.Extraction.ExtractionRuntimeContext.TryGetService(out var service))
                return definitionId ?? string.Empty;
            return Resolve(service, definitionId);
        }

        public static string Resolve(
            DALROVO.Extraction.ExtractionRuntimeService service,
            string definitionId)
        {
            if (string.IsNullOrEmpty(definitionId))
                return string.Empty;

            if (service == null)
                return definitionId;

            // A missing or null definition yields the raw definition id instead of an error, so
            // callers always get something they can display.
            if (!service.TryGetItemDefinition(definitionId, out var def) || def == null)
                return definitionId;

            if (string.IsNullOrEmpty(def.DisplayNameKey))
                return definitionId;

            var localized = DALROVO.BasePanel.LocalizeUIContent(def.DisplayNameKey);
            // A localization result equal to the key is treated as a failed lookup. For example,
            // if "item.sword" comes back unchanged as "item.sword", the definition id is returned
            // instead of the key.
            return !string.IsNullOrEmpty(localized) && localized != def.DisplayNameKey
                ? localized
                : definitionId;
        }
    }
}
