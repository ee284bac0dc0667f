/*
 * Applies and removes the weapon stat modifiers configured in WeaponModifierData. ExecuteEffect
 * hands each modification's weapon ID set and per-stat modifier lists to the static
 * StatModifierManagerBase<string, WeaponStatType>, tagged with abilityDataSo. OnRemove walks the
 * same entries with the same filters and calls RemoveModifiers, so removal matches what was added
 * as long as the data is unchanged between the two calls.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public class WeaponModifier : EffectComponent<WeaponModifierData>
    {
        public override void ExecuteEffect(Core target)
        {
            if (data.WeaponModifications is not { Count: > 0 })
                return;

            foreach (var modification in data.WeaponModifications)
            {
                // Both methods skip entries whose Modifiers dictionary is null or empty.
                if (modification?.Modifiers is not { Count: > 0 })
                    continue;

                // A null ID list becomes an empty set, and duplicate IDs collapse to one.
                var weaponIds = modification.WeaponIds?.ToHashSet() ?? new HashSet<string>();
                StatModifierManagerBase<string, WeaponStatType>.AddModifiers(weaponIds, modification.Modifiers, abilityDataSo);
            }
        }

        public override void OnRemove()
        {
            if (data.WeaponModifications is not { Count: > 0 })
                return;

            foreach (var modification in data.WeaponModifications)
            {
                if (modification?.Modifiers is not { Count: > 0 })
                    continue;

                var weaponIds = modification.WeaponIds?.ToHashSet() ?? new HashSet<string>();
                StatModifierManagerBase<string, WeaponStatType>.RemoveModifiers(weaponIds, modification.Modifiers, abilityDataSo);
            }
        }
    }
}
