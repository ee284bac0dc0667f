/*
 * Applies stat modifiers to the runtime SummonSettings of particular summon kinds, keyed by entity
 * name. ExecuteEffect hands each valid entry's modifier map to SummonSettingsModifierManager with
 * the ability asset as the source, and OnRemove hands the same entries back for removal. Both
 * passes share IsValid, so any entry skipped on apply is also skipped on removal. No owner core is
 * passed, so the change is tied to the entity name and the ability asset rather than to the
 * caster.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    public class SummonSettingsModifier : EffectComponent<SummonSettingsModifierData>
    {
        public override void ExecuteEffect(Core target)
        {
            if (data.Modifications == null)
            {
                return;
            }

            foreach (SummonSettingsModification modification in data.Modifications)
            {
                if (!IsValid(modification))
                {
                    continue;
                }

                SummonSettingsModifierManager.AddModifiers(
                    modification.EntityName,
                    modification.Modifiers,
                    abilityDataSo
                );
            }
        }

        public override void OnRemove()
        {
            if (data.Modifications == null)
            {
                return;
            }

            foreach (SummonSettingsModification modification in data.Modifications)
            {
                if (!IsValid(modification))
                {
                    continue;
                }

                SummonSettingsModifierManager.RemoveModifiers(
                    modification.EntityName,
                    modification.Modifiers,
                    abilityDataSo
                );
            }
        }

        /// <summary>
        /// An entry needs a non-blank name and a non-empty modifier map. For example, an EntityName
        /// of only spaces, or an empty dictionary, makes the entry be ignored rather than
        /// registered.
        /// </summary>
        private static bool IsValid(SummonSettingsModification modification)
        {
            return modification != null
                && !string.IsNullOrWhiteSpace(modification.EntityName)
                && modification.Modifiers != null
                && modification.Modifiers.Count > 0;
        }
    }

    [System.Serializable]
    public class SummonSettingsModification
    {
        [field: SerializeField]
        [field: SearchableString("GetAllEntityNames")]
        public string EntityName { get; private set; }

        /// <summary>
        /// Maps each setting stat type to its list of StatModifier values. It starts empty, which
        /// IsValid treats as nothing to apply.
        /// </summary>
        [field: SerializeField]
        public Dictionary<SummonSettingStatType, List<StatModifier>> Modifiers { get; private set; } = new();
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Summon,
        "修改召唤设置",
        "按召唤物 EntityName 修改该种召唤的运行时 SummonSettings。",
        "这个 Effect 修改的是某种召唤物，而不是某张 Ability。配置 EntityName 后，可通过 LifeTime、MaxSummonCount、Follow/Move/Aggro/Jump、Drone 开头的无人机维持/补召数值以及 Floating 开头的飞行召唤数值 modifier 调整该种召唤物之后生成时使用的运行时设置；不影响已经在场的召唤物，也不会影响其它 EntityName 的召唤物。"
    )]
    public class SummonSettingsModifierData : EffectComponentData<SummonSettingsModifier>
    {
        /// <summary>
        /// Starts as an empty list; a null list makes both ExecuteEffect and OnRemove return early.
        /// </summary>
        [field: SerializeField]
        public List<SummonSettingsModification> Modifications { get; private set; } = new();
    }
}
