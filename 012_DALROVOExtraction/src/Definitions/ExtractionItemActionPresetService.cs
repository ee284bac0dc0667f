namespace DALROVO.Extraction
{
    /// <summary>
    /// Gives an item definition the action policy of a preset. Custom and unknown presets leave the
    /// definition unchanged and return false.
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
                    break;
                case ExtractionItemActionPreset.Key:
                    policy.CanSell = false;
                    policy.CanPlaceInSecure = false;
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
            policy.ConsumptionType = ExtractionItemConsumptionType.DeductsDurability;
        }
    }
}
