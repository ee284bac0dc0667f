/*
 * Multiplexes one underlying event subscription per group key into a list of listeners kept in
 * priority order. The first Register call for a key attaches a single shared handler to the
 * source. Every Register inserts its callback sorted by descending Order, then by ascending
 * registration sequence. Disposing the returned handle removes that listener, and detaches the
 * source once none remain. All of this state is static per closed TArg type. Dispatch walks a copy
 * of the list, and each callback's exception is logged so that later callbacks still run.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 引用内存搬运工：
    /// 加入 Seq 时间戳实现绝对稳定排序，确保父子寄存器分发绝对不会打架
    /// </summary>
    internal class OrderedRelay<TArg>
    {
        // 【核心：绝对稳定的时间戳】
        // 即使在同一帧内遇到优先级相同的事件，谁先被注册，Seq 就小，谁就绝对优先跑
        private static long _seqGen = 0;

        /// <summary>
        /// Only the attach/detach delegates from the first registration of a key are kept; those
        /// passed later for the same key are ignored.
        /// </summary>
        private static readonly Dictionary<object, Hub> _hubs = new();

        public static IDisposable Register(object groupKey, int order, Action<Action<TArg>> attach, Action<Action<TArg>> detach, Action<TArg> callback)
        {
            if (groupKey == null)
            {
                throw new ArgumentNullException(nameof(groupKey));
            }
            if (attach == null || detach == null || callback == null)
            {
                throw new ArgumentNullException();
            }

            if (!_hubs.TryGetValue(groupKey, out Hub hub))
            {
                hub = new Hub { Attach = attach, Detach = detach };
                // The lambda captures this hub, so dispatch always reads its current Listeners.
                hub.Handler = (TArg arg) => Dispatch(hub, arg);
                _hubs[groupKey] = hub;
                hub.Attach(hub.Handler);
            }

            // Seq is unique and increasing across all keys, so no two nodes ever compare equal.
            var node = new Node { Order = order, Seq = ++_seqGen, Callback = callback };
            // Because nodes never compare equal, BinarySearch returns a negative value and ~idx is
            // the insertion point. Example: with orders [10, 5], a new order-5 node lands after
            // the existing 5.
            int idx = hub.Listeners.BinarySearch(node, Comparer);
            if (idx < 0) idx = ~idx;
            hub.Listeners.Insert(idx, node);

            return new Sub(groupKey, node);
        }

        // Dispatch 用的临时 scratch 列表是 static 的：dispatch 期间不能嵌套重入。
        // 若下游回调（Attach/Detach，或调用方在回调里 Dispose）又触发同一组的 Dispatch，
        // 内层会 Clear 掉外层正在遍历的快照。检测重入后回退为新建独立列表兜底。
        private static readonly List<Node> _dispatchScratch = new(16);
        private static bool _dispatchScratchInUse;

        private static void Dispatch(Hub hub, TArg arg)
        {
            // 快照遍历：回调里触发重新注册/退订安全
            List<Node> snapshot;
            // A nested dispatch builds its own list, so the outer loop's snapshot is not cleared
            // beneath it.
            bool usingScratch = !_dispatchScratchInUse;
            if (usingScratch)
            {
                _dispatchScratchInUse = true;
                snapshot = _dispatchScratch;
                snapshot.Clear();
                snapshot.AddRange(hub.Listeners);
            }
            else
            {
                snapshot = new List<Node>(hub.Listeners);
            }

            try
            {
                for (int i = 0; i < snapshot.Count; i++)
                {
                    try
                    {
                        // Callbacks added during this pass do not run until the next dispatch,
                        // while callbacks removed during this pass still run in it.
                        snapshot[i].Callback(arg);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            finally
            {
                if (usingScratch)
                {
                    // Clearing drops the node references held by the shared list.
                    _dispatchScratch.Clear();
                    _dispatchScratchInUse = false;
                }
            }
        }

        // ---- 内部类 ----
        private sealed class Node
        {
            public int Order;
            public long Seq;
            public Action<TArg> Callback;
        }

        private sealed class Hub
        {
            public Action<TArg> Handler;
            public Action<Action<TArg>> Attach;
            public Action<Action<TArg>> Detach;
            public readonly List<Node> Listeners = new(8);
        }

        private sealed class Sub : IDisposable
        {
            private object key;
            private Node node;

            public Sub(object k, Node n) { key = k; node = n; }

            public void Dispose()
            {
                // A second Dispose does nothing, because key is cleared at the end of the first.
                if (key == null) return;

                // 重入退订按引用精确移除节点
                if (_hubs.TryGetValue(key, out Hub h))
                {
                    // Node does not override equality, so Remove deletes this exact instance.
                    h.Listeners.Remove(node);
                    if (h.Listeners.Count == 0)
                    {
                        // When the last listener leaves, the stored handler is detached and the
                        // hub is dropped; the next Register for this key attaches again.
                        h.Detach(h.Handler);
                        _hubs.Remove(key);
                    }
                }

                key = null; node = null;
            }
        }
        private static readonly IComparer<Node> Comparer = new NodeComparer();
        private sealed class NodeComparer : IComparer<Node>
        {
            public int Compare(Node x, Node y)
            {
                if (ReferenceEquals(x, y)) return 0;
                if (y == null) return -1;
                // Null nodes sort after all non-null nodes.
                if (x == null) return 1;

                // 优先级绝对降序（大数优先）
                int cmp = y.Order.CompareTo(x.Order);
                if (cmp == 0)
                {
                    // --- 当优先级相同时，谁先被 Push 进来谁就有绝对优先级 ---
                    return x.Seq.CompareTo(y.Seq);
                }
                return cmp;
            }
        }
    }
}
