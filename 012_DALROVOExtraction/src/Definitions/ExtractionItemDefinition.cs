/*
 * Holds one item kind as public serializable fields. ExtractionPlayableConfig keeps these in
 * ItemDefinitions and finds them by DefinitionId, and ExtractionItemActionPresetService replaces
 * ActionPolicy from a preset.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// An item kind: its grid size, stacking, value, rarity, weight and durability, and what the
    /// player may do with it.
    /// </summary>
    [Serializable]
    public sealed class ExtractionItemDefinition
    {
        public string DefinitionId;
        public int Width;
        public int Height;
        public bool CanRotate;
        public int MaxStack;
        public bool CanEmergencyExtract;
        public int Value;
        public ExtractionItemRarity Rarity;
        public string DisplayNameKey;
        public string IconKey;
        public string[] Tags;
        public int Weight;
        public int MaxDurability;
        /// <summary>
        /// Starts as an empty list rather than null; the constructor never touches it.
        /// </summary>
        public List<string> CompatibleTargetIds = new List<string>();
        /// <summary>
        /// Each new definition gets its own default loot policy object. TryApply assigns a freshly
        /// built policy here rather than changing the existing one.
        /// </summary>
        public ExtractionItemActionPolicy ActionPolicy = ExtractionItemActionPolicy.CreateDefaultLoot();

        /// <summary>
        /// Only six fields are set here. Value, Weight and MaxDurability stay 0, Rarity stays White
        /// (value 0), and the string fields and Tags stay null.
        /// </summary>
        public ExtractionItemDefinition(
            string definitionId,
            int width,
            int height,
            bool canRotate,
            int maxStack,
            bool canEmergencyExtract = false)
        {
            DefinitionId = definitionId;
            Width = width;
            Height = height;
            CanRotate = canRotate;
            MaxStack = maxStack;
            CanEmergencyExtract = canEmergencyExtract;
        }
    }
}
