/*
 * Six per-rarity float settings with a lookup by rarity; the fields use tier names while the
 * lookup takes the colour-named rarity members.
 */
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

        /// <summary>
        /// Maps White to Common, Green to Uncommon, Blue to Rare, Purple to Epic, Orange to
        /// Legendary and Red to Mythic. Any other value, such as an undefined int cast to the enum,
        /// returns 0 instead of throwing. For example, Get(Blue) on (1, 2, 3, 4, 5, 6) returns 3.
        /// </summary>
        public float Get(ExtractionItemRarity rarity)
        {
            switch (rarity)
            {
                case ExtractionItemRarity.White: return Common;
                case ExtractionItemRarity.Green: return Uncommon;
                case ExtractionItemRarity.Blue: return Rare;
                case ExtractionItemRarity.Purple: return Epic;
                case ExtractionItemRarity.Orange: return Legendary;
                case ExtractionItemRarity.Red: return Mythic;
                default: return 0f;
            }
        }
    }
}
