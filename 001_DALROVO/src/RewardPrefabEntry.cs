using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DALROVO
{
    /// <summary>
    /// One reward prefab of a room reward with its drop chance: 1 or more always drops, 0 or less
    /// never does.
    /// </summary>
    [Serializable]
    public class RewardPrefabEntry
    {
        [field: SerializeField] public AssetReferenceGameObject Prefab { get; private set; }
        [field: SerializeField] public float Chance { get; private set; } = 1f;
    }
}
