/*
 * Drives the animator's hold flag, which is set on attack entry and cleared only once the minimum
 * hold has passed and the hold input is no longer pressed.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Weapons
{
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class InputHoldData : WeaponComponentData
    {
        public override System.Type GetDependencyType() => typeof(WeaponInputHold);
    }

    public class WeaponInputHold : WeaponComponent
    {
        private bool minHoldPassed;

        protected override void HandleEnable()
        {
            weapon.OnHoldInputRelease += HandleInputRelease;

            animationEventHandler.OnMinHold += MinHoldPassed;
        }

        protected override void HandleDisable()
        {
            weapon.OnHoldInputRelease -= HandleInputRelease;
            animationEventHandler.OnMinHold -= MinHoldPassed;
        }

        protected override void HandleEnter()
        {
            minHoldPassed = false;
            weapon.Anim.SetBool(HoldAnim, true);
        }

        protected override void HandleExit()
        {
            minHoldPassed = false;
        }

        private void MinHoldPassed()
        {
            minHoldPassed = true;
            SetAnimatorParameter();
        }

        private void HandleInputRelease()
        {
            SetAnimatorParameter();
        }

        /// <summary>
        /// Both events call this because either can come last: a release before the minimum hold
        /// leaves the flag set until the minimum-hold event, while a hold that lasts past it clears
        /// the flag on release.
        /// </summary>
        private void SetAnimatorParameter()
        {
            if (minHoldPassed && weapon.HoldInput == false)
                weapon.Anim.SetBool(HoldAnim, false);

        }
    }
}
