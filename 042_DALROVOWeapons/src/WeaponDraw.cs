/*
 * Scales the released attack by how long the draw lasted: on hold release, a draw modifier built
 * from the attack's curve is added to the weapon.
 */
using DALROVO;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class WeaponDrawData : WeaponComponentData<DrawStruct>
    {
        public override System.Type GetDependencyType() => typeof(WeaponDraw);
    }

    public class WeaponDraw : WeaponComponent<WeaponDrawData, DrawStruct>
    {
        private readonly DrawModifier drawModifier = new DrawModifier();

        protected override void HandleEnable()
        {
            weapon.OnHoldInputRelease += HandleInputRelease;
        }

        protected override void HandleDisable()
        {
            weapon.OnHoldInputRelease -= HandleInputRelease;
        }

        private void HandleInputRelease()
        {
            // The elapsed attack time is divided by drawTime and clamped to 0..1 before the curve
            // is evaluated; for example, 0.3 seconds into a 0.6-second draw evaluates the curve at
            // 0.5.
            var value = currentAttackData.curve.Evaluate(Mathf.Clamp((weaponNow - attackStartTime) / currentAttackData.drawTime, 0f, 1f));

            drawModifier.SetValue(value);
            weapon.AddModifier(drawModifier);

        }
    }
}
