/*
 * Deals weapon damage to another core when the weapon's parry event fires. Enable registers a
 * parry-damage stat under the weapon data ID, so modifiers can change the vector, and subscribes
 * the parry handler. Disable removes both. Each parry takes the current action's damage info,
 * seeds the stat with its vector and passes the modified info to CombatUtilities.CheckDamage.
 */
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Weapons
{
    public class DamageOnParried : WeaponComponent<DamageOnParriedData, WeaponDamageData>
    {
        readonly Stat parryDamageVector = new();
        /// <summary>
        /// Clamped to the last entry; for example, actionIndex 4 with one info gives index 0.
        /// </summary>
        private int index => Mathf.Min(actionIndex, currentAttackData.DamageInfos.Length - 1);

        protected override void HandleEnable()
        {
            StatModifierManagerBase<string, WeaponStatType>.RegisterStat(weaponData.ID,
              WeaponStatType.ParryDamageVector,
              parryDamageVector,0);

            WeaponParryEvent.Register(weapon, HandleParry);
        }
        protected override void HandleDisable()
        {
            StatModifierManagerBase<string, WeaponStatType>.UnregisterStat(weaponData.ID, WeaponStatType.ParryDamageVector, parryDamageVector);

            WeaponParryEvent.Unregister(weapon, HandleParry);
        }

        void HandleParry(Core targetCore)
        {
            if (currentAttackData.DamageInfos.Length == 0)
                return;
            // A parry that targets the weapon's own core is ignored.
            if (targetCore == core)
                return;

            CombatUtilities.CheckDamage(GetModifiedDamageInfo(), weaponData, core, targetCore);
        }

        DamageInfo GetModifiedDamageInfo()
        {
            var data = currentAttackData.DamageInfos[index];

            // Reseeded on every parry, so the result reflects the entry for the current action.
            parryDamageVector.Init(data.DamageVector);

            return data.WithDamageVector(parryDamageVector.MaxValue);
        }
    }
}
