/*
 * Weapon change options: how the weapon is chosen (fixed data, from a list, from all, or by same
 * rarity) and whether it goes to the inventory or spawns as a pickup.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Sirenix.OdinInspector;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum WeaponChangeMode
    {
        UseFixedData,
        RandomFromList,
        RandomAll,
        RandomSameRarity
    }

    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public enum WeaponDeliveryMode
    {
        AddToInventory,
        SpawnPickup
    }
}
