using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TelnoLio.Activity.Unity
{
    /// <summary>
    /// Work run after the frame's updates, one key at a time: higher priority first, then in the
    /// order queued. Each run stops after its item count or its time budget, but always runs at
    /// least one item. An item whose condition is false waits for a later frame; an item that
    /// throws is dropped and its failure callback gets the exception.
    /// </summary>
    public sealed class PostUpdateWorkQueue
    {
        private readonly List<Item> items = new List<Item>();
        private long sequence;

        public int Count => items.Count;

        public bool Contains(string key) => items.Exists(item => item.Key == key);

        /// <summary>False for an empty key or a key already queued.</summary>
        public bool Enqueue(string key, Action work, Func<bool> condition = null, int priority = 0, Action<Exception> onFailure = null)
        {
            if (string.IsNullOrEmpty(key) || work == null || Contains(key))
                return false;
            items.Add(new Item { Key = key, Work = work, Condition = condition, Priority = priority, OnFailure = onFailure, Order = sequence++ });
            return true;
        }

        public bool Cancel(string key) => items.RemoveAll(item => item.Key == key) > 0;

        /// <summary>Runs due work; returns how many items ran.</summary>
        public int Run(int maxItems, float budgetMilliseconds)
        {
            if (items.Count == 0)
                return 0;
            items.Sort((a, b) => a.Priority != b.Priority ? b.Priority.CompareTo(a.Priority) : a.Order.CompareTo(b.Order));
            var stopwatch = Stopwatch.StartNew();
            var ran = 0;
            foreach (var item in items.ToArray())
            {
                if (ran > 0 && (ran >= maxItems || stopwatch.Elapsed.TotalMilliseconds >= budgetMilliseconds))
                    break;
                if (!items.Contains(item))
                    continue;
                try
                {
                    if (item.Condition != null && !item.Condition())
                        continue;
                    items.Remove(item);
                    ran++;
                    item.Work();
                }
                catch (Exception exception)
                {
                    items.Remove(item);
                    if (item.OnFailure != null)
                        item.OnFailure(exception);
                    else
                        UnityEngine.Debug.LogException(exception);
                }
            }
            return ran;
        }

        private sealed class Item
        {
            public string Key;
            public Action Work;
            public Func<bool> Condition;
            public int Priority;
            public Action<Exception> OnFailure;
            public long Order;
        }
    }
}
