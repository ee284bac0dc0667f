/*
 * Passes an ability condition based on which weapons the target and the owning core hold, matched
 * by weapon ID. Each side is checked against its own ID list using the shared Or/And mode, and
 * both results must pass. Invert then flips the combined result.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "持有武器条件",
        "检查 target 或自身是否持有指定武器，可做正向或反向判定。",
        "适合限制某能力只对持有某武器的角色生效，或在没拿到某武器时触发保底逻辑。可以分别检查 target 和 self 的武器持有情况。")]
    public class WeaponConditionData : ConditionComponentData<WeaponCondition>
    {
        [Tooltip("若持有任意指定武器则返回 false, 不选是true")]
        public bool Invert;
        /// <summary>
        /// Applies to both ID lists.
        /// </summary>
        public LogicMode WeaponLogic = LogicMode.Or;
        [Tooltip("target 必须持有的武器，为空则不限制")]
        [SearchableString(nameof(POBUtilities.WeaponIdSelection.GetWeaponIdOptions), typeof(POBUtilities.WeaponIdSelection))]
        public List<string> TriggerWeaponIds = new();

        [Tooltip("self(core) 必须持有的武器，为空则不限制")]
        [SearchableString(nameof(POBUtilities.WeaponIdSelection.GetWeaponIdOptions), typeof(POBUtilities.WeaponIdSelection))]
        public List<string> SelfWeaponIds = new();
    }

    public class WeaponCondition : ConditionComponent<WeaponConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            var triggerResult = CheckWeaponsCondition(target, data.TriggerWeaponIds);
            var selfResult = CheckWeaponsCondition(core, data.SelfWeaponIds);

            var result = triggerResult && selfResult;
            // Invert flips the result after empty lists have already counted as passed, so with
            // Invert set and both lists empty the condition always fails.
            return data.Invert ? !result : result;
        }

        /// <summary>
        /// Example: required {A, B} while holding only A passes under Or and fails under And. IDs
        /// are compared ordinally, so case matters.
        /// </summary>
        private bool CheckWeaponsCondition(Core targetCore, List<string> requiredIds)
        {
            if (requiredIds == null || requiredIds.Count == 0)
            {
                return true;
            }

            var weapons = targetCore.Weapons;
            // This runs before blank IDs are filtered out. A list of only blank IDs therefore
            // fails for a core with no weapons but passes for a core with any weapon.
            if (weapons == null || weapons.Count == 0)
            {
                return false;
            }

            bool useOr = data.WeaponLogic == LogicMode.Or;
            var requiredSet = requiredIds.Where(id => !string.IsNullOrWhiteSpace(id)).ToHashSet(StringComparer.Ordinal);
            if (requiredSet.Count == 0)
            {
                return true;
            }

            if (useOr)
            {
                foreach (var weapon in weapons.Values)
                {
                    // Weapons that are null or lack WeaponData are skipped.
                    if (weapon?.WeaponData != null && requiredSet.Contains(weapon.WeaponData.ID))
                    {
                        return true;
                    }
                }
                return false;
            }

            // And mode: every distinct required ID must match at least one held weapon. Duplicates
            // in the list collapse into one entry in the set.
            foreach (var requiredId in requiredSet)
            {
                bool hasCurrent = false;
                foreach (var weapon in weapons.Values)
                {
                    if (weapon?.WeaponData != null && string.Equals(weapon.WeaponData.ID, requiredId, StringComparison.Ordinal))
                    {
                        hasCurrent = true;
                        break;
                    }
                }

                if (!hasCurrent)
                {
                    return false;
                }
            }

            return true;
        }
    }

}
