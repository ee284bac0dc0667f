/*
 * Deals weapon damage to another core when the weapon's block event fires. On enable, a stat is
 * registered under the weapon data ID, so modifiers can change the block damage vector, and the
 * block handler is subscribed. Disable undoes both. Each block picks the damage info for the
 * current action, seeds the stat with its vector and passes the modified info to
 * CombatUtilities.CheckDamage.
 */
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Weapons
{
    public class DamageOnBlock : WeaponComponent<DamageOnBlockData, WeaponDamageData>
    {
        readonly Stat blockDamageVector = new();
        /// <summary>
        /// Clamps to the last damage info so that later actions reuse it; for example, actionIndex
        /// 3 with two infos gives index 1.
        /// </summary>
        private int index => Mathf.Min(actionIndex, currentAttackData.DamageInfos.Length - 1);

        protected override void HandleEnable()
        {
            StatModifierManagerBase<string, WeaponStatType>.RegisterStat(weaponData.ID,
              WeaponStatType.BlockDamageVector,
              blockDamageVector,0);

            WeaponBlockEvent.Register(weapon, HandleBlock);
        }
        protected override void HandleDisable()
        {
            StatModifierManagerBase<string, WeaponStatType>.UnregisterStat(weaponData.ID, WeaponStatType.BlockDamageVector, blockDamageVector);

            WeaponBlockEvent.Unregister(weapon, HandleBlock);
        }

        void HandleBlock(Core targetCore)
        {
            if (currentAttackData.DamageInfos.Length == 0)
                return;
            // A block reported against the weapon's own core deals no damage.
            if (targetCore == core)
                return;

            CombatUtilities.CheckDamage(GetModifiedDamageInfo(), weaponData, core, targetCore);
        }

        DamageInfo GetModifiedDamageInfo()
        {
            var data = currentAttackData.DamageInfos[index];

            // The stat is reseeded with the current entry's vector on every block, so its MaxValue
            // follows whichever action is active.
            blockDamageVector.Init(data.DamageVector);

            return data.WithDamageVector(blockDamageVector.MaxValue);
        }
    }
}
