/*
 * Hitbox-damage configuration whose runtime dependency is the DamageOnHitboxAction component, with
 * WeaponDamageData for each attack.
 */
using System;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{
    [MovedFrom(true,null,"DALROVO.Runtime")]
    public class DamageOnHitboxActionData : WeaponComponentData<WeaponDamageData>
    {
        public override Type GetDependencyType()
        {
            return typeof(DamageOnHitboxAction);
        }
    }
}
