/*
 * Fires the ability when the owning core performs a weapon action that passes three configurable
 * filters. Actions arrive on two channels: OnWeaponAction carries Weapon objects, and
 * OnWeaponRuntimeAction carries other IWeaponRuntime implementations. Both lead into one shared
 * path that checks weapon state and attack counter. If weapon requirements are set, it then counts
 * matching actions per weapon ID in weaponActionCounts. It fires only once that ID's RequiredCount
 * is reached, and afterwards resets the count.
 */
using System;
using DALROVO.Weapons;
using System.Collections.Generic;
using System.Linq;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "武器动作",
        "监听武器动作和攻击段数，适合普攻段数和蓄力动作联动。",
        "WeaponActionTrigger 关注具体武器动作过程，可按武器、状态和连段段数过滤。适合第三段追加、蓄力满后强化或特定武器动作派生效果。"
    )]
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class WeaponActionTriggerData : TriggerComponentData<WeaponActionTrigger>
    {
        [field: SerializeField] public List<WeaponActionRequirement> RequiredWeapons { get; private set; } = new();
        [field: SerializeField] public HashSet<WeaponStateType> RequiredStates { get; private set; } = new();
        [field: SerializeField] [field: Tooltip("不填就是所有段数")] public HashSet<int> RequiredAttackCounters { get; private set; } = new();
    }

    [Serializable]
    public class WeaponActionRequirement
    {
        [field: SerializeField]
        [field: SearchableString(
            nameof(POBUtilities.WeaponIdSelection.GetWeaponIdOptions),
            typeof(POBUtilities.WeaponIdSelection)
        )]
        public string WeaponId { get; private set; }
        /// <summary>
        /// Number of qualifying actions with this WeaponId needed for each firing; a value of 1 or
        /// less fires on every qualifying action.
        /// </summary>
        [field: SerializeField] public int RequiredCount { get; private set; } = 1;
        
        public WeaponActionRequirement() { }
        
        public WeaponActionRequirement(string weaponId, int requiredCount)
        {
            WeaponId = weaponId;
            RequiredCount = requiredCount;
        }
    }

    public class WeaponActionTrigger : TriggerComponent<WeaponActionTriggerData>
    {
        /// <summary>
        /// Running tally of actions per weapon ID; cleared in OnAdd and set back to zero for an ID
        /// each time the trigger fires for it.
        /// </summary>
        private readonly Dictionary<string, int> weaponActionCounts = new();

        public override void OnAdd()
        {
            weaponActionCounts.Clear();
            DALROVOEvents.OnWeaponAction.Register(core, HandleWeaponAction);
            DALROVOEvents.OnWeaponRuntimeAction.Register(core, HandleWeaponRuntimeActionEvent);
        }

        public override void OnRemove()
        {
            DALROVOEvents.OnWeaponAction.Unregister(core, HandleWeaponAction);
            DALROVOEvents.OnWeaponRuntimeAction.Unregister(core, HandleWeaponRuntimeActionEvent);
        }

        private void HandleWeaponAction(Weapon weapon)
        {
            HandleWeaponRuntimeAction(weapon);
        }

        private void HandleWeaponRuntimeActionEvent(WeaponRuntimeContext context)
        {
            // Weapon instances are left to HandleWeaponAction, so one is not processed twice when
            // both channels report it.
            if (context.Weapon is Weapon)
            {
                return;
            }

            HandleWeaponRuntimeAction(context.Weapon);
        }

        private void HandleWeaponRuntimeAction(IWeaponRuntime weapon)
        {
            if (weapon == null || weapon.WeaponData == null) return;

            // A null or empty filter set accepts any value. State and attack counter are checked
            // before counting, so actions that fail either check do not advance any weapon's
            // tally.
            var stateMatch =
                data.RequiredStates == null ||
                data.RequiredStates.Count <= 0 ||
                data.RequiredStates.Contains(weapon.CurrentState);

            var attackMatch =
                data.RequiredAttackCounters == null ||
                data.RequiredAttackCounters.Count <= 0 ||
                data.RequiredAttackCounters.Contains(weapon.CurrentAttackCounter);

            if (!stateMatch || !attackMatch)
                return;

            // With no weapon requirements, every action that passed the filters fires; otherwise
            // the action's weapon ID must appear in the list and reach its count.
            var weaponMatch =
                data.RequiredWeapons == null ||
                data.RequiredWeapons.Count <= 0 ||
                IncrementAndCheckCount(weapon.WeaponData.ID);

            if (!weaponMatch)
                return;

            Trigger(core);
            ResetCount(weapon.WeaponData.ID);
        }

        private bool IncrementAndCheckCount(string weaponId)
        {
            // Only the first requirement with this ID is used, and an unlisted ID returns false
            // without touching the tally. For example, with RequiredCount 3, three actions give
            // counts 1, 2 and 3, and only the third returns true.
            var requirement = data.RequiredWeapons.FirstOrDefault(rule => rule != null && rule.WeaponId == weaponId);
            if (requirement == null) return false;

            if (!weaponActionCounts.TryAdd(weaponId, 1)) weaponActionCounts[weaponId]++;
            return weaponActionCounts[weaponId] >= requirement.RequiredCount;
        }

        private void ResetCount(string weaponId)
        {
            if (weaponActionCounts.ContainsKey(weaponId))
            {
                weaponActionCounts[weaponId] = 0;
            }
        }
    }
}
