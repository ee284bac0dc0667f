namespace DALROVO.Extraction
{
    /// <summary>
    /// Answers what may be done with an item. A definition without a policy counts as plain loot.
    /// </summary>
    public static class ExtractionItemActionPolicyService
    {
        public static ExtractionItemActionPolicy GetPolicy(ExtractionItemDefinition definition)
        {
            if (definition == null)
            {
                return null;
            }

            return definition.ActionPolicy ??= ExtractionItemActionPolicy.CreateDefaultLoot();
        }

        public static bool CanEquip(ExtractionItemDefinition definition)
        {
            ExtractionItemActionPolicy policy = GetPolicy(definition);
            return policy != null && policy.CanEquip && policy.EquipmentSlotType != ExtractionEquipmentSlotType.None;
        }

        public static bool CanPlaceInSecure(ExtractionItemDefinition definition)
        {
            ExtractionItemActionPolicy policy = GetPolicy(definition);
            return policy != null && policy.CanPlaceInSecure && !policy.RaidBound;
        }

        public static bool CanDrop(ExtractionItemDefinition definition, ExtractionItemInstance item)
        {
            return item != null && GetPolicy(definition)?.CanDrop == true;
        }

        /// <summary>
        /// Experimental and corrupted instances can't be sold even when their kind can.
        /// </summary>
        public static bool CanSell(ExtractionItemDefinition definition, ExtractionItemInstance item)
        {
            return item != null && GetPolicy(definition)?.CanSell == true &&
                   !item.HasFlag(ExtractionItemInstanceFlags.Experimental) &&
                   !item.HasFlag(ExtractionItemInstanceFlags.Corrupted);
        }

        public static bool DropsOnDeath(ExtractionItemDefinition definition, ExtractionItemInstance item)
        {
            return item != null && GetPolicy(definition)?.DropOnDeath == true;
        }

        /// <summary>
        /// A new instance of an item with durability starts at full durability.
        /// </summary>
        public static void ApplyDefinitionPolicyToInstance(ExtractionItemDefinition definition, ExtractionItemInstance item)
        {
            if (definition != null && item != null && definition.MaxDurability > 0 && item.CurrentDurability <= 0)
            {
                item.CurrentDurability = definition.MaxDurability;
            }
        }
    }
}
