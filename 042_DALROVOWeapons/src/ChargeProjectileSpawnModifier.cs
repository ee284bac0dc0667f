/*
 * Fans a ranged attack's projectiles out while the weapon is charging. It hooks AttackRanged's
 * direction callback. In the charge state with a charge modifier present, it replaces the single
 * aimed direction with ModifierValue directions spread evenly across plus or minus AngleVariation
 * around it. Otherwise it returns just the original direction.
 */
namespace DALROVO.Weapons
{
    using System.Collections.Generic;
    using DALROVO.Utilities;
    using UnityEngine;

    public class ChargeProjectileSpawnModifier : WeaponComponent<ChargeProjectileSpawnModifierData, ChargeProjectileSpawnModifierStruct>
    {
        /// <summary>
        /// One list is reused and returned by every call, so callers must read it before the next
        /// call clears it.
        /// </summary>
        private readonly List<Vector2> directions = new List<Vector2>();
        private AttackRanged ranged;
        private ChargeModifier modifier;

        protected override void HandleEnable()
        {
            this.ranged = this.GetComponent<AttackRanged>();
            // Without an AttackRanged on this object nothing is hooked, and HandleDisable then
            // skips unhooking as well.
            if (!this.ranged)
            {
                return;
            }

            this.ranged.OnSetProjectileDirection += this.ModifyDirections;
        }

        protected override void HandleDisable()
        {
            if (!this.ranged)
            {
                return;
            }

            this.ranged.OnSetProjectileDirection -= this.ModifyDirections;
        }

        private List<Vector2> ModifyDirections(Vector2 originalDir)
        {
            this.directions.Clear();
            if (this.weapon.CurrentState != WeaponStateType.charge)
            {
                this.directions.Add(originalDir);
                return this.directions;
            }

            if (!this.weapon.TryGetModifier(out this.modifier))
            {
                this.directions.Add(originalDir);
                return this.directions;
            }

            float baseAngle = originalDir.AngleFromVector2();
            float startAngle = baseAngle - this.currentAttackData.AngleVariation;
            float endAngle = baseAngle + this.currentAttackData.AngleVariation;

            // A value of 1 would divide by zero below, so a single shot keeps the original
            // direction.
            if (this.modifier.ModifierValue - 1 == 0)
            {
                this.directions.Add(originalDir);
                return this.directions;
            }

            // Shots are spread from startAngle to endAngle inclusive. Base 0, AngleVariation 30
            // and ModifierValue 3 give a step of 30 and angles -30, 0, 30. A value of 0 or less
            // makes the loop run zero times, leaving the list empty.
            float degreeBetweenShots = (endAngle - startAngle) / (this.modifier.ModifierValue - 1);

            for (int i = 0; i < this.modifier.ModifierValue; i++)
            {
                float angle = startAngle + degreeBetweenShots * i;
                this.directions.Add(VectorUtilities.Vector2FromAngle(angle));
            }

            return this.directions;
        }
    }
}
