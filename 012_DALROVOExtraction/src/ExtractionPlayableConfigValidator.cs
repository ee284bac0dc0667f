/*
 * Checks a playable config snapshot in one fixed pass and stops at the first fatal problem,
 * returning false with a single message in the issue out parameter. The public entry point checks
 * sizes and the starter map id first, then defers to two external character checks. After that it
 * builds id sets in dependency order: items, then loot tables, then maps, and later blueprints.
 * Each later section checks its references against those sets rather than rescanning the lists.
 * Loot-content warnings are the only non-fatal findings, and they go to an optional caller list.
 * Every helper reports failure through Fail and treats null lists and whitespace ids by the same
 * small rules.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Validates the design-level playable config snapshot before runtime starts.
    /// This keeps broken Inspector data from turning into confusing runtime failures.
    /// </summary>
    public static class ExtractionPlayableConfigValidator
    {
        /// <summary>
        /// Validates the player-session playable config and reports content issues instead of dropping them.
        /// </summary>
        public static bool TryValidatePlayerConfig(ExtractionPlayableConfig config, string starterMapId, out string issue)
        {
            // Passing null for the warnings list makes the full overload drop loot-content
            // warnings. The validation itself and the fatal result are the same.
            return TryValidatePlayerConfig(config, starterMapId, null, out issue);
        }

        /// <summary>
        /// Validates the player-session playable config. Non-fatal content warnings are appended to <paramref name="warnings"/>.
        /// </summary>
        public static bool TryValidatePlayerConfig(ExtractionPlayableConfig config, string starterMapId, List<string> warnings, out string issue)
        {
            // Set issue to null here so every path assigns it before returning. On success it ends
            // as null, because the last helper called resets it to null and then returns true.
            issue = null;
            if (config == null)
            {
                return Fail("Config is null.", out issue);
            }

            if (config.RaidBackpackWidth <= 0 || config.RaidBackpackHeight <= 0)
            {
                return Fail("Raid backpack size must be positive.", out issue);
            }

            if (config.SecureContainerWidth <= 0 || config.SecureContainerHeight <= 0)
            {
                return Fail("Secure container size must be positive.", out issue);
            }

            if (IsBlank(starterMapId))
            {
                return Fail("Starter map id is empty.", out issue);
            }

            // The character profile check takes issue by ref rather than out. If it returns false,
            // whatever message it wrote is passed straight up. The bindings check on the next step
            // then overwrites issue on the success path.
            if (!ExtractionCharacterProfileValidator.TryValidateConfig(config.Character, ref issue))
            {
                return false;
            }

            if (!POBExtractionCharacterConfigResolver.TryValidateBindings(config.Character, out issue))
            {
                return false;
            }

            // The order below matters. Item ids must be collected in full before loot tables can
            // be checked against them. Loot table ids must be complete before maps reference them,
            // and map ids must be complete before points, locks, levers, safes and encounters look
            // them up. Reordering these calls would make valid references look missing.
            HashSet<string> itemIds = new HashSet<string>();
            if (!ValidateItems(config, itemIds, out issue))
            {
                return false;
            }

            HashSet<string> lootTableIds = new HashSet<string>();
            if (!ValidateLootTables(config, itemIds, lootTableIds, out issue))
            {
                return false;
            }

            HashSet<string> mapIds = new HashSet<string>();
            if (!ValidateMaps(config, lootTableIds, mapIds, itemIds, out issue))
            {
                return false;
            }

            // Warnings are appended before IsValid is tested. A caller who supplied a list
            // therefore gets the loot-content warnings even when this step fails the whole config.
            ExtractionLootContentValidationReport lootContentReport = ExtractionLootContentConfigValidator.Validate(config);
            if (warnings != null)
            {
                warnings.AddRange(lootContentReport.Warnings);
            }
            if (!lootContentReport.IsValid)
            {
                return Fail(lootContentReport.FirstError, out issue);
            }

            // The starter map is checked only after ValidateMaps has accepted every map. A missing
            // entry, a null entry or a map whose IsValid is false all produce the same message.
            if (!config.TryGetMap(starterMapId, out ExtractionMapDefinition starterMap) || starterMap == null || !starterMap.IsValid)
            {
                return Fail($"Starter map '{starterMapId}' is missing or invalid.", out issue);
            }

            // A starter map needs at least one loot table. For other maps, ValidateMaps accepts a
            // null LootTableIds list, so this stricter rule applies to the starter map alone.
            if (starterMap.LootTableIds == null || starterMap.LootTableIds.Count == 0)
            {
                return Fail($"Starter map '{starterMapId}' must reference at least one loot table.", out issue);
            }

            if (!ValidateExtractionPoints(config, mapIds, itemIds, out issue))
            {
                return false;
            }

            if (!ValidateLocks(config, mapIds, itemIds, out issue))
            {
                return false;
            }

            if (!ValidateLevers(config, mapIds, out issue))
            {
                return false;
            }

            // TryGetMapExtractionPoints fills the list passed in. Only its return value is used
            // here to decide whether the starter map has any point. The check runs after
            // ValidateExtractionPoints, so the points it finds have already passed their own
            // rules.
            List<ExtractionPointDefinition> starterPoints = new List<ExtractionPointDefinition>();
            if (!config.TryGetMapExtractionPoints(starterMapId, starterPoints))
            {
                return Fail($"Starter map '{starterMapId}' must have at least one extraction point.", out issue);
            }

            if (!ValidateSafes(config, mapIds, lootTableIds, itemIds, out issue))
            {
                return false;
            }

            if (!ValidateHostileExplorerEncounters(config, mapIds, lootTableIds, out issue))
            {
                return false;
            }

            if (!ValidateMerchantOffers(config, itemIds, out issue))
            {
                return false;
            }

            if (!ValidateMerchantRotation(config, out issue))
            {
                return false;
            }

            if (!ValidateWeaponGrowth(config, itemIds, out issue))
            {
                return false;
            }

            // Blueprint ids are gathered before crafting recipes are checked. This lets
            // RequiredBlueprintId be tested against the finished set.
            HashSet<string> blueprintIds = new HashSet<string>();
            if (!ValidateBlueprints(config, itemIds, blueprintIds, out issue))
            {
                return false;
            }

            if (!ValidateCraftingRecipes(config, itemIds, blueprintIds, out issue))
            {
                return false;
            }

            if (!ValidateFacilities(config, itemIds, out issue))
            {
                return false;
            }

            if (!ValidateMedicalTreatments(config, itemIds, out issue))
            {
                return false;
            }

            if (!ValidateMetaExchanges(config, itemIds, out issue))
            {
                return false;
            }

            if (!ValidateEncumbranceTiers(config, out issue))
            {
                return false;
            }

            if (!ValidateDifficultyValues(config, out issue))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks each item in list order and records its id in itemIds, which the caller then
        /// shares with the later checks. The checks run in a fixed sequence, so an item with
        /// several problems reports the first one it hits. The duplicate test comes last: a second
        /// item that reuses an id but is also malformed reports the malformed field, not the
        /// duplicate.
        /// </summary>
        private static bool ValidateItems(ExtractionPlayableConfig config, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.ItemDefinitions == null)
            {
                return Fail("Item definitions list is null.", out issue);
            }

            foreach (ExtractionItemDefinition item in config.ItemDefinitions)
            {
                if (item == null)
                {
                    return Fail("Item definition is null.", out issue);
                }

                // Width, height and MaxStack must all be at least 1. An item of width 0 or
                // MaxStack 0 is rejected with the generic invalid message.
                if (IsBlank(item.DefinitionId) || item.Width <= 0 || item.Height <= 0 || item.MaxStack <= 0)
                {
                    return Fail($"Item definition '{item.DefinitionId}' is invalid.", out issue);
                }

                // -1 is the lowest allowed MaxDurability. So -1 and 0 both pass here, and -2
                // fails. Items consumed by durability are held to a stricter rule further down.
                if (item.MaxDurability < -1)
                {
                    return Fail($"物品“{item.DefinitionId}”的最大耐久不能小于 -1。", out issue);
                }

                if (item.Value < 0)
                {
                    return Fail($"Item definition '{item.DefinitionId}' has a negative Value.", out issue);
                }

                if (item.Weight < 0)
                {
                    return Fail($"Item definition '{item.DefinitionId}' has a negative Weight.", out issue);
                }

                // Enum.IsDefined rejects integer values that were serialized into the enum field
                // but have no named member. For example, a rarity cast from an out-of-range number
                // fails here.
                if (!System.Enum.IsDefined(typeof(ExtractionItemRarity), item.Rarity))
                {
                    return Fail($"Item definition '{item.DefinitionId}' has an undefined Rarity.", out issue);
                }

                // Display metadata should reference a lookup key and a resource file, not carry raw presentation text.
                if (item.DisplayNameKey != null && IsBlank(item.DisplayNameKey))
                {
                    return Fail($"Item definition '{item.DefinitionId}' has a blank DisplayNameKey.", out issue);
                }

                if (item.IconKey != null && IsBlank(item.IconKey))
                {
                    return Fail($"Item definition '{item.DefinitionId}' has a blank IconKey.", out issue);
                }

                // The policy comes from ExtractionItemActionPolicyService rather than straight
                // from the item. A null policy, or one whose slot or consumption enum is
                // undefined, fails before any flag on it is read.
                ExtractionItemActionPolicy policy = ExtractionItemActionPolicyService.GetPolicy(item);
                if (policy == null || !System.Enum.IsDefined(typeof(ExtractionEquipmentSlotType), policy.EquipmentSlotType)
                    || !System.Enum.IsDefined(typeof(ExtractionItemConsumptionType), policy.ConsumptionType))
                {
                    return Fail($"物品“{item.DefinitionId}”的动作策略包含未知枚举值。", out issue);
                }

                // A tool consumed by durability must list at least one compatible target id.
                // ValidateLocks later checks that each of those ids names a defined lock.
                if (policy.ConsumptionType == ExtractionItemConsumptionType.DeductsDurability)
                {
                    if (item.CompatibleTargetIds == null || item.CompatibleTargetIds.Count == 0)
                    {
                        return Fail($"耐久工具“{item.DefinitionId}”必须配置至少一个兼容目标。", out issue);
                    }
                }

                // An equippable item needs both a real slot, not None, and a non-blank effect
                // adapter id. Missing either one fails with the same message.
                if (policy.CanEquip)
                {
                    if (policy.EquipmentSlotType == ExtractionEquipmentSlotType.None || IsBlank(policy.EffectAdapterId))
                    {
                        return Fail($"可装备物品“{item.DefinitionId}”必须配置装备位类型和效果适配器。", out issue);
                    }
                }

                if (policy.CanUse)
                {
                    if (IsBlank(policy.UseActionId) || policy.ConsumptionType == ExtractionItemConsumptionType.None)
                    {
                        return Fail($"可使用物品“{item.DefinitionId}”必须配置使用行为和消耗方式。", out issue);
                    }
                }

                // Together with the -1 floor above, this means durability-consumed items need
                // MaxDurability of 1 or more. Other items may use -1 or 0.
                if (policy.ConsumptionType == ExtractionItemConsumptionType.DeductsDurability && item.MaxDurability <= 0)
                {
                    return Fail($"按耐久消耗的物品“{item.DefinitionId}”必须配置正数最大耐久。", out issue);
                }

                if (!itemIds.Add(item.DefinitionId))
                {
                    return Fail($"Duplicate item definition id '{item.DefinitionId}'.", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// Fills lootTableIds as tables are accepted. Every entry must name an item already in
        /// itemIds, and every table needs at least one entry with positive weight and quantity.
        /// </summary>
        private static bool ValidateLootTables(ExtractionPlayableConfig config, HashSet<string> itemIds, HashSet<string> lootTableIds, out string issue)
        {
            issue = null;
            if (config.LootTables == null)
            {
                return Fail("Loot table list is null.", out issue);
            }

            foreach (ExtractionLootTableDefinition lootTable in config.LootTables)
            {
                if (lootTable == null)
                {
                    return Fail("Loot table is null.", out issue);
                }

                if (IsBlank(lootTable.TableId))
                {
                    return Fail("Loot table id is empty.", out issue);
                }

                // The id is added before the entries are checked. A duplicate id is therefore
                // reported even when the second table's entries are also broken.
                if (!lootTableIds.Add(lootTable.TableId))
                {
                    return Fail($"Duplicate loot table id '{lootTable.TableId}'.", out issue);
                }

                if (lootTable.Entries == null || lootTable.Entries.Count == 0)
                {
                    return Fail($"Loot table '{lootTable.TableId}' has no entries.", out issue);
                }

                foreach (ExtractionLootTableEntry entry in lootTable.Entries)
                {
                    // Weight and Quantity must both be at least 1. A null entry or a blank item id
                    // gives the same invalid-entry message, not a missing-item message.
                    if (entry == null || IsBlank(entry.DefinitionId) || entry.Weight <= 0 || entry.Quantity <= 0)
                    {
                        return Fail($"Loot table '{lootTable.TableId}' has an invalid entry.", out issue);
                    }

                    if (!itemIds.Contains(entry.DefinitionId))
                    {
                        return Fail($"Loot table '{lootTable.TableId}' references missing item '{entry.DefinitionId}'.", out issue);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Rejects a null or empty map list outright, so there is always at least one map id for
        /// later checks. Each map needs a non-blank id and room name and a positive duration. Map
        /// ids must be unique across the list.
        /// </summary>
        private static bool ValidateMaps(ExtractionPlayableConfig config, HashSet<string> lootTableIds, HashSet<string> mapIds, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.Maps == null || config.Maps.Count == 0)
            {
                return Fail("Map list is empty.", out issue);
            }

            foreach (ExtractionMapDefinition map in config.Maps)
            {
                if (map == null || IsBlank(map.MapId) || IsBlank(map.RaidRoomName) || map.DurationSeconds <= 0)
                {
                    return Fail("Map definition is null or invalid.", out issue);
                }

                if (!mapIds.Add(map.MapId))
                {
                    return Fail($"Duplicate map id '{map.MapId}'.", out issue);
                }

                // The hazard rates are checked only when HazardEnabled is set. A disabled hazard
                // may keep zero or negative values.
                if (map.HazardEnabled && (map.HazardRiseRate <= 0f || map.HazardDamagePerSecond <= 0f))
                {
                    return Fail($"Map '{map.MapId}' enables a hazard with a non-positive rise rate or damage.", out issue);
                }

                if (map.LootTableIds != null)
                {
                    // Each listed loot table id must be non-blank and must already exist in
                    // lootTableIds.
                    foreach (string lootTableId in map.LootTableIds)
                    {
                        if (IsBlank(lootTableId))
                        {
                            return Fail($"Map '{map.MapId}' references an empty loot table id.", out issue);
                        }

                        if (!lootTableIds.Contains(lootTableId))
                        {
                            return Fail($"Map '{map.MapId}' references missing loot table '{lootTableId}'.", out issue);
                        }
                    }

                    if (map.UnlockCosts != null)
                    {
                        // Each unlock cost needs a non-blank item id that exists in itemIds and a
                        // quantity of at least 1.
                        foreach (ExtractionItemCost unlockCost in map.UnlockCosts)
                        {
                            if (unlockCost == null || IsBlank(unlockCost.ItemDefinitionId) || unlockCost.Quantity <= 0)
                            {
                                return Fail($"Map '{map.MapId}' has an invalid unlock cost.", out issue);
                            }

                            if (!itemIds.Contains(unlockCost.ItemDefinitionId))
                            {
                                return Fail($"Map '{map.MapId}' references missing unlock cost item '{unlockCost.ItemDefinitionId}'.", out issue);
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Point ids only need to be unique within a map. The composite key "mapId|pointId" lets
        /// two maps each have a point with the same id, while a repeat on one map fails.
        /// </summary>
        private static bool ValidateExtractionPoints(ExtractionPlayableConfig config, HashSet<string> mapIds, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.ExtractionPoints == null)
            {
                return Fail("Extraction point list is null.", out issue);
            }

            HashSet<string> pointKeys = new HashSet<string>();
            foreach (ExtractionPointDefinition point in config.ExtractionPoints)
            {
                if (point == null || !point.IsValid || IsBlank(point.PointId))
                {
                    return Fail("Extraction point is null or invalid.", out issue);
                }

                // A null map id is treated as empty. An empty id skips the map existence check
                // below, but an id made only of whitespace is rejected just before that check.
                string mapId = point.MapId ?? string.Empty;
                if (IsWhitespaceOnly(mapId))
                {
                    return Fail($"Extraction point '{point.PointId}' references an empty map id.", out issue);
                }

                if (!string.IsNullOrEmpty(mapId) && !mapIds.Contains(mapId))
                {
                    return Fail($"Extraction point '{point.PointId}' references missing map '{mapId}'.", out issue);
                }

                // RequiredItemDefinitionId follows the same pattern. Null or empty means no item
                // requirement, whitespace fails, and any other value must be a defined item.
                if (IsWhitespaceOnly(point.RequiredItemDefinitionId))
                {
                    return Fail($"Extraction point '{point.PointId}' references an empty item id.", out issue);
                }

                if (!string.IsNullOrEmpty(point.RequiredItemDefinitionId) && !itemIds.Contains(point.RequiredItemDefinitionId))
                {
                    return Fail($"Extraction point '{point.PointId}' references missing item '{point.RequiredItemDefinitionId}'.", out issue);
                }

                if (!pointKeys.Add($"{mapId}|{point.PointId}"))
                {
                    return Fail($"Duplicate extraction point id '{point.PointId}' for map '{mapId}'.", out issue);
                }

                // A point counts as conditional if any gate is set: opening time above 0, a
                // required item, a raid flag, a gate count or an item quantity. For example,
                // OpenAtElapsedSeconds of 120 makes the point conditional.
                bool conditional = point.OpenAtElapsedSeconds > 0
                    || !string.IsNullOrEmpty(point.RequiredItemDefinitionId)
                    || !string.IsNullOrEmpty(point.RequiredRaidFlagId)
                    || point.RequiredGateCount > 0
                    || point.RequiredItemQuantity > 0;
                // Exactly one of DefaultOpen and conditional must hold. A default-open point with
                // a timer fails here, and a closed point with no condition fails on the next
                // check.
                if (point.DefaultOpen && conditional)
                {
                    return Fail($"撤离点“{point.PointId}”已设为常开，不能再配置时间、物品或旗标条件。", out issue);
                }

                if (!point.DefaultOpen && !conditional)
                {
                    return Fail($"非默认开放撤离点“{point.PointId}”必须至少配置时间、物品或旗标条件。", out issue);
                }
            }

            return true;
        }


        /// <summary>
        /// Uses the map ids and item ids gathered earlier. It also scans config.ItemDefinitions
        /// directly, which ValidateItems has already confirmed is non-null. Lock ids are unique per
        /// map through the same "mapId|lockId" key used for extraction points.
        /// </summary>
        private static bool ValidateLocks(ExtractionPlayableConfig config, HashSet<string> mapIds, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.LockDefinitions == null)
            {
                return Fail("锁定义列表不能为空。", out issue);
            }

            HashSet<string> lockKeys = new HashSet<string>();
            foreach (ExtractionLockDefinition definition in config.LockDefinitions)
            {
                if (definition == null || IsBlank(definition.LockId) || IsBlank(definition.MapId))
                {
                    return Fail("锁定义为空或缺少稳定 ID/地图 ID。", out issue);
                }

                if (!mapIds.Contains(definition.MapId))
                {
                    return Fail($"锁“{definition.LockId}”引用了不存在的地图“{definition.MapId}”。", out issue);
                }

                if (!lockKeys.Add($"{definition.MapId}|{definition.LockId}"))
                {
                    return Fail($"地图“{definition.MapId}”中的锁 ID“{definition.LockId}”重复。", out issue);
                }

                if (definition.CompatibleKeyDefinitionIds == null || definition.CompatibleKeyDefinitionIds.Count == 0)
                {
                    return Fail($"锁“{definition.LockId}”必须配置至少一个兼容钥匙。", out issue);
                }

                // Each compatible key must be a defined item with MaxDurability of 1 or more. A
                // key with unlimited durability (-1) or 0 fails here.
                foreach (string keyId in definition.CompatibleKeyDefinitionIds)
                {
                    if (!itemIds.Contains(keyId))
                    {
                        return Fail($"锁“{definition.LockId}”引用了不存在的钥匙“{keyId}”。", out issue);
                    }

                    ExtractionItemDefinition key;
                    // TryGetItemDefinition returns the first item with this id. Duplicates were
                    // already rejected, so that item is the only match.
                    if (!TryGetItemDefinition(config, keyId, out key) || key.MaxDurability <= 0)
                    {
                        return Fail($"锁“{definition.LockId}”的兼容物品“{keyId}”没有合法耐久。", out issue);
                    }
                }
            }

            // This is the reverse check. Every compatible target id on every item must match the
            // LockId of some lock. The match ignores the lock's map, so a target is satisfied by a
            // lock with that id on any map.
            foreach (ExtractionItemDefinition item in config.ItemDefinitions)
            {
                if (item?.CompatibleTargetIds != null)
                {
                    foreach (string targetId in item.CompatibleTargetIds)
                    {
                        bool found = false;
                        foreach (ExtractionLockDefinition lockDef in config.LockDefinitions)
                        {
                            if (lockDef != null && lockDef.LockId == targetId)
                            {
                                found = true;
                            }
                        }

                        if (!found)
                        {
                            return Fail($"耐久工具“{item.DefinitionId}”引用了不存在的兼容目标“{targetId}”。", out issue);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Lever ids are unique per map through the "mapId|leverId" key. Each lever's map must
        /// exist. A lever whose own gate configuration is not valid is then checked under the
        /// legacy rules instead of failing at once.
        /// </summary>
        private static bool ValidateLevers(ExtractionPlayableConfig config, HashSet<string> mapIds, out string issue)
        {
            issue = null;
            if (config.LeverDefinitions == null)
            {
                return Fail("拉闸定义列表不能为空。", out issue);
            }

            HashSet<string> keys = new HashSet<string>();
            foreach (ExtractionLeverDefinition lever in config.LeverDefinitions)
            {
                if (lever == null || IsBlank(lever.LeverId) || IsBlank(lever.MapId))
                {
                    return Fail("拉闸定义为空或缺少稳定 ID/地图 ID。", out issue);
                }

                if (!mapIds.Contains(lever.MapId))
                {
                    return Fail($"拉闸“{lever.LeverId}”引用了不存在的地图“{lever.MapId}”。", out issue);
                }

                if (!keys.Add($"{lever.MapId}|{lever.LeverId}"))
                {
                    return Fail($"地图“{lever.MapId}”中的拉闸 ID“{lever.LeverId}”重复。", out issue);
                }

                // The && short-circuits, so ValidateLegacyLever runs only for levers that fail
                // IsGateConfigurationValid. When it runs and fails, its message is left in issue.
                if (!lever.IsGateConfigurationValid
                    && !ValidateLegacyLever(config, lever, out issue))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies the legacy lever rules. It needs a display name, a description and at least one
        /// effect. Each effect must have a defined type and a target or amount that fits that type.
        /// </summary>
        private static bool ValidateLegacyLever(ExtractionPlayableConfig config, ExtractionLeverDefinition lever, out string issue)
        {
            issue = null;
            if (IsBlank(lever.DisplayName) || IsBlank(lever.Description))
            {
                return Fail($"闸点“{lever.LeverId}”的模式或旧版名称/说明配置无效。", out issue);
            }

            if (lever.Effects == null || lever.Effects.Count == 0)
            {
                return Fail($"旧版拉闸“{lever.LeverId}”至少需要一个效果。", out issue);
            }

            foreach (ExtractionLeverEffectDefinition effect in lever.Effects)
            {
                if (effect == null || !System.Enum.IsDefined(typeof(ExtractionLeverEffectType), effect.EffectType))
                {
                    return Fail($"旧版拉闸“{lever.LeverId}”包含未知效果。", out issue);
                }

                // Hazard and raid-duration adjustments need an amount of at least 1. Effect types
                // not named in these branches, apart from the checks below, are accepted once
                // their type is defined.
                if ((effect.EffectType == ExtractionLeverEffectType.AdjustHazard || effect.EffectType == ExtractionLeverEffectType.AdjustRaidDuration) && effect.Amount <= 0)
                {
                    return Fail($"旧版拉闸“{lever.LeverId}”的数值效果必须大于 0。", out issue);
                }

                // An extraction-duration effect must have a positive amount and a target point
                // that TryGetExtractionPoint finds on the lever's own map. Either failure reports
                // the missing-point message.
                if (effect.EffectType == ExtractionLeverEffectType.AdjustExtractionDuration
                    && (effect.Amount <= 0 || !config.TryGetExtractionPoint(effect.TargetId, lever.MapId, out _)))
                {
                    return Fail($"旧版拉闸“{lever.LeverId}”引用了不存在的撤离点“{effect.TargetId}”。", out issue);
                }

                // A loot bonus target must match the BonusGroupId of at least one container spawn.
                if (effect.EffectType == ExtractionLeverEffectType.ActivateLootBonus)
                {
                    bool found = false;
                    foreach (ExtractionContainerSpawnDefinition spawn in config.ContainerSpawns)
                    {
                        if (spawn != null && spawn.BonusGroupId == effect.TargetId)
                        {
                            found = true;
                        }
                    }

                    if (!found)
                    {
                        return Fail($"旧版拉闸“{lever.LeverId}”引用了不存在的奖励容器组“{effect.TargetId}”。", out issue);
                    }
                }

                if (effect.EffectType == ExtractionLeverEffectType.SetFlag && IsBlank(effect.TargetId))
                {
                    return Fail($"旧版拉闸“{lever.LeverId}”的旗标 ID 不能为空。", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// Safe ids are unique across all maps, unlike extraction points, locks and levers, which
        /// are keyed per map. Each safe must point to an existing map and loot table.
        /// </summary>
        private static bool ValidateSafes(ExtractionPlayableConfig config, HashSet<string> mapIds, HashSet<string> lootTableIds, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.SafeDefinitions == null)
            {
                return Fail("Safe definition list is null.", out issue);
            }

            HashSet<string> safeIds = new HashSet<string>();
            foreach (ExtractionSafeDefinition safe in config.SafeDefinitions)
            {
                if (safe == null || IsBlank(safe.SafeId) || IsBlank(safe.MapId) || IsBlank(safe.LootTableId))
                {
                    return Fail("Safe definition is null or invalid.", out issue);
                }

                if (!safeIds.Add(safe.SafeId))
                {
                    return Fail($"Duplicate safe id '{safe.SafeId}'.", out issue);
                }

                if (!mapIds.Contains(safe.MapId))
                {
                    return Fail($"Safe '{safe.SafeId}' references missing map '{safe.MapId}'.", out issue);
                }

                if (!lootTableIds.Contains(safe.LootTableId))
                {
                    return Fail($"Safe '{safe.SafeId}' references missing loot table '{safe.LootTableId}'.", out issue);
                }

                // A whitespace-only key id is always rejected. A null or empty key id only matters
                // when RequiresKey is set. In that case Contains fails, because itemIds never
                // holds a blank id.
                if (IsWhitespaceOnly(safe.RequiredKeyItemDefinitionId))
                {
                    return Fail($"Safe '{safe.SafeId}' references an empty key item id.", out issue);
                }

                if (safe.RequiresKey && !itemIds.Contains(safe.RequiredKeyItemDefinitionId))
                {
                    return Fail($"Safe '{safe.SafeId}' references missing key item '{safe.RequiredKeyItemDefinitionId}'.", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// Each encounter needs non-blank ids and actor key, MinThreatLevel of 0 or more and Weight
        /// of at least 1. Encounter ids must be unique, and the map and loot table must already be
        /// defined.
        /// </summary>
        private static bool ValidateHostileExplorerEncounters(ExtractionPlayableConfig config, HashSet<string> mapIds, HashSet<string> lootTableIds, out string issue)
        {
            issue = null;
            if (config.HostileExplorerEncounters == null)
            {
                return Fail("Hostile explorer encounter list is null.", out issue);
            }

            HashSet<string> encounterIds = new HashSet<string>();
            foreach (ExtractionHostileExplorerDefinition encounter in config.HostileExplorerEncounters)
            {
                if (encounter == null || IsBlank(encounter.EncounterId) || IsBlank(encounter.MapId) || IsBlank(encounter.ActorKey)
                    || IsBlank(encounter.LootTableId) || encounter.MinThreatLevel < 0 || encounter.Weight <= 0)
                {
                    return Fail("Hostile explorer encounter is null or invalid.", out issue);
                }

                if (!encounterIds.Add(encounter.EncounterId))
                {
                    return Fail($"Duplicate hostile explorer encounter id '{encounter.EncounterId}'.", out issue);
                }

                if (!mapIds.Contains(encounter.MapId))
                {
                    return Fail($"Hostile explorer encounter '{encounter.EncounterId}' references missing map '{encounter.MapId}'.", out issue);
                }

                if (!lootTableIds.Contains(encounter.LootTableId))
                {
                    return Fail($"Hostile explorer encounter '{encounter.EncounterId}' references missing loot table '{encounter.LootTableId}'.", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// Checks shape, uniqueness and item references for each merchant offer. It then checks
        /// each offer against sell-back arbitrage using item values.
        /// </summary>
        private static bool ValidateMerchantOffers(ExtractionPlayableConfig config, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.MerchantOfferDefinitions == null)
            {
                return Fail("Merchant offer list is null.", out issue);
            }

            HashSet<string> offerIds = new HashSet<string>();
            foreach (ExtractionMerchantOfferDefinition offer in config.MerchantOfferDefinitions)
            {
                // The price item may be blank only when PriceResourceId is exactly "BloodSample".
                // Quantity, price quantity, initial stock, selection weight and required merchant
                // level must all be at least 1.
                if (offer == null || IsBlank(offer.OfferId) || IsBlank(offer.ItemDefinitionId)
                    || offer.Quantity <= 0 || (IsBlank(offer.PriceItemDefinitionId) && offer.PriceResourceId != "BloodSample")
                    || offer.PriceQuantity <= 0 || offer.InitialStock <= 0 || offer.SelectionWeight <= 0
                    || offer.RequiredMerchantLevel <= 0)
                {
                    return Fail("Merchant offer is null or invalid.", out issue);
                }

                if (!offerIds.Add(offer.OfferId))
                {
                    return Fail($"Duplicate merchant offer id '{offer.OfferId}'.", out issue);
                }

                if (!itemIds.Contains(offer.ItemDefinitionId))
                {
                    return Fail($"Merchant offer '{offer.OfferId}' references missing item '{offer.ItemDefinitionId}'.", out issue);
                }

                if (!string.IsNullOrEmpty(offer.PriceItemDefinitionId) && !itemIds.Contains(offer.PriceItemDefinitionId))
                {
                    return Fail($"Merchant offer '{offer.OfferId}' references missing price item '{offer.PriceItemDefinitionId}'.", out issue);
                }

                // A non-empty PriceResourceId may only be "BloodSample". Null or empty means the
                // price is paid in the price item alone.
                if (!string.IsNullOrEmpty(offer.PriceResourceId) && offer.PriceResourceId != "BloodSample")
                {
                    return Fail($"商店商品“{offer.OfferId}”只能使用共享资源 BloodSample。", out issue);
                }

                if (IsWhitespaceOnly(offer.RequiredSharedUnlockId))
                {
                    return Fail($"Merchant offer '{offer.OfferId}' has invalid shared unlock requirement.", out issue);
                }

                // A shared unlock id, when present, needs a level of 1 or more. Null or empty
                // means no unlock requirement. The same pattern repeats for crafting recipes and
                // medical treatments.
                if (!string.IsNullOrEmpty(offer.RequiredSharedUnlockId) && offer.RequiredSharedUnlockLevel <= 0)
                {
                    return Fail($"Merchant offer '{offer.OfferId}' has invalid shared unlock requirement.", out issue);
                }

                if (IsWhitespaceOnly(offer.RequiredSharedTalentId))
                {
                    return Fail($"Merchant offer '{offer.OfferId}' has invalid shared talent requirement.", out issue);
                }

                if (!ValidateOfferAgainstSellback(config, offer, out issue))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// When neither pools nor slots are configured, rotation is off and the check passes.
        /// Configuring only one of them is an error. With both present, the rotation settings must
        /// allow a refresh cost of at least 1 and have no negative duration or increment.
        /// </summary>
        private static bool ValidateMerchantRotation(ExtractionPlayableConfig config, out string issue)
        {
            issue = null;
            bool hasRotation = (config.MerchantOfferPools?.Count ?? 0) > 0 || (config.MerchantSlots?.Count ?? 0) > 0;
            if (!hasRotation)
            {
                return true;
            }

            if (config.MerchantOfferPools == null || config.MerchantSlots == null
                || config.MerchantOfferPools.Count == 0 || config.MerchantSlots.Count == 0)
            {
                return Fail("商店轮换必须同时配置商品池和展示槽。", out issue);
            }

            if (config.MerchantRotation == null || config.MerchantRotation.MinimumValidRaidGameplaySeconds < 0
                || config.MerchantRotation.BasePaidRefreshCost <= 0 || config.MerchantRotation.PaidRefreshCostIncrement < 0)
            {
                return Fail("商店轮换时长或付费刷新价格配置无效。", out issue);
            }

            HashSet<string> offerIds = new HashSet<string>();
            // Collects the ids of every non-null offer. ValidateMerchantOffers ran earlier, so the
            // list is non-null and its ids are non-blank and unique.
            foreach (ExtractionMerchantOfferDefinition offer in config.MerchantOfferDefinitions)
            {
                if (offer != null) offerIds.Add(offer.OfferId);
            }

            HashSet<string> poolIds = new HashSet<string>();
            foreach (ExtractionMerchantOfferPoolDefinition pool in config.MerchantOfferPools)
            {
                if (pool == null || IsBlank(pool.PoolId) || pool.OfferIds == null || pool.OfferIds.Count == 0)
                {
                    return Fail("商店商品池为空或缺少稳定 ID。", out issue);
                }

                if (!poolIds.Add(pool.PoolId))
                {
                    return Fail($"商店商品池“{pool.PoolId}”重复。", out issue);
                }

                foreach (string offerId in pool.OfferIds)
                {
                    if (!offerIds.Contains(offerId))
                    {
                        return Fail($"商品池“{pool.PoolId}”引用了不存在的商品“{offerId}”。", out issue);
                    }

                    // Find is a linear scan of the offer list for each pool entry. Every offer
                    // placed in a pool must report UsesSharedBloodSample, so rotating offers are
                    // priced only in the shared resource.
                    ExtractionMerchantOfferDefinition offer = config.MerchantOfferDefinitions.Find(candidate => candidate != null && candidate.OfferId == offerId);
                    if (offer == null || !offer.UsesSharedBloodSample)
                    {
                        return Fail($"轮换商品“{offerId}”必须直接使用 BloodSample。", out issue);
                    }
                }
            }

            HashSet<string> slotIds = new HashSet<string>();
            foreach (ExtractionMerchantSlotDefinition slot in config.MerchantSlots)
            {
                // Each slot needs its own unique id and must name a pool that was accepted above.
                if (slot == null || IsBlank(slot.SlotId) || IsBlank(slot.PoolId))
                {
                    return Fail("商店展示槽为空或缺少商品池。", out issue);
                }

                if (!slotIds.Add(slot.SlotId))
                {
                    return Fail($"商店展示槽“{slot.SlotId}”重复。", out issue);
                }

                if (!poolIds.Contains(slot.PoolId))
                {
                    return Fail($"商店展示槽“{slot.SlotId}”引用了不存在的商品池“{slot.PoolId}”。", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// A null growth list means weapon growth is not configured, so the check passes. When
        /// present, each entry must name a defined item that can be equipped in the Weapon slot,
        /// and each weapon may have only one entry.
        /// </summary>
        private static bool ValidateWeaponGrowth(ExtractionPlayableConfig config, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.WeaponGrowthDefinitions == null)
            {
                return true;
            }

            HashSet<string> definitionIds = new HashSet<string>();
            foreach (ExtractionWeaponGrowthDefinition growth in config.WeaponGrowthDefinitions)
            {
                if (growth == null || IsBlank(growth.ItemDefinitionId) || !itemIds.Contains(growth.ItemDefinitionId))
                {
                    return Fail("武器成长配置为空或引用了不存在的物品。", out issue);
                }

                if (!definitionIds.Add(growth.ItemDefinitionId))
                {
                    return Fail($"武器“{growth.ItemDefinitionId}”存在重复成长配置。", out issue);
                }

                ExtractionItemDefinition item;
                // The slot is read from item.ActionPolicy directly, while CanEquip comes from the
                // policy service.
                if (!TryGetItemDefinition(config, growth.ItemDefinitionId, out item)
                    || !ExtractionItemActionPolicyService.CanEquip(item)
                    || item.ActionPolicy.EquipmentSlotType != ExtractionEquipmentSlotType.Weapon)
                {
                    return Fail($"成长配置“{growth.ItemDefinitionId}”必须引用可装备武器。", out issue);
                }

                // With ||, the forge steps are checked only when the enhancement steps pass. The
                // issue message then comes from whichever list failed first.
                if (!ValidateGrowthSteps(growth.EnhancementSteps, itemIds, out issue)
                    || !ValidateGrowthSteps(growth.ForgeSteps, itemIds, out issue))
                {
                    return false;
                }

                // The affix list may be empty but not null. Affix ids must be unique within one
                // weapon, and each affix needs a non-empty list of valid costs.
                HashSet<string> affixIds = new HashSet<string>();
                if (growth.Affixes == null)
                {
                    return Fail("武器词条列表不能为空。", out issue);
                }

                foreach (ExtractionWeaponAffixDefinition affix in growth.Affixes)
                {
                    if (affix == null || IsBlank(affix.AffixId) || !affixIds.Add(affix.AffixId)
                        || !ValidateCosts(affix.Costs, itemIds))
                    {
                        return Fail($"武器“{growth.ItemDefinitionId}”包含无效词条或材料。", out issue);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Step levels must count up from 1 with no gaps, in list order. For example, [1, 2, 3]
        /// passes, while [1, 3] fails on its second step because 2 was expected. An empty list
        /// passes, and a null list fails.
        /// </summary>
        private static bool ValidateGrowthSteps(List<ExtractionWeaponGrowthStepDefinition> steps, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (steps == null)
            {
                return Fail("武器成长步骤列表不能为空。", out issue);
            }

            int expected = 1;
            foreach (ExtractionWeaponGrowthStepDefinition step in steps)
            {
                if (step == null || step.TargetLevel != expected || !ValidateCosts(step.Costs, itemIds))
                {
                    return Fail("武器成长等级必须从 1 连续递增，且每级需要合法材料。", out issue);
                }

                expected++;
            }

            return true;
        }

        /// <summary>
        /// Returns only true or false and sets no message, so callers supply their own. A null or
        /// empty cost list counts as invalid. So does any cost with a quantity of 0 or below, or an
        /// item id outside itemIds; a null id also fails because the set holds none.
        /// </summary>
        private static bool ValidateCosts(List<ExtractionItemCost> costs, HashSet<string> itemIds)
        {
            if (costs == null || costs.Count == 0)
            {
                return false;
            }

            foreach (ExtractionItemCost cost in costs)
            {
                if (cost == null || cost.Quantity <= 0 || !itemIds.Contains(cost.ItemDefinitionId))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Compares what the bought items would sell back for with what was paid. The sell-back
        /// value is half the item Value times quantity, truncated to int. Example: Value 10 and
        /// Quantity 3 give 15. A price item worth 4 at PriceQuantity 3 gives 12, and since 15 &gt;=
        /// 12 the offer fails.
        /// </summary>
        private static bool ValidateOfferAgainstSellback(ExtractionPlayableConfig config, ExtractionMerchantOfferDefinition offer, out string issue)
        {
            issue = null;
            if (!TryGetItemDefinition(config, offer.ItemDefinitionId, out ExtractionItemDefinition purchasedItem))
            {
                // The missing item is already flagged by the referential check; nothing more to compare.
                return true;
            }

            // The float product is truncated toward zero. For example, Value 1 and Quantity 1 give
            // 0.5, which becomes 0, so the offer passes on the next check.
            int purchasedSellbackGain = (int)(purchasedItem.Value * offer.Quantity * 0.5f);
            if (purchasedSellbackGain <= 0)
            {
                return true;
            }

            long priceValue;
            // For BloodSample offers the raw PriceQuantity is the price value, with no item Value
            // applied. A gain of 5 against a price of 5 therefore fails.
            if (offer.UsesSharedBloodSample)
            {
                priceValue = offer.PriceQuantity;
            }
            else if (TryGetItemDefinition(config, offer.PriceItemDefinitionId, out ExtractionItemDefinition priceItem))
            {
                // The Value is widened to long before multiplying, so a large value times quantity
                // is computed in 64 bits.
                priceValue = (long)priceItem.Value * offer.PriceQuantity;
            }
            else
            {
                // Missing cost item is flagged by the referential check.
                return true;
            }

            if (purchasedSellbackGain >= priceValue)
            {
                return Fail($"Merchant offer '{offer.OfferId}' enables sell-back arbitrage: " +
                    $"sell-back gain {purchasedSellbackGain} >= purchase cost value {priceValue}.", out issue);
            }

            return true;
        }

        /// <summary>
        /// Linear scan that returns the first non-null item whose id matches. Returns false with
        /// null when the list is null or has no match.
        /// </summary>
        private static bool TryGetItemDefinition(ExtractionPlayableConfig config, string definitionId, out ExtractionItemDefinition definition)
        {
            definition = null;
            if (config.ItemDefinitions == null)
            {
                return false;
            }

            foreach (ExtractionItemDefinition candidate in config.ItemDefinitions)
            {
                if (candidate != null && candidate.DefinitionId == definitionId)
                {
                    definition = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Must run after ValidateBlueprints, because RequiredBlueprintId is looked up in the
        /// blueprintIds set that method fills. Each recipe needs positive output quantity and
        /// crafting level and at least one ingredient.
        /// </summary>
        private static bool ValidateCraftingRecipes(ExtractionPlayableConfig config, HashSet<string> itemIds, HashSet<string> blueprintIds, out string issue)
        {
            issue = null;
            if (config.CraftingRecipeDefinitions == null)
            {
                return Fail("Crafting recipe list is null.", out issue);
            }

            HashSet<string> recipeIds = new HashSet<string>();
            foreach (ExtractionCraftingRecipeDefinition recipe in config.CraftingRecipeDefinitions)
            {
                if (recipe == null || IsBlank(recipe.RecipeId) || IsBlank(recipe.OutputItemDefinitionId)
                    || recipe.OutputQuantity <= 0 || recipe.RequiredCraftingLevel <= 0
                    || recipe.Ingredients == null || recipe.Ingredients.Count == 0)
                {
                    return Fail("Crafting recipe is null or invalid.", out issue);
                }

                if (!recipeIds.Add(recipe.RecipeId))
                {
                    return Fail($"Duplicate crafting recipe id '{recipe.RecipeId}'.", out issue);
                }

                if (!itemIds.Contains(recipe.OutputItemDefinitionId))
                {
                    return Fail($"Crafting recipe '{recipe.RecipeId}' references missing output item '{recipe.OutputItemDefinitionId}'.", out issue);
                }

                if (IsWhitespaceOnly(recipe.RequiredSharedUnlockId))
                {
                    return Fail($"Crafting recipe '{recipe.RecipeId}' has invalid shared unlock requirement.", out issue);
                }

                if (!string.IsNullOrEmpty(recipe.RequiredSharedUnlockId) && recipe.RequiredSharedUnlockLevel <= 0)
                {
                    return Fail($"Crafting recipe '{recipe.RecipeId}' has invalid shared unlock requirement.", out issue);
                }

                if (IsWhitespaceOnly(recipe.RequiredSharedTalentId))
                {
                    return Fail($"Crafting recipe '{recipe.RecipeId}' has invalid shared talent requirement.", out issue);
                }

                // RequiredBlueprintId follows the same convention as other optional ids. Null or
                // empty means none, whitespace fails, and any other value must be a defined
                // blueprint.
                if (IsWhitespaceOnly(recipe.RequiredBlueprintId))
                {
                    return Fail($"Crafting recipe '{recipe.RecipeId}' has invalid blueprint requirement.", out issue);
                }

                if (!string.IsNullOrEmpty(recipe.RequiredBlueprintId) && !blueprintIds.Contains(recipe.RequiredBlueprintId))
                {
                    return Fail($"Crafting recipe '{recipe.RecipeId}' references missing blueprint '{recipe.RequiredBlueprintId}'.", out issue);
                }

                foreach (ExtractionCraftingIngredient ingredient in recipe.Ingredients)
                {
                    if (ingredient == null || IsBlank(ingredient.ItemDefinitionId) || ingredient.Quantity <= 0)
                    {
                        return Fail($"Crafting recipe '{recipe.RecipeId}' has an invalid ingredient.", out issue);
                    }

                    if (!itemIds.Contains(ingredient.ItemDefinitionId))
                    {
                        return Fail($"Crafting recipe '{recipe.RecipeId}' references missing ingredient item '{ingredient.ItemDefinitionId}'.", out issue);
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Facilities have no id of their own and are keyed by "type|level". For example, two
        /// definitions of the same type at level 2 fail as duplicates, while levels 1 and 2 of that
        /// type can coexist.
        /// </summary>
        private static bool ValidateFacilities(ExtractionPlayableConfig config, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.FacilityDefinitions == null)
            {
                return Fail("Facility definition list is null.", out issue);
            }

            HashSet<string> facilityLevelKeys = new HashSet<string>();
            foreach (ExtractionFacilityDefinition facility in config.FacilityDefinitions)
            {
                if (facility == null)
                {
                    return Fail("Facility definition is null.", out issue);
                }

                if (!System.Enum.IsDefined(typeof(ExtractionFacilityType), facility.FacilityType))
                {
                    return Fail($"Facility definition has an undefined facility type (level {facility.Level}).", out issue);
                }

                if (facility.Level <= 0)
                {
                    return Fail($"Facility '{facility.FacilityType}' has a non-positive level.", out issue);
                }

                if (!facilityLevelKeys.Add($"{facility.FacilityType}|{facility.Level}"))
                {
                    return Fail($"Duplicate facility definition '{facility.FacilityType}' level {facility.Level}.", out issue);
                }

                // Every facility level needs at least one effect with a non-blank EffectId.
                // Upgrade costs are optional, but when present each needs a defined item and a
                // quantity of at least 1.
                if (facility.Effects == null || facility.Effects.Count == 0)
                {
                    return Fail($"Facility '{facility.FacilityType}' level {facility.Level} has no effects.", out issue);
                }

                foreach (ExtractionFacilityEffect effect in facility.Effects)
                {
                    if (effect == null || IsBlank(effect.EffectId))
                    {
                        return Fail($"Facility '{facility.FacilityType}' level {facility.Level} has an invalid effect.", out issue);
                    }
                }

                if (facility.UpgradeCosts != null)
                {
                    foreach (ExtractionFacilityUpgradeCost cost in facility.UpgradeCosts)
                    {
                        if (cost == null || IsBlank(cost.ItemDefinitionId) || cost.Quantity <= 0)
                        {
                            return Fail($"Facility '{facility.FacilityType}' level {facility.Level} has an invalid upgrade cost.", out issue);
                        }

                        if (!itemIds.Contains(cost.ItemDefinitionId))
                        {
                            return Fail($"Facility '{facility.FacilityType}' level {facility.Level} references missing cost item '{cost.ItemDefinitionId}'.", out issue);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Each treatment needs non-blank treatment, condition and cost item ids, and a cost
        /// quantity and medical level of at least 1. Treatment ids must be unique, and the cost
        /// item must be defined.
        /// </summary>
        private static bool ValidateMedicalTreatments(ExtractionPlayableConfig config, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.MedicalTreatmentDefinitions == null)
            {
                return Fail("Medical treatment list is null.", out issue);
            }

            HashSet<string> treatmentIds = new HashSet<string>();
            foreach (ExtractionMedicalTreatmentDefinition treatment in config.MedicalTreatmentDefinitions)
            {
                if (treatment == null || IsBlank(treatment.TreatmentId) || IsBlank(treatment.ConditionId)
                    || IsBlank(treatment.CostItemDefinitionId) || treatment.CostQuantity <= 0
                    || treatment.RequiredMedicalLevel <= 0)
                {
                    return Fail("Medical treatment is null or invalid.", out issue);
                }

                if (!treatmentIds.Add(treatment.TreatmentId))
                {
                    return Fail($"Duplicate medical treatment id '{treatment.TreatmentId}'.", out issue);
                }

                if (!itemIds.Contains(treatment.CostItemDefinitionId))
                {
                    return Fail($"Medical treatment '{treatment.TreatmentId}' references missing cost item '{treatment.CostItemDefinitionId}'.", out issue);
                }

                if (IsWhitespaceOnly(treatment.RequiredSharedUnlockId))
                {
                    return Fail($"Medical treatment '{treatment.TreatmentId}' has invalid shared unlock requirement.", out issue);
                }

                if (!string.IsNullOrEmpty(treatment.RequiredSharedUnlockId) && treatment.RequiredSharedUnlockLevel <= 0)
                {
                    return Fail($"Medical treatment '{treatment.TreatmentId}' has invalid shared unlock requirement.", out issue);
                }

                if (IsWhitespaceOnly(treatment.RequiredSharedTalentId))
                {
                    return Fail($"Medical treatment '{treatment.TreatmentId}' has invalid shared talent requirement.", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// Fills blueprintIds for ValidateCraftingRecipes. Each blueprint's cost item must exist,
        /// and its cost quantity must be at least 1.
        /// </summary>
        private static bool ValidateBlueprints(ExtractionPlayableConfig config, HashSet<string> itemIds, HashSet<string> blueprintIds, out string issue)
        {
            issue = null;
            if (config.BlueprintDefinitions == null)
            {
                return Fail("Blueprint list is null.", out issue);
            }

            foreach (ExtractionBlueprintDefinition blueprint in config.BlueprintDefinitions)
            {
                if (blueprint == null || IsBlank(blueprint.BlueprintId) || IsBlank(blueprint.CostItemDefinitionId)
                    || blueprint.CostQuantity <= 0)
                {
                    return Fail("Blueprint is null or invalid.", out issue);
                }

                if (!blueprintIds.Add(blueprint.BlueprintId))
                {
                    return Fail($"Duplicate blueprint id '{blueprint.BlueprintId}'.", out issue);
                }

                if (!itemIds.Contains(blueprint.CostItemDefinitionId))
                {
                    return Fail($"Blueprint '{blueprint.BlueprintId}' references missing cost item '{blueprint.CostItemDefinitionId}'.", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// MainlineResourceName only has to be non-blank; it is not checked against itemIds. Only
        /// the extraction-side item id has to be a defined item.
        /// </summary>
        private static bool ValidateMetaExchanges(ExtractionPlayableConfig config, HashSet<string> itemIds, out string issue)
        {
            issue = null;
            if (config.MetaExchangeDefinitions == null)
            {
                return Fail("Meta exchange list is null.", out issue);
            }

            HashSet<string> exchangeIds = new HashSet<string>();
            foreach (ExtractionMetaExchangeDefinition exchange in config.MetaExchangeDefinitions)
            {
                if (exchange == null || IsBlank(exchange.ExchangeId) || IsBlank(exchange.ExtractionItemDefinitionId)
                    || exchange.ExtractionQuantity <= 0 || IsBlank(exchange.MainlineResourceName)
                    || exchange.MainlineQuantity <= 0)
                {
                    return Fail("Meta exchange is null or invalid.", out issue);
                }

                if (!exchangeIds.Add(exchange.ExchangeId))
                {
                    return Fail($"Duplicate meta exchange id '{exchange.ExchangeId}'.", out issue);
                }

                if (!itemIds.Contains(exchange.ExtractionItemDefinitionId))
                {
                    return Fail($"Meta exchange '{exchange.ExchangeId}' references missing item '{exchange.ExtractionItemDefinitionId}'.", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// A capacity of 0 is allowed, and only negative capacity fails. Tiers must each pass their
        /// own IsValid. No two tiers may share a MinLoadPercent, so each load threshold maps to one
        /// tier.
        /// </summary>
        private static bool ValidateEncumbranceTiers(ExtractionPlayableConfig config, out string issue)
        {
            issue = null;
            if (config.EncumbranceCapacity < 0)
            {
                return Fail("Encumbrance capacity must not be negative.", out issue);
            }

            if (config.EncumbranceTiers == null)
            {
                return Fail("Encumbrance tier list is null.", out issue);
            }

            HashSet<int> tierIds = new HashSet<int>();
            foreach (ExtractionEncumbranceTierDefinition tier in config.EncumbranceTiers)
            {
                if (tier == null || !tier.IsValid)
                {
                    return Fail("Encumbrance tier is null or invalid.", out issue);
                }

                if (!tierIds.Add(tier.MinLoadPercent))
                {
                    return Fail($"Duplicate encumbrance tier MinLoadPercent '{tier.MinLoadPercent}'.", out issue);
                }
            }

            return true;
        }

        /// <summary>
        /// The lenient fraction must lie in (0, 1]. So 0 fails, 0.25 and 1 pass, and 1.5 fails.
        /// Both damage multipliers only need to be above zero.
        /// </summary>
        private static bool ValidateDifficultyValues(ExtractionPlayableConfig config, out string issue)
        {
            issue = null;
            if (config.DifficultyCorpseLossLenientFraction <= 0f || config.DifficultyCorpseLossLenientFraction > 1f)
            {
                return Fail("Difficulty corpse loss lenient fraction must be in (0, 1].", out issue);
            }

            if (config.DifficultyEnemyDamageHalfMultiplier <= 0f)
            {
                return Fail("Difficulty enemy damage half multiplier must be positive.", out issue);
            }

            if (config.DifficultyEnemyDamageHardMultiplier <= 0f)
            {
                return Fail("Difficulty enemy damage hard multiplier must be positive.", out issue);
            }

            return true;
        }

        /// <summary>
        /// Sets the message and returns false in one call, so each check can write return Fail(...)
        /// from inside a loop.
        /// </summary>
        private static bool Fail(string message, out string issue)
        {
            issue = message;
            return false;
        }

        private static bool IsBlank(string value)
        {
            return string.IsNullOrWhiteSpace(value);
        }

        /// <summary>
        /// True only for a non-empty string made entirely of whitespace. Null and empty return
        /// false, and "  " returns true. This lets optional ids treat null or empty as "not set"
        /// while still rejecting values that are only spaces.
        /// </summary>
        private static bool IsWhitespaceOnly(string value)
        {
            return !string.IsNullOrEmpty(value) && string.IsNullOrWhiteSpace(value);
        }
    }
}
