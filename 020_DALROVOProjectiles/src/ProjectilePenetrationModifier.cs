/*
 * Limits how many times a projectile may pass through targets. On enable it registers a
 * PenetrationAmount stat seeded with BaseAmount, takes the stat's max as the count and adds any
 * bonus for the current weapon state. Each CanProjectilePenetration query then spends one from
 * that count.
 */
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Weapons;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectilePenetrationModifier : ComponentModifier<ProjectilePenetrationModifierData>
    {
        private int amount;

        private readonly Stat modAmount = new();


        protected override void HandleBeforeEnable()
        {
            SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>.Register(projectile, CanPenetration);

            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo, ProjectileStatType.PenetrationAmount, modAmount,
                data.BaseAmount);
            // Read once, right after registration; later changes to the stat do not update amount
            // in this activation.
            amount = modAmount.MaxValueInt;

            if (projectile.TryGetModifier(out WeaponStateModifier))
            {
                if (data.Mods.TryGetValue(WeaponStateModifier.ModifierValue, out var additionAmount))
                    amount += additionAmount;
            }
        }

        protected override void HandleDisable()
        {
            SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>.Unregister(projectile, CanPenetration);

            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo, ProjectileStatType.PenetrationAmount, modAmount);
        }

        private bool CanPenetration()
        {
            // Decrements before testing. A count of 3 answers true, true, then false; a count of 0
            // or less answers false from the first query.
            amount--;

            return amount > 0;
        }
    }
}
