using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Modifiers
{
    /// <summary>
    /// Reduces damage by the first block direction whose angle range contains the attacker's
    /// bearing relative to facing, marks the hit as blocked and reports the attacker's Core.
    /// </summary>
    public class BlockDamageModifier : DamageModifier
    {
        private readonly List<BlockDirection> blockDirections;
        private readonly Movement movement;
        private readonly Transform entityTransform;

        /// <summary>Raised once per blocked hit with the attacker's Core.</summary>
        public event Action<Core> OnBlock;

        public BlockDamageModifier(List<BlockDirection> blockDirections, Movement movement, Transform entityTransform)
        {
            // Kept by reference, like the knockback and poise block modifiers.
            this.blockDirections = blockDirections;
            this.movement = movement;
            this.entityTransform = entityTransform;
        }

        public void SetBlockDirections(IReadOnlyList<BlockDirection> directions)
        {
            blockDirections.Clear();
            if (directions != null)
                blockDirections.AddRange(directions);
        }

        public override DamageData ModifyValue(DamageData value)
        {
            if (!value.SourceCore)
                return value;

            // An unstoppable attacker cannot be blocked, as for knockback and poise.
            var sourceKnockBack = value.SourceCore.GetCoreComponent<KnockBackReceiver>();
            if (sourceKnockBack && sourceKnockBack.CurrentSuperArmorLevel == SuperArmorLevel.UnStopable)
                return value;

            float angle = CombatUtilities.AngleFromFacingDirection(entityTransform, value.SourceCore.transform, movement.FacingDirection);
            foreach (var blockDirection in blockDirections)
            {
                if (!blockDirection.IsBetween(angle)) continue;
                value.SetDamage(value.DamageAmount * (1f - blockDirection.DamageAbsorption));
                value.SetIsBlock(true);
                OnBlock?.Invoke(value.SourceCore);
                break;
            }

            return value;
        }
    }
}
