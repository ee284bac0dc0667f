/*
 * Supplies a charge-dependent hitbox rectangle. While enabled, it answers the weapon's scale query
 * with the Rect stored under the current charge modifier value.
 */
namespace DALROVO.Weapons
{
    using DALROVO.CoreSystem;
    using UnityEngine;

    public class ChargeHitboxScaleModifier : WeaponComponent<ChargeHitboxScaleModifierData, ChargeHitboxScaleStruct>
    {
        private ChargeModifier modifier;

        protected override void HandleEnable()
        {
            SubjectFuncEvent<WeaponScaleEvent, Weapon, Rect>.Register(weapon, ModifyScale);
        }

        protected override void HandleDisable()
        {
            SubjectFuncEvent<WeaponScaleEvent, Weapon, Rect>.Unregister(weapon, ModifyScale);
        }

        private Rect ModifyScale()
        {
            if (!weapon.TryGetModifier(out modifier))
            {
                return Rect.zero;
            }

            // A missing key leaves result at the default Rect (zero position and size), the same
            // value returned when there is no modifier. For example, ModifierValue 2 returns
            // ModHitbox[2].
            currentAttackData.ModHitbox.TryGetValue(modifier.ModifierValue, out Rect result);
            return result;
        }
    }
}
