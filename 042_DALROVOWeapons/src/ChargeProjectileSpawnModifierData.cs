/*
 * Binds the charge projectile spawn component to its per-attack data type through
 * GetDependencyType, adding no fields of its own.
 */
namespace DALROVO.Weapons
{
    using System;
    using UnityEngine;
    using UnityEngine.Scripting.APIUpdating;

    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ChargeProjectileSpawnModifierData : WeaponComponentData<ChargeProjectileSpawnModifierStruct>
    {
        public override Type GetDependencyType() => typeof(ChargeProjectileSpawnModifier);
    }
}
