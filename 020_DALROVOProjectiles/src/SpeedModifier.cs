/*
 * Answers ModProjectileVelocity with a speed amount built from the stored value for the current
 * weapon state, multiplied by charge in the charge state, plus the draw value when useDrawVector
 * is on.
 */
using DALROVO.Projectiles;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SpeedModifier : ComponentModifier<SpeedModifierData>
    {
        protected override void HandleBeforeEnable()
        {
            SubjectFuncEvent<ModProjectileVelocity, Projectile, float>.Register(projectile, ModifySpeed);
        }

        protected override void HandleDisable()
        {
            SubjectFuncEvent<ModProjectileVelocity, Projectile, float>.Unregister(projectile, ModifySpeed);
        }

        private float ModifySpeed()
        {
            // Stays 0 when there is neither a state entry nor a draw contribution.
            var result = 0f;

            // 상태에 따른 변화치 반영
            if (projectile.TryGetModifier<WeaponStateModifier>(out WeaponStateModifier) && data.StateMods.TryGetValue(WeaponStateModifier.ModifierValue, out var baseSpeed))
            {
                // Charge replaces the multiplier of 1. For example, a base of 2 with charge 3
                // gives 6, and adding a draw value of 1.5 gives 7.5.
                var mulBase = 1;

                if (WeaponStateModifier.ModifierValue is WeaponStateType.charge && projectile.TryGetModifier(out chargeModifier))
                {
                    mulBase = chargeModifier.ModifierValue;
                }
                
                result += baseSpeed * mulBase;
            }

            // 당김 정도에 따른 변화치 반영
            if (data.useDrawVector && projectile.TryGetModifier(out drawModifier))
            {
                result += drawModifier.ModifierValue;
            }

            return result;
        }
    }
}
