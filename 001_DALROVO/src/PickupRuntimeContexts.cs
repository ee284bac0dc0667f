/*
 * Four pickup enums: spawn source kinds, spawn statuses, despawn reasons and registry clear
 * reasons. Source kinds and despawn reasons both end with Unknown, which is not zero, so an unset
 * field reads PoolItem or ReturnedToPool rather than Unknown.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public enum PickupSpawnSourceKind
    {
        PoolItem,
        SpawnInfo,
        RefreshPickup,
        RandomItemBlock,
        RoomReward,
        EndlessReward,
        Gacha,
        Pachinko,
        AbilitySpawnObjectFromPool,
        Console,
        InventoryDrop,
        Block,
        StateAction,
        Unknown,
    }

    public enum PickupSpawnStatus
    {
        Active,
        Returned,
        Interacted,
        Missing,
    }

    public enum PickupDespawnReason
    {
        ReturnedToPool,
        RoomExit,
        ClearPool,
        Interaction,
        ManualClear,
        Unknown,
    }

    public enum PickupRegistryClearReason
    {
        SubsystemRegistration,
        RunStart,
        RestartGame,
        MenuReturn,
        Manual,
    }
}
