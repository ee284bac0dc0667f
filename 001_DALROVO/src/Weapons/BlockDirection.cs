using System;
using UnityEngine;

namespace DALROVO.Weapons
{
    /// <summary>
    /// An angle range, measured from the facing direction toward the attacker, that counts as a
    /// block, and how much of the hit's damage, knockback and poise damage the block takes away.
    /// </summary>
    [Serializable]
    public struct BlockDirection
    {
        [Range(-180f, 180f)]
        public float MinAngle;

        [Range(-180f, 180f)]
        public float MaxAngle;

        /// <summary>Share of the damage removed: 0.3 leaves 70%.</summary>
        [Range(0f, 1f)]
        public float DamageAbsorption;

        /// <summary>Share of the knockback strength removed: 0.3 leaves 70%.</summary>
        [Range(0f, 1f)]
        public float KnockbackAbsorption;

        /// <summary>Multiplier on the poise damage taken: 0.5 halves it.</summary>
        [Range(0f, 1f)]
        public float PoiseDamageRatio;

        /// <summary>Both bounds are inclusive; the range wraps through ±180 as ParryDirection's does.</summary>
        public bool IsBetween(float angle) =>
            new ParryDirection { MinAngle = MinAngle, MaxAngle = MaxAngle }.IsBetween(angle);
    }
}
