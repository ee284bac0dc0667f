using System;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DALROVO
{
    /// <summary>
    /// An addressable prefab with its weight in a weighted pick; like ChanceObject, the weight is
    /// not range-checked and Prefab may be unset.
    /// </summary>
    [Serializable]
    public class AddressableChanceObject
    {
        public AssetReferenceT<GameObject> Prefab;
        public float Chance = 1f;
    }
}
