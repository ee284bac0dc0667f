/*
 * Turns holding the attack input into charge levels that strengthen the released attack. Once the
 * animation reports the minimum hold, and the weapon is still in its normal state with input held,
 * a charge timer adds one level per haste-scaled interval. Reaching the maximum starts a final
 * timer that forces the hold input off. An optional accurate timer, started at the same moment,
 * puts the weapon into an accurate state for a limited time, which selects a separate damage stat.
 * On release all timers stop; if there is at least one level, a charge modifier carrying that
 * level is added, and a registered damage handler scales damage, crit chance and knockback by the
 * level.
 */
using System;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using UnityEngine;
using DALROVO;
using DALROVO.Utilities;
using DALROVO.Utilities.Notifiers;

namespace DALROVO.Weapons
{
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ChargeData : AttackData
    {
    }

    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class WeaponChargeData : WeaponComponentData<ChargeData>
    {
        public override Type GetDependencyType() => typeof(WeaponCharge);

        [field: SerializeField] public float TimePerCharge { get; private set; }
        [field: SerializeField] public int MaxCharges { get; private set; }
        [field: SerializeField] public float MaxTimeAfterMaxCharges { get; private set; }
        [field: SerializeField] public DamageInfoMod DamageMod { get; private set; }
        [field: SerializeField] public float AccurateTime { get; private set; }
        [field: SerializeField] public float AccurateHoldDuration { get; private set; }
        [field: SerializeField][field: Tooltip("From start")] public bool EnableAccurate { get; private set; } = true;
        [field: SerializeField] public Vector2 Offset { get; private set; }
    }

    public class WeaponCharge : WeaponComponent<WeaponChargeData, ChargeData>
    {
        private readonly ChargeModifier chargeModifier = new ChargeModifier();
        private readonly Stat chargeDamageVector = new Stat();
        private readonly Stat accurateChargeDamageVector = new Stat();
        private readonly TimerNotifier chargeTimer = new();
        private readonly TimerNotifier maxChargeTimer = new();
        private readonly TimerNotifier accurateChargeTimer = new();
        private readonly TimerNotifier accurateFinishTimer = new();

        private int currentCharge;

        /// <summary>
        /// Dividing by haste shortens the interval as haste grows: a TimePerCharge of 0.5 with
        /// haste 2 gives a level every 0.25 seconds.
        /// </summary>
        private float chargeTime => data.TimePerCharge / stats.Haste;
        private float accurateTime => data.AccurateTime / stats.Haste;

        protected override void HandleEnable()
        {
            weapon.OnHoldInputRelease += HandleInputRelease;

            animationEventHandler.OnMinHold += HandleMinHold;

            chargeTimer.OnNotify += HandleCharge;
            maxChargeTimer.OnNotify += HandleMaxCharge;
            accurateChargeTimer.OnNotify += HandleAccurateCharge;
            accurateFinishTimer.OnNotify += HandleAccurateChargeEnd;

            // Both stats are registered under this weapon's ID with the same base damage vector,
            // so external modifiers can adjust normal and accurate charge damage separately;
            // HandleDisable unregisters them.
            DALROVO.ModifierSystem.StatModifierManagerBase<string, WeaponStatType>.RegisterStat(weaponData.ID, WeaponStatType.ChargeDamageVector, chargeDamageVector, data.DamageMod.DamageVector);
            DALROVO.ModifierSystem.StatModifierManagerBase<string, WeaponStatType>.RegisterStat(weaponData.ID, WeaponStatType.AccurateChargeDamageVector, accurateChargeDamageVector, data.DamageMod.DamageVector);

            SubjectFuncEvent<WeaponDamageModEvent, Weapon, DamageInfo, DamageInfo>.Register(weapon, HandleModify);
        }

        protected override void HandleDisable()
        {
            // Disabling mid-charge reports the charge as interrupted and stops the timers, but
            // unlike HandleExit it leaves currentCharge unchanged.
            POBRunAnalyticsTracker.InterruptCharge(weaponData.WeaponType, weaponData.ID);
            ResetTimer();

            weapon.OnHoldInputRelease -= HandleInputRelease;

            animationEventHandler.OnMinHold -= HandleMinHold;

            chargeTimer.OnNotify -= HandleCharge;
            maxChargeTimer.OnNotify -= HandleMaxCharge;
            accurateChargeTimer.OnNotify -= HandleAccurateCharge;
            accurateFinishTimer.OnNotify -= HandleAccurateChargeEnd;

            DALROVO.ModifierSystem.StatModifierManagerBase<string, WeaponStatType>.UnregisterStat(weaponData.ID, WeaponStatType.ChargeDamageVector, chargeDamageVector);
            DALROVO.ModifierSystem.StatModifierManagerBase<string, WeaponStatType>.UnregisterStat(weaponData.ID, WeaponStatType.AccurateChargeDamageVector, accurateChargeDamageVector);

            SubjectFuncEvent<WeaponDamageModEvent, Weapon, DamageInfo, DamageInfo>.Unregister(weapon, HandleModify);

        }

