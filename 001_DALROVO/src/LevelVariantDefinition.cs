/*
 * Serializable authored description of one level variant: its ID, label text, draw weight and
 * optional step ranges. ToVariantEntry packs these into the VariantEntry form the resolver draws
 * from.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO
{
    [System.Serializable]
    public class LevelVariantDefinition
    {
        [field: SerializeField] public string VariantId { get; private set; }
        [field: SerializeField] public string DisplayName { get; private set; }
        /// <summary>
        /// FormerlySerializedAs loads values saved under the named backing field into this
        /// property, so assets stored that way keep their setting.
        /// </summary>
        [field: FormerlySerializedAs("<UseBattleStepRanges>k__BackingField")]
        [field: SerializeField]
        [field: Tooltip("开启后仅在指定 step 范围内参与分支抽签；不在范围内时该分支不会被选中")]
        public bool UseEligibleStepRanges { get; private set; } = false;
        
        [field: SerializeField] public float Weight { get; private set; } = 1f;
        [field: FormerlySerializedAs("<BattleOverrideStepRanges>k__BackingField")]
        [field: SerializeField] public List<MinMaxInt> EligibleStepRanges { get; private set; } = new List<MinMaxInt>();
        [field: SerializeField] public string Notes { get; private set; }

        public string GetLabel()
        {
            // Example: DisplayName "Boss Rush" with ID "B1" gives "Boss Rush (B1)", and an empty
            // DisplayName gives just "B1".
            return string.IsNullOrEmpty(DisplayName) ? VariantId : $"{DisplayName} ({VariantId})";
        }

        public VariantEntry ToVariantEntry()
        {
            return new VariantEntry(VariantId, Weight, UseEligibleStepRanges, EligibleStepRanges);
        }
    }
}
