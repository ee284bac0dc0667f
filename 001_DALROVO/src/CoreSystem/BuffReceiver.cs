/*
 * Tracks every buff on the owning core as BuffHandler objects, indexed by buff type and then by
 * the core that applied them. A flat _active list holds the same handlers so LogicUpdate can tick
 * them each frame. Buffs arrive through core-scoped BuffEvent messages, and each type is capped
 * across all of its sources. They leave through RemoveBuffEvent, room changes, category or stack
 * clears, or a handler's own ReleaseBuffEvent. Released handlers are marked, dropped from both
 * indexes and queued, then returned to a shared static pool on the next LogicUpdate or on disable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.BuffSystem;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.Pool;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// 增益/減益接收器（Stats 的 Child）
    ///
    /// <para>核心功能：</para>
    /// - 管理目標身上所有來源的 BuffHandler（Key: BuffType，由 Effect 指定）
    /// - 透過 EffectReceiver 事件接收施加的 Buff，建立或獲取 BuffHandler 並累加堆疊
    /// - 處理 RemoveBuff 事件，移除指定來源的所有堆疊
    /// - 每幀更新所有 Buff 的計時與狀態
    ///
    /// <para>事件機制：</para>
    /// - 訂閱 BuffEvent 和 RemoveBuffEvent
    /// - 訂閱 ReleaseBuffEvent（由 BuffHandler 播送，通知釋放）
    /// - 透過 ObjectPool 管理 BuffHandler 實例
    /// </summary>
    public class BuffReceiver : CoreComponent
    {
        /// <summary>
        /// One pool is shared by every receiver, and Reset runs on each handler when it is
        /// returned. collectionCheck makes a second Release of the same instance throw, and
        /// handlers released while the pool already holds 10000 are not kept.
        /// </summary>
        private static readonly IObjectPool<BuffHandler> handlerPool = new ObjectPool<BuffHandler>(
            createFunc: () => new BuffHandler(),
            actionOnGet: null,
            actionOnRelease: h => h.Reset(),
            actionOnDestroy: null,
            collectionCheck: true,
            defaultCapacity: 10,
            maxSize: 10000);
        /// <summary>
        /// Outer key is the buff type and inner key is the core that applied it, so each source
        /// owns at most one handler per type and its stacks accumulate there.
        /// </summary>
        public Dictionary<BuffType, Dictionary<Core, BuffHandler>> Buffs { get; private set; } = new();// 目前 Core 身上的所有 Buff

        /// <summary>
        /// Handlers ticked by LogicUpdate; it may briefly hold released or displaced handlers until
        /// the backward sweep at the end of LogicUpdate removes them.
        /// </summary>
        private readonly List<BuffHandler> _active = new();
        /// <summary>
        /// Handlers already marked released but not yet returned to the pool, so their state stays
        /// intact until the next LogicUpdate or disable.
        /// </summary>
        private readonly List<BuffHandler> _pendingRelease = new();
        /// <summary>
        /// Reused scratch set of BuffData objects whose Stats modifiers ResetBuffs strips in one
        /// batch; as a set, two sources sharing one BuffData count once.
        /// </summary>
        private readonly HashSet<object> _lifecycleModifierSources = new();
        /// <summary>
        /// Reused copy of _active that LogicUpdate iterates, because UpdateBuff can release
        /// handlers and change _active mid-loop.
        /// </summary>
        private readonly List<BuffHandler> _snapshot = new(64);

        /// <summary>當前追蹤的活躍 BuffHandler 數量（含尚未執行 LogicUpdate 的新建 handler）。</summary>
        public int ActiveBuffHandlerCount => _active.Count;

        /// <summary>
        /// 取得指定 BuffType 的總堆疊數。
        /// 遍歷所有來源的 handler 計算總棧數。
        /// </summary>
        public int GetTotalStacks(BuffType buffType)
        {
            // A type with no entry, or with a null inner map, counts as zero stacks.
            if (!Buffs.TryGetValue(buffType, out var handlers) || handlers == null)
                return 0;

            var totalStacks = 0;
            foreach (var handler in handlers.Values)
            {
                // Sums across every source and skips released handlers; for example, source A at 3
                // stacks and source B at 1 gives 4.
                if (handler != null && !handler.IsReleased)
                    totalStacks += handler.CurrentStacks;
            }
            return totalStacks;
        }
        #region 存檔 / 讀檔

        public List<BuffHandlerSaveData> SaveBuffs()
        {
            // Wraps SaveBuffsCore in a diagnostics measurement and returns its list.
            return EndlessCardCountDiagnostics.MeasureRuntimeRoute(
                EndlessCardCountDiagnosticRoute.BuffSaveData,
                SaveBuffsCore);
        }

        private List<BuffHandlerSaveData> SaveBuffsCore()
        {
            var result = new List<BuffHandlerSaveData>();

            foreach (var typeDict in Buffs.Values)
            {
                foreach (var kvp in typeDict)
                {
                    var handler = kvp.Value;
                    // A handler is saved only when it is owned by this core, live and holding
                    // stacks. It must also be permanent (duration 0) or have more than 5 seconds
                    // left, and be either not damage-over-time or flagged SaveDoT; a 10 s buff
                    // with 4 s left is dropped.
                    if (handler.BuffOwnerCore == core && !handler.IsReleased && handler.CurrentStacks > 0 &&
                        ((handler.BuffDuration == 0f || handler.RemainingTime > 5f) && (!handler.BuffData.DamageOverTime || handler.BuffData.SaveDoT)))
                    {
                        result.Add(new BuffHandlerSaveData(handler));
                    }
                }
            }

            return result;
        }

        public void LoadBuffs(List<BuffHandlerSaveData> savedBuffs)
        {
            // Loading replaces everything, so current handlers are cleared and queued for release
            // first.
            ResetBuffs();

            foreach (var data in savedBuffs)
            {
                var handler = handlerPool.Get();
                // Every loaded handler is filed under this receiver's own core as its source key,
                // which is why two records of one type collide below.
                handler.Load(data, core);

                if (!Buffs.ContainsKey(data.BuffType))
                    Buffs[data.BuffType] = new Dictionary<Core, BuffHandler>();

                // The save holds one record per source of a type, so a second record of the type
                // adds its stacks to the handler already loaded, whose Stats modifiers share the
                // BuffData source with its own, and its own handler is pooled.
                if (Buffs[data.BuffType].TryGetValue(core, out var loaded))
                {
                    foreach (var kvp in handler.CurrentSourceStacks)
                        loaded.CurrentSourceStacks[kvp.Key] = loaded.CurrentSourceStacks.GetValueOrDefault(kvp.Key) + kvp.Value;
                    handler.ClearForLifecycleCleanup(removeStatModifiers: false);
                    // The merged duplicate never entered _active, so it goes straight to the
                    // pending queue.
                    _pendingRelease.Add(handler);
                    continue;
                }

                Buffs[data.BuffType][core] = handler;
                _active.Add(handler);
            }
        }

        #endregion

        private void OnEnable()
        {
            // All three SubjectEvent subscriptions are keyed to this core, so only events aimed at
            // it arrive here; UnregisterEvents must use the same keys and tuple shapes.
            SubjectEvent<BuffEvent, Core,
                    (string buffSource, Core sourceCore, Dictionary<BuffType, BuffAbleInfo> buffInfos)>
                .Register(core, HandleBuff);

            SubjectEvent<RemoveBuffEvent, Core, string>
                .Register(core, HandleRemoveBuff);

            // Static event shared by all receivers; it is removed again in UnregisterEvents, so a
            // disabled receiver stops reacting to room changes.
            POBSceneManager.OnEnterRoomRemoveBuff += HandleEnterRoomRemoveBuff;

            SubjectEvent<ReleaseBuffEvent, Core, BuffHandler>.Register(core, HandleRelease);
        }

        private void OnDisable()
        {
            // The diagnostics flag is read once so the outer scope and the three inner scopes in
            // OnDisableCore agree for the whole teardown.
            bool diagnosticsEnabled = EndlessCardCountDiagnostics.Enabled;
            EndlessCardCountDiagnosticContext diagnosticContext =
                diagnosticsEnabled
                    ? EndlessCardCountDiagnostics.CaptureRuntimeContext()
                    : EndlessCardCountDiagnosticContext.Empty;

            if (diagnosticsEnabled)
            {
                using var aggregateScope = EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.BuffReceiverOnDisable,
                    diagnosticContext);
                OnDisableCore(diagnosticContext, diagnosticsEnabled);
            }
            else
            {
                OnDisableCore(diagnosticContext, diagnosticsEnabled);
            }
        }

        private void OnDisableCore(
            EndlessCardCountDiagnosticContext diagnosticContext,
            bool diagnosticsEnabled)
        {
            // Order matters: ResetBuffs queues cleared handlers into _pendingRelease, so
            // ReleasePendingHandlers must follow it to return them to the pool in this same
            // disable, and events are dropped last.
            if (diagnosticsEnabled)
            {
                using var scope = EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.BuffReceiverResetBuffs,
                    diagnosticContext);
                ResetBuffs();
            }
            else
            {
                ResetBuffs();
            }

            if (diagnosticsEnabled)
            {
                using var scope = EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.BuffReceiverPendingRelease,
                    diagnosticContext);
                ReleasePendingHandlers();
            }
            else
            {
                ReleasePendingHandlers();
            }

            if (diagnosticsEnabled)
            {
                using var scope = EndlessCardCountDiagnostics.MeasureScope(
                    EndlessCardCountDiagnosticRoute.BuffReceiverUnregisterEvents,
                    diagnosticContext);
                UnregisterEvents();
            }
            else
            {
                UnregisterEvents();
            }
        }

        private void ReleasePendingHandlers()
        {
            foreach (var handler in _pendingRelease)
                handlerPool.Release(handler);
            _pendingRelease.Clear();
        }

        private void UnregisterEvents()
        {
            SubjectEvent<BuffEvent, Core,
                    (string, Core, Dictionary<BuffType, BuffAbleInfo>)>
                .Unregister(core, HandleBuff);

            SubjectEvent<RemoveBuffEvent, Core, string>
                .Unregister(core, HandleRemoveBuff);

            POBSceneManager.OnEnterRoomRemoveBuff -= HandleEnterRoomRemoveBuff;

            SubjectEvent<ReleaseBuffEvent, Core, BuffHandler>
                .Unregister(core, HandleRelease);
        }

        public override void LogicUpdate()
        {
            // Handlers marked released during the previous frame go to the pool only now, after
            // the code that released them has finished with them.
            if (_pendingRelease.Count > 0)
            {
                foreach (var handler in _pendingRelease)
                    handlerPool.Release(handler);
                _pendingRelease.Clear();
            }

            // 快照後 UpdateBuff，期間可能觸發 HandleRelease 更動 Buffs / _active
            _snapshot.Clear();
            _snapshot.AddRange(_active);

            foreach (var handler in _snapshot)
            {
                // Skips handlers that an earlier UpdateBuff in this same loop released or
                // displaced.
                if (IsStillTracked(handler) && !handler.IsReleased)
                    handler.UpdateBuff();
            }

            // 回掃 _active 處理期間被外部（同幀事件 / 重複呼叫）Release 的 handler
            for (int i = _active.Count - 1; i >= 0; i--)
            {
                // Walking backward lets RemoveAt run without skipping the element that shifts into
                // the removed slot.
                BuffHandler h = _active[i];
                if (h.IsReleased || !IsStillTracked(h))
                    _active.RemoveAt(i);
            }
        }

        private bool IsStillTracked(BuffHandler handler)
        {
            if (handler == null) return false;
            if (!handler.BuffData) return false;
            if (handler.BuffOwnerCore != core) return false;
            if (!Buffs.TryGetValue(handler.BuffData.BuffType, out var byCore))
                return false;
            // A handler is tracked only if the slot for its type and source holds this exact
            // instance, so one replaced by a newer handler under the same key fails the reference
            // check.
            return byCore.TryGetValue(handler.SourceCore, out var current) && ReferenceEquals(current, handler);
        }

        /// <summary>
        /// 進入房間時清除房間範圍的效果（過場房間除外）
        /// - RemoveAllWhenRoomChange = true → 整組移除
        /// - ReMoveWhenRoomChange = true → 移除一層
        /// </summary>
        private void HandleEnterRoomRemoveBuff()
        {
            // In a transition room no buff is touched.
            if (POBSceneManager.CurrentRoomType == RoomType.TransitionRoom) return;

            // Both levels are copied with ToList because removing stacks can release a handler and
            // delete entries from these dictionaries during the loop.
            foreach (var buffTypeAll in Buffs.Values.ToList())
            {
                foreach (var handler in buffTypeAll.Values.ToList())
                {
                    // A type flagged for full removal loses all its stacks, even if it also sets
                    // the one-stack flag.
                    if (handler.BuffData.RemoveAllWhenRoomChange)
                    {
                        handler.RemoveAllStack();
                    }
                    else if (handler.BuffData.ReMoveWhenRoomChange)
                    {
                        handler.RemoveStack();
                    }
                }
            }
        }
        
        private void HandleRemoveBuff(string source)
        {
            foreach (var buffTypeAll in Buffs.Values.ToList())
            {
                foreach (var handler in buffTypeAll.Values.ToList())
                {
                    // Every handler, of any type or source core, is asked to drop the stacks
                    // recorded under this source string.
                    handler.RemoveSourceAllStack(source);
                }
            }
        }

        /// <summary>
        /// 接收 BuffEvent，建立或獲取 BuffHandler 並累加堆疊
        /// </summary>
        private void HandleBuff(
            (string buffSource, Core sourceCore, Dictionary<BuffType, BuffAbleInfo> buffInfos) context)
        {
            // Buffs sent while the object is inactive in the hierarchy are discarded, not queued.
            if (!gameObject.activeInHierarchy)
                return;

            foreach (var kvp in context.buffInfos)
            {
                CreateOrAddBuffHandler(context.buffSource, context.sourceCore, kvp.Key, kvp.Value);
            }
        }

        private void ResetBuffs()
        {
            _lifecycleModifierSources.Clear();
            // Stats modifiers are removed in one call, keyed by distinct BuffData, before any
            // handler is cleared.
            foreach (var handler in _active)
            {
                if (handler.HasLifecycleStatModifiersToClear())
                    _lifecycleModifierSources.Add(handler.BuffData);
            }

            if (_lifecycleModifierSources.Count > 0)
            {
                var owner = core.GetCoreComponent<Stats>();
                if (owner != null)
                    owner.RemoveAllModifiersFromSources(_lifecycleModifierSources);
                _lifecycleModifierSources.Clear();
            }

            foreach (var handler in _active)
            {
                // Only handlers for which ClearForLifecycleCleanup returns true are queued for the
                // pool.
                if (handler.ClearForLifecycleCleanup())
                    _pendingRelease.Add(handler);
            }

            // Both indexes are emptied, so nothing cleared here is ticked again or found by
            // IsStillTracked.
            _active.Clear();
            Buffs.Clear();
        }

        private void CreateOrAddBuffHandler(string buffSource, Core sourceCore, BuffType buffType,
            BuffAbleInfo info)
        {
            if (!Buffs.TryGetValue(buffType, out var byCore))
            {
                byCore = new Dictionary<Core, BuffHandler>();
                Buffs.Add(buffType, byCore);
            }

            // A repeat application from the same source adds stacks to its existing handler
            // instead of creating a second one.
            if (byCore.TryGetValue(sourceCore, out var existing))
            {
                AddStacksToHandler(buffSource, existing, info);
                return;
            }

            var newHandler = handlerPool.Get();
            // A type with no asset entry gets no registered handler and no stacks.
            if (!POBAssets.BuffByType.TryGetValue(buffType, out var match))
            {
                return;
            }
            newHandler.Init(match, sourceCore, core);

            // The handler is registered before stacks are added, so the cap check below sees it at
            // zero stacks.
            byCore[sourceCore] = newHandler;
            _active.Add(newHandler);

            AddStacksToHandler(buffSource, newHandler, info);
        }

        /// <summary>
        /// 新增指定數量的堆疊到 BuffHandler
        /// </summary>
        private void AddStacksToHandler(string source, BuffHandler handler, BuffAbleInfo info)
        {
            // Requested stacks are resolved against the handler's BuffData, and a zero or negative
            // request does nothing.
            var stacksToAdd = info.GetEffectiveStacks(handler.BuffData);
            if (stacksToAdd <= 0) return;

            // The cap is the handler's MaxStacks measured against the total of every source of
            // this type. For example, MaxStacks 5 with sources at 3 and 1 leaves 1, so a request
            // for 3 adds only 1.
            var remainingStacks = GetRemainingStacksForBuffType(handler);
            if (remainingStacks <= 0)
            {
                // With the type already at its cap, the full request is passed through only when
                // this handler alone is at its own maximum; otherwise nothing is added.
                if (handler.CurrentStacks >= handler.MaxStacks)
                    handler.AddStacks(source, stacksToAdd);
                return;
            }

            handler.AddStacks(source, Mathf.Min(stacksToAdd, remainingStacks));
        }

        private int GetRemainingStacksForBuffType(BuffHandler handler)
        {
            if (handler?.BuffData == null)
                return 0;
            // A type absent from Buffs has its whole MaxStacks available.
            if (!Buffs.TryGetValue(handler.BuffData.BuffType, out _))
                return handler.MaxStacks;

            // Clamped at zero, so a total above the cap never yields a negative allowance.
            return Mathf.Max(0, handler.MaxStacks - GetTotalStacks(handler.BuffData.BuffType));
        }

        #region Buff Event Handling

        private void HandleRelease(BuffHandler handler)
        {
            if (handler == null)
                return;
            // Already-released handlers are ignored, so a handler announcing release twice is
            // queued once, as the pool's collection check requires.
            if (handler.IsReleased)
                return;

            _active.Remove(handler);

            bool removedEntireBuffType = false;
            if (handler.BuffData != null && Buffs.TryGetValue(handler.BuffData.BuffType, out var byCore))
            {
                // The slot is cleared only if it still holds this instance, so releasing a
                // displaced handler leaves its replacement in place.
                if (byCore.TryGetValue(handler.SourceCore, out var current) && ReferenceEquals(current, handler))
                    byCore.Remove(handler.SourceCore);

                // Removing the last source of a type drops the type entry entirely.
                if (byCore.Count == 0)
                {
                    Buffs.Remove(handler.BuffData.BuffType);
                    removedEntireBuffType = true;
                }
            }

            // 該 BuffType 全部移除時，其 Stats Modifier 必須一起移除
            if (removedEntireBuffType && handler.BuffData != null)
            {
                // Modifiers are keyed by the BuffData that all sources of a type share, so they
                // are stripped only when no source remains; releasing one of several sources
                // leaves them.
                var stats = core.GetCoreComponent<Stats>();
                if (stats != null)
                {
                    stats.RemoveAllModifierFromSource(handler.BuffData);
                }
            }

            // The handler is marked before it is queued, so IsStillTracked, LogicUpdate and any
            // later HandleRelease all see it as gone.
            handler.MarkAsReleased();
            _pendingRelease.Add(handler);
        }

        #endregion

        #region 全局 Buff 清理

        /// <summary>
        /// 進入新的 Run 時，清除此接收器上所有 Buff
        /// </summary>
        public void ClearAllBuffsForNewRun()
        {
            // Handlers are cleared and queued here, and reach the pool on the next LogicUpdate or
            // disable.
            ResetBuffs();
        }

        /// <summary>
        /// 清除指定的 Buff（用於卡片需求扣除場景）
        /// </summary>
        public void ClearBuffs(Dictionary<BuffType, BuffAbleInfo> buffsToClear)
        {
            foreach (var kvp in buffsToClear)
            {
                var buffType = kvp.Key;
                var buffInfo = kvp.Value;

                if (!Buffs.TryGetValue(buffType, out var byCore))
                    continue;

                if (!POBAssets.BuffByType.TryGetValue(buffType, out var match))
                    continue;
                // The amount to remove is resolved against the asset BuffData, not any one
                // handler's data.
                var stacksToRemove = buffInfo.GetEffectiveStacks(match);

                if (stacksToRemove <= 0) continue;

                // 逐步移除堆疊，直到達到需求
                foreach (var handler in byCore.Values.ToList())
                {
                    // Sources are drained in dictionary order, subtracting what each actually gave
                    // up; for example, needing 4 with sources at 3 and 2 takes 3, then 1.
                    if (stacksToRemove <= 0) break;

                    int removed = RemoveStacksFromHandler(handler, stacksToRemove);
                    stacksToRemove -= removed;
                }
            }
        }

        /// <summary>
        /// 清除指定類別的所有 Buff
        /// </summary>
        public void ClearBuffCategories(IEnumerable<BuffCategoryType> categories)
        {
            if (categories == null)
                return;

            // A set gives a constant-time category check for each type.
            var categorySet = new HashSet<BuffCategoryType>(categories);

            // Keys are copied because entries are removed inside the loop.
            foreach (var buffType in Buffs.Keys.ToList())
            {
                if (POBAssets.BuffByType.TryGetValue(buffType, out var buffData) &&
                    categorySet.Contains(buffData.BuffCategoryType))
                {
                    if (Buffs.TryGetValue(buffType, out var byCore))
                    {
                        foreach (var handler in byCore.Values.ToList())
                            handler.RemoveAllStack();
                    }
                    // The type entry is dropped after its stacks are removed, whether or not a
                    // release already removed it.
                    Buffs.Remove(buffType);
                }
            }
        }

        /// <summary>
        /// 從指定 Handler 移除指定數量的堆疊
        /// </summary>
        private static int RemoveStacksFromHandler(BuffHandler handler, int stacksToRemove)
        {
            // A null handler or a non-positive count removes nothing and reports 0; otherwise the
            // removed count comes from RemoveStacks with a null source.
            if (handler == null || stacksToRemove <= 0)
                return 0;

            return handler.RemoveStacks(null, stacksToRemove);
        }

        #endregion
    }
}
