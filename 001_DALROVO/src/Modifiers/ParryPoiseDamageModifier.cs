/*
 * Negates poise damage from hits arriving inside the parry angle range. Attackers whose
 * KnockBackReceiver reports UnStopable super armor are returned unchanged. Otherwise ModifyValue
 * measures the attacker's angle from the entity's facing and sets the damage to zero if
 * ParryDirection contains it.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Modifiers
{
    public class ParryPoiseDamageModifier : PoiseDamageModifier
    {
        private ParryDirection parryDirection;
        private readonly Movement movement;
        private readonly Transform entityTransform;

        public ParryPoiseDamageModifier(ParryDirection parryDirection,Movement movement,Transform entityTransform)
        {
            this.parryDirection = parryDirection;
            this.movement = movement;
            this.entityTransform = entityTransform;
        }
    
        public override PoiseDamageData ModifyValue(PoiseDamageData value)
        {
            var knockBackReceiver = value.SourceCore.GetCoreComponent<KnockBackReceiver>();
            if(knockBackReceiver.CurrentSuperArmorLevel == SuperArmorLevel.UnStopable)
                return value;
            
            // No ratio applies here: a 100-point hit inside the range becomes 0, and one outside
            // stays 100.
            if (parryDirection.IsBetween(CombatUtilities.AngleFromFacingDirection(entityTransform,value.SourceCore.transform,movement.FacingDirection)))
            {
                value.SetPoiseDamage(0);
            }
            
            return value;
        }
    }
}