        protected override void HandleExit()
        {
            POBRunAnalyticsTracker.InterruptCharge(weaponData.WeaponType, weaponData.ID);
            currentCharge = 0;
            ResetTimer();
        }

        private void HandleMinHold()
        {
            if (weapon.CurrentState != WeaponStateType.normal) return;
            // Charging starts only if the input is still held when the minimum-hold event arrives;
            // releasing earlier means no timers run and no levels build up.
            if (weapon.HoldInput == false) return;

            POBRunAnalyticsTracker.BeginCharge(weaponData.WeaponType, weaponData.ID);
            chargeTimer.Start(chargeTime);

            if (data.EnableAccurate)
            {

                accurateChargeTimer.Start(accurateTime);
            }
        }

        private void HandleInputRelease()
        {
            POBRunAnalyticsTracker.ReleaseOrCancelCharge();
            ResetTimer();
            // The level is not reset here, so HandleModify can apply it to the released attack's
            // hits; it returns to zero only in HandleExit.
            if (currentCharge < 1) return;

            chargeModifier.SetValue(currentCharge);
            weapon.AddModifier(chargeModifier);
        }

        private void ResetTimer()
        {
            chargeTimer.Stop();
            maxChargeTimer.Stop();
            accurateChargeTimer.Stop();
            accurateFinishTimer.Stop();
        }

        private DamageInfo HandleModify(DamageInfo info)
        {
            if (currentCharge < 1) return info;

            DamageInfoMod mod = data.DamageMod;

            Stat stat = weapon.CurrentState == WeaponStateType.accurate ? accurateChargeDamageVector : chargeDamageVector;
            // The chosen stat is re-initialised from the incoming damage vector on every call, and
            // its MaxValue is then added once per level.
            stat.Init(info.DamageVector);

            // Example: with a MaxValue of 5 and three levels, 15 is added to the damage vector,
            // and crit chance and both knockback values each grow by three times their DamageMod
            // amounts.
            float chargeDamage = stat.MaxValue * currentCharge;
            info = info.WithDamageVector(info.DamageVector + chargeDamage);
            info = info.WithValue(DamageInfoValueType.CriticalChance, info.CriticalChance + mod.CriticalChance * currentCharge);
            info = info.WithValue(DamageInfoValueType.KnockbackStrength, info.KnockbackStrength + mod.KnockBackStrength * currentCharge);
            info = info.WithValue(DamageInfoValueType.KnockBackDuration, info.KnockBackDuration + mod.KnockBackDuration * currentCharge);

            return info;
        }

        private void HandleCharge()
        {
            currentCharge++;
            POBRunAnalyticsTracker.MarkChargeLayerReached();
            // A charge inside the accurate window keeps the state; HandleAccurateChargeEnd
            // returns it to charge when the window closes.
            if (weapon.CurrentState != WeaponStateType.accurate)
                weapon.SetAttackState(WeaponStateType.charge);

            weapon.Anim.SetBool(ChargeActionAnim, true);

            EffectManager.Instance.ChargeEffects(transform.position, data.Offset, movement.FacingDirection, false);


            // At the cap the charge timer is not restarted; maxChargeTimer instead waits
            // MaxTimeAfterMaxCharges and then clears the hold input.
            if (currentCharge >= data.MaxCharges)
            {
                maxChargeTimer.Start(data.MaxTimeAfterMaxCharges);
            }
            else
            {
                chargeTimer.Start(chargeTime);
            }

            SubjectEvent<OnCoreChargeEvent, CoreSystem.Core, int>.Trigger(core, currentCharge);

        }

        private void HandleMaxCharge()
        {
            weapon.SetHoldInput(false);
        }

        /// <summary>
        /// The accurate window lasts AccurateHoldDuration, after which HandleAccurateChargeEnd
        /// drops the weapon back to the charge state and clears the accurate animation flag.
        /// </summary>
        private void HandleAccurateCharge()
        {
            weapon.SetAttackState(WeaponStateType.accurate);
            accurateChargeTimer.Stop();
            accurateFinishTimer.Start(data.AccurateHoldDuration);
            weapon.Anim.SetBool(AccurateAnim, true);
            EffectManager.Instance.ChargeEffects(transform.position, data.Offset, movement.FacingDirection, true);

            SubjectEvent<OnCoreAccurateChargeEvent, CoreSystem.Core>.Trigger(core);
        }

        private void HandleAccurateChargeEnd()
        {
            weapon.SetAttackState(WeaponStateType.charge);
            weapon.Anim.SetBool(AccurateAnim, false);
        }
    }
}
