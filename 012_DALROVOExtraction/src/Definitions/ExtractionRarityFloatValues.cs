using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One float per rarity.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRarityFloatValues
    {
        public float Common;
        public float Uncommon;
        public float Rare;
        public float Epic;
        public float Legendary;
        public float Mythic;

        public ExtractionRarityFloatValues(float common, float uncommon, float rare, float epic, float legendary, float mythic)
        {
            Common = common;
            Uncommon = uncommon;
            Rare = rare;
            Epic = epic;
            Legendary = legendary;
            Mythic = mythic;
        }
    }
}
