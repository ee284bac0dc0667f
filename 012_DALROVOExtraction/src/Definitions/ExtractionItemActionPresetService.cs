namespace DALROVO.Extraction
{
    /// <summary>
    /// Gives an item definition the action policy of a preset. Custom and unknown presets leave the
    /// definition unchanged and return false. The effect adapter and use action ids name assets,
    /// so the config row supplies them.
    /// </summary>
    public static class ExtractionItemActionPresetService
    {
        public static bool TryApply(ExtractionItemDefinition definition, ExtractionItemActionPreset preset)
        {
            if (definition == null)
            {
                return false;
            }

            ExtractionItemActionPolicy policy = ExtractionItemActionPolicy.CreateDefaultLoot();
            switch (preset)
            {
                case ExtractionItemActionPreset.Loot:
                    break;
                case ExtractionItemActionPreset.Weapon:
                    Equip(policy, ExtractionEquipmentSlotType.Weapon);
                    break;
                case ExtractionItemActionPreset.Card:
                    Equip(policy, ExtractionEquipmentSlotType.Card);
                    break;
                case ExtractionItemActionPreset.Relic:
                    Equip(policy, ExtractionEquipmentSlotType.Relic);
                    break;
                case ExtractionItemActionPreset.Consumable:
                    policy.CanUse = true;
                    policy.ConsumptionType = ExtractionItemConsumptionType.ConsumesItem;
                    break;
                case ExtractionItemActionPreset.Key:
                    policy.CanUse = true;
                    policy.ConsumptionType = ExtractionItemConsumptionType.DeductsDurability;
                    break;
                default:
                    return false;
            }

            definition.ActionPolicy = policy;
            return true;
        }

        private static void Equip(ExtractionItemActionPolicy policy, ExtractionEquipmentSlotType slot)
        {
            policy.CanEquip = true;
            policy.EquipmentSlotType = slot;
        }
    }
}
