/*
 * Int counterpart of ExtractionRarityFloatValues: six tier fields stored unchecked. Unlike the
 * float set, it has no lookup by rarity, so callers read the fields directly.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// One int per rarity.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRarityIntValues
    {
        public int Common;
        public int Uncommon;
        public int Rare;
        public int Epic;
        public int Legendary;
        public int Mythic;

        public ExtractionRarityIntValues(int common, int uncommon, int rare, int epic, int legendary, int mythic)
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
