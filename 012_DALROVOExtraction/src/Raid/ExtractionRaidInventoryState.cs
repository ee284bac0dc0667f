using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// What the player carries in a raid: the raid backpack, the secure container and the
    /// equipment taken along.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidInventoryState
    {
        public ExtractionItemGrid RaidBackpack;
        public ExtractionItemGrid SecureContainer;
        public ExtractionEquipmentState Equipment = new ExtractionEquipmentState();

        public ExtractionRaidInventoryState()
        {
        }

        public ExtractionRaidInventoryState(int raidBackpackWidth, int raidBackpackHeight, int secureContainerWidth, int secureContainerHeight)
        {
            RaidBackpack = new ExtractionItemGrid(raidBackpackWidth, raidBackpackHeight);
            SecureContainer = new ExtractionItemGrid(secureContainerWidth, secureContainerHeight);
        }
    }
}
