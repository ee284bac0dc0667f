/*
 * Additional weapon attack options: which weapon it uses (a configured ID, the current primary or
 * the current secondary) and how it is delivered.
 */
using Sirenix.OdinInspector;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum AdditionalWeaponAttackWeaponSource
    {
        ConfiguredWeaponId,
        CurrentPrimary,
        CurrentSecondary
    }

    public enum AdditionalWeaponAttackDeliveryMode
    {
        IndependentAttack,
        AttachToAbilityProjectile,
        MergeToTriggerTarget
    }
}
