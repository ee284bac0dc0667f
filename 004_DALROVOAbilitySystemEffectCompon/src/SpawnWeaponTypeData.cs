using Sirenix.OdinInspector;
using DALROVO.CoreSystem;
using DALROVO.DALROVOUtilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using WeaponAssetSpawner = DALROVO.WeaponAssetSystem.WeaponAssetSpawner;
using WeaponAssetRuntimeUtility = DALROVO.WeaponAssetSystem.WeaponAssetRuntimeUtility;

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
