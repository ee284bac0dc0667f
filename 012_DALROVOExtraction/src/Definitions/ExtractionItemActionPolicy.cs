using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// What the player may do with an item: equip it (and in which slot), use it, drop, sell or
    /// secure it, and what happens to it on death and at settlement.
    /// </summary>
    [Serializable]
    public sealed class ExtractionItemActionPolicy
    {
        public bool PolicyInitialized;
        public bool CanEquip;
        public ExtractionEquipmentSlotType EquipmentSlotType;
        public string EffectAdapterId;
        public bool CanUse;
        public string UseActionId;
        public ExtractionItemConsumptionType ConsumptionType;
        public bool CanDrop = true;
        public bool CanSell = true;
        public bool DropOnDeath = true;
        public bool CanPlaceInSecure = true;
        public bool RaidBound;
        public bool DestroyOnSettlement;

        /// <summary>
        /// Plain loot: no equip or use, and every transfer allowed.
        /// </summary>
        public static ExtractionItemActionPolicy CreateDefaultLoot()
        {
            return new ExtractionItemActionPolicy { PolicyInitialized = true };
        }
    }
}
