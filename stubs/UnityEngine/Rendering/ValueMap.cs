// Stand-in for Unity's engine (UnityEngine): not a Unity type. The values that materials, meshes, mixers,
// directors and override controllers keep by key, held in lists so that Instantiate copies them (the
// object model's copier copies lists and [Serializable] classes, and would share a dictionary).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Serializable]
    internal sealed class ValueMap<TKey, TValue>
    {
        private readonly List<TKey> keys = new List<TKey>();
        private readonly List<TValue> values = new List<TValue>();

        public int Count => keys.Count;

        private int IndexOf(TKey key) => keys.FindIndex(k => EqualityComparer<TKey>.Default.Equals(k, key));

        public bool TryGet(TKey key, out TValue value)
        {
            int i = IndexOf(key);
            value = i >= 0 ? values[i] : default;
            return i >= 0;
        }

        public void Set(TKey key, TValue value)
        {
            int i = IndexOf(key);
            if (i >= 0) values[i] = value;
            else { keys.Add(key); values.Add(value); }
        }

        public bool Remove(TKey key)
        {
            int i = IndexOf(key);
            if (i < 0) return false;
            keys.RemoveAt(i);
            values.RemoveAt(i);
            return true;
        }

        public void Clear() { keys.Clear(); values.Clear(); }

        public void CopyFrom(ValueMap<TKey, TValue> other)
        {
            Clear();
            keys.AddRange(other.keys);
            values.AddRange(other.values);
        }
    }
}
