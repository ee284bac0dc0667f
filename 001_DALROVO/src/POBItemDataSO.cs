/*
 * Base data asset for items, adding an ID, a description, negative tags, stat modifiers, ability
 * data and player parameter modifiers on top of TriggerDataSO. Derived item types build their
 * display text in the shared static StringBuilder, and GetNegativeText appends to that same
 * builder.
 */
using System.Collections.Generic;
using System.Text;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "POBItemData", menuName = "POB/ConfigData/POBItemData")]
    public class POBItemDataSO : TriggerDataSO
    {
        protected static TextConfig textConfig => POBAssets.TextConfig;
        [field: SerializeField] public string ID { get; private set; } = "newID";
        [field: SerializeField] [field: TextArea(3, 10)] public string Description { get; private set; }
        [field: SerializeField] public ItemNegativeType[] NegativeTypes { get; private set; }

        [field: SerializeField]
        public Dictionary<StatType, List<ModifierSystem.StatModifier>> StatModifiers { get; private set; } =
            new Dictionary<StatType, List<ModifierSystem.StatModifier>>();


        [field: SerializeField] public List<AbilitySystem.AbilityDataSO> AbilityData { get; private set; } =
            new List<AbilitySystem.AbilityDataSO>();

        /// <summary>
        /// The two former-name attributes let assets saved under the listed names load into this
        /// property.
        /// </summary>
        [field: SerializeField]
        [field: UnityEngine.Serialization.FormerlySerializedAsAttribute("<PlayerRuntimeModifiers>k__BackingField")]
        [field: UnityEngine.Serialization.FormerlySerializedAsAttribute("PlayerRuntimeModifiers")]
        public List<PlayerParamModifier> PlayerParamModifiers { get; private set; } = new List<PlayerParamModifier>();


        /// <summary>
        /// One builder is shared by every item asset, so each caller has to clear it before
        /// building and copy the text out before another build starts.
        /// </summary>
        protected static StringBuilder sb = new StringBuilder();

        protected void GetNegativeText()
        {
            // Each negative type adds one line in the description color, and a null or empty array
            // adds nothing.
            if (NegativeTypes is { Length: > 0 })
            {
                foreach (var negativeType in NegativeTypes)
                {
                    sb.AppendLine(
                        POBUtilities.StringUtilities.StringColor(textConfig.UIContent, negativeType.ToString(),
                            textConfig.DesColor));
                }
            }
        }
    }
}
