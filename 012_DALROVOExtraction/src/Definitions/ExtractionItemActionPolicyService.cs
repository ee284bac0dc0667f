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
    }
}
