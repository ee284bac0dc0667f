/*
 * Cuts poise damage for hits from guarded angles. Attackers whose KnockBackReceiver reports
 * UnStopable super armor pass through unchanged. Otherwise ModifyValue measures the attacker's
 * angle from the entity's facing with CombatUtilities. For every BlockDirection whose range
 * contains that angle, it multiplies the damage by that direction's ratio, so overlapping
 * directions compound.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Modifiers
{
    public class BlockPoiseDamageModifier : PoiseDamageModifier
    {
        readonly List<BlockDirection> blockDirections;
        private readonly Movement movement;
        private readonly Transform entityTransform;

        public BlockPoiseDamageModifier(List<BlockDirection> blockDirections,Movement movement,Transform entityTransform)
        {
            this.blockDirections = blockDirections;
            this.movement = movement;
            this.entityTransform = entityTransform;
        }

        public void SetBlockDirections(IReadOnlyList<BlockDirection> directions)
        {
            // Refills the list given to the constructor in place, so its owner sees the change;
            // null leaves it empty.
            blockDirections.Clear();
            if (directions != null)
                blockDirections.AddRange(directions);
        }

        public override PoiseDamageData ModifyValue(PoiseDamageData value)
        {
            var knockBackReceiver = value.SourceCore.GetCoreComponent<KnockBackReceiver>();
            if(knockBackReceiver.CurrentSuperArmorLevel == SuperArmorLevel.UnStopable)
                return value;
            
            foreach (var blockDirection in blockDirections)
            {
                if(!blockDirection.IsBetween(CombatUtilities.AngleFromFacingDirection(entityTransform,value.SourceCore.transform,movement.FacingDirection))) continue;
                // Example: 100 damage with two matching ranges of ratio 0.5 gives 100 × 0.5 × 0.5
                // = 25.
                value.SetPoiseDamage(value.PoiseDamageAmount*blockDirection.PoiseDamageRatio);
            }
            
            return value;
        }
    }
}
