/*
 * Wraps a serialized affix data asset; its implicit bool conversion is true only when both the
 * instance and its Data are non-null.
 */
using System;
using DALROVO.AbilitySystem;
using DALROVO.ItemData;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    [Serializable]
    public class AffixInstance
    {
        [field: SerializeField] public AffixesDataSO Data { get; private set; }
        public AffixInstance() {}
        public AffixInstance(AffixesDataSO data)
        {
            Data = data;
        }

        public static implicit operator bool(AffixInstance instance) => instance?.Data != null;
    }
}
