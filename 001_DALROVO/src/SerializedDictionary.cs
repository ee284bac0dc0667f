using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// A Dictionary that Unity's serializer can store: its pairs are written to parallel key and
    /// value lists before serialization and read back from them after deserialization.
    /// </summary>
    [Serializable]
    public class SerializedDictionary<TKey, TValue> : Dictionary<TKey, TValue>, ISerializationCallbackReceiver
    {
        [SerializeField] private List<TKey> keys = new();
        [SerializeField] private List<TValue> values = new();

        public void OnBeforeSerialize()
        {
            keys.Clear();
            values.Clear();
            foreach (var pair in this)
            {
                keys.Add(pair.Key);
                values.Add(pair.Value);
            }
        }

        /// <summary>
        /// Pairs beyond the shorter list and null keys are dropped; a repeated key keeps its last
        /// value.
        /// </summary>
        public void OnAfterDeserialize()
        {
            Clear();
            int count = Math.Min(keys.Count, values.Count);
            for (int i = 0; i < count; i++)
            {
                if (keys[i] == null) continue;
                this[keys[i]] = values[i];
            }
        }
    }
}
