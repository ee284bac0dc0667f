/*
 * Immutable snapshot of one weapon attack. It holds the state, counters, charge level and the
 * per-attack hitbox, damage, ranged, feedback and charge-projectile data. Only code in the same
 * assembly can build it or read the detailed data. Outside callers see the counts and the attack
 * number.
 */
namespace DALROVO.Weapons
{
    public sealed class InstantWeaponAttackPlan
    {
        internal InstantWeaponAttackPlan(
            WeaponDataSO weaponData,
            WeaponStateType state,
            int attackCounter,
            int chargeLevel,
            HitboxData hitboxData,
            WeaponDamageData damageData,
            RangedData rangedData,
            FeedBacksData feedbackData,
            ChargeProjectileSpawnModifierStruct chargeProjectileData,
            int actionCount)
        {
            WeaponData = weaponData;
            State = state;
            AttackCounter = attackCounter;
            ChargeLevel = chargeLevel;
            HitboxData = hitboxData;
            DamageData = damageData;
            RangedData = rangedData;
            FeedbackData = feedbackData;
            ChargeProjectileData = chargeProjectileData;
            ActionCount = actionCount;
        }

        public WeaponDataSO WeaponData { get; }

        public WeaponStateType State { get; }

        public int AttackCounter { get; }

        /// <summary>
        /// One-based form of the counter, so an AttackCounter of 0 is attack number 1.
        /// </summary>
        public int AttackNumber => AttackCounter + 1;

        public int ChargeLevel { get; }

        public int ActionCount { get; }

        /// <summary>
        /// Zero when the hitbox data or its array is null.
        /// </summary>
        public int DirectActionCount => HitboxData?.HitBox?.Length ?? 0;

        /// <summary>
        /// Counts outer entries of the jagged array, not individual projectiles, and is zero when
        /// either part is null.
        /// </summary>
        public int ProjectileActionCount => RangedData?.InfosArray?.Length ?? 0;

        internal HitboxData HitboxData { get; }

        internal WeaponDamageData DamageData { get; }

        internal RangedData RangedData { get; }

        internal FeedBacksData FeedbackData { get; }

        internal ChargeProjectileSpawnModifierStruct ChargeProjectileData { get; }
    }
}
