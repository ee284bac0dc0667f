/*
 * Answers ModProjectileDamage with the DamageInfoMod stored for the projectile's current weapon
 * state. Before returning it, it sets that entry's draw power and charge factors.
 */
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DamageModifier : ComponentModifier<DamageModifierData>
    {
        protected override void HandleBeforeEnable()
        {
            SubjectFuncEvent<ModProjectileDamage, Projectile, DamageInfoMod>.Register(projectile, HandleDamageMod);
        }

        protected override void HandleDisable()
        {
            SubjectFuncEvent<ModProjectileDamage, Projectile, DamageInfoMod>.Unregister(projectile, HandleDamageMod);
        }


        private DamageInfoMod HandleDamageMod()
        {
            // Without a weapon state on the projectile, the default DamageInfoMod is returned.
            if (!projectile.TryGetModifier(out WeaponStateModifier))
                return default;
            
            var attackState = WeaponStateModifier.ModifierValue;

            // A state with no entry leaves returnValue at its default, and SetMod is still applied
            // to it.
            data.StateMods.TryGetValue(attackState, out var returnValue);

            var charge = 0;
            // Charge is counted only in the charge state when the entry asks for it; otherwise it
            // stays 0.
            if (attackState is DALROVO.Weapons.WeaponStateType.charge && returnValue.MultiplyCharge &&
                projectile.TryGetModifier(out chargeModifier))
                charge = chargeModifier.ModifierValue;

            // Draw power is the draw value times DrawDamageVector, or 0 when there is no draw
            // modifier.
            var drawPower = projectile.TryGetModifier(out drawModifier)
                ? drawModifier.ModifierValue * data.DrawDamageVector
                : 0;

            returnValue.SetMod(drawPower, charge);
            return returnValue;
        }
    }
}
