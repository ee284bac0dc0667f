/*
 * Runs one installed ability. It builds trigger, condition and effect components from an
 * AbilityDataSO, subscribes every trigger to TriggerAbility, and plays the effects in Order, one
 * after another and asynchronously. Static lists shared by every handler hold the chain of runs
 * now starting (ExecutionChain) and the runs still pending (InFlightExecutions). They block
 * recursion, cap depth, queue async duplicates and push nested cascades to later Update frames. A
 * handler comes from Pool, is set up in OnAdd and goes back to the pool in OnRemove.
 * lifecycleVersion and the global executionEpoch make older runs stop at their next check.
 * ClearTriggerHistory resets all shared execution state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.AbilitySystem.ConditionComponents;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using UnityEngine;
using UnityEngine.Pool;
namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// The IModifierAble callbacks OnComponentsAdded and OnComponentsRemoved add or remove single
    /// components while the handler is live. Each change rebuilds the cached condition, effect and
    /// listener arrays.
    /// </summary>
    public class AbilityHandler : IModifierAble<ComponentData>
    {
        /// <summary>
        /// Raised from UpdateHistory with the handler's core and spawn source. It fires only when
        /// every effect of a run finished without failure and the run is still current at the end.
        /// </summary>
        public static event Action<Core, object> OnTriggerAbility;
        /// <summary>
        /// The pool is built with a create function only, so OnAdd and Init do all the resetting
        /// between uses. OnRemove releases the handler here after Init has cleared it.
        /// </summary>
        [NonSerialized] public static readonly IObjectPool<AbilityHandler> Pool = new ObjectPool<AbilityHandler>(
            createFunc: () => new AbilityHandler()
        );
        /// <summary>
        /// Counts finished runs per spawn source across all handlers. Two abilities installed with
        /// the same source object share one counter. ClearTriggerHistory empties it.
        /// </summary>
        [NonSerialized] public static readonly Dictionary<object, int> TriggerHistory = new();
        // 说明：ClearTriggerHistory 增加全局执行代际，用于打断局部动画尚未恢复的技能表现协程。
        // 所有 static 集合必须在同一执行步骤内清理，防止跨场景残留任何执行状态。
        private static readonly List<AbilityExecutionFrame> ExecutionChain = new();
        // 说明：同步效果调用链只能覆盖调用点前已经串行执行的技能。动画等待完成后仍可能返回协程，
        // 所以异步阶段必须继续维护在飞集合，防止外部 Source 回灌同一技能时无限递归。
        private static readonly List<AbilityExecutionFrame> InFlightExecutions = new();
        /// <summary>
        /// FIFO queue of deferred cascade runs waiting for a later frame.
        /// ExecuteDeferredCascadeEffects also puts a run back here when an earlier run with the
        /// same identity is still in flight. The capacity is a const, so it can be used here even
        /// though it is declared further down.
        /// </summary>
        private static readonly Queue<DeferredAbilityExecution> DeferredCascadeExecutions = new(InitialDeferredCascadeCapacity);
        /// <summary>
        /// Runs nested under a deferred run that just started are pushed here.
        /// TryDequeueDeferredCascadeExecution pops this stack before it touches the root queue, so
        /// a cascade finishes depth-first before the next root run.
        /// </summary>
        private static readonly Stack<DeferredAbilityExecution> DeferredCascadePriorityExecutions = new(InitialDeferredCascadeCapacity);
        /// <summary>
        /// Holds children that are deferred while a deferred run is starting
        /// (deferredCascadeDrainDepth &gt; 0). FlushDeferredCascadeNestedExecutions moves them into
        /// the priority stack after the parent has started.
        /// </summary>
        private static readonly List<DeferredAbilityExecution> DeferredCascadeNestedExecutions = new(InitialDeferredCascadeCapacity);
        // 说明：方法级状态改为栈序释放，避免某些 SO 等待期间另一种 SO 将全局所有者清空。

        private const string ExecutionGuardBlockedEventName = "AbilityExecutionGuardBlocked";
        /// <summary>
        /// Analytics event name, sent once per queue cycle when a handler refuses another async
        /// duplicate trigger.
        /// </summary>
        private const string QueuedAsyncDuplicateOverflowEventName = "AbilityQueuedAsyncDuplicateOverflow";
        /// <summary>
        /// A new run is blocked with StackDepthExceeded once ExecutionChain already holds this many
        /// frames, so the 65th nested frame is refused.
        /// </summary>
        private const int MaxExecutionStackDepth = 64;
        /// <summary>
        /// This caps both the live queue length and the number enqueued since the queue last
        /// drained. Example: 16 enqueued, one started, 15 waiting; a 17th is still refused because
        /// the cycle count is 16.
        /// </summary>
        private const int MaxQueuedAsyncDuplicateTriggers = 16;
        /// <summary>
        /// The frame processor handles at most min(pending, 4) deferred runs per Update. Runs that
        /// are put back in the queue count toward this limit too.
        /// </summary>
        private const int MaxDeferredCascadeExecutionsPerFrame = 4;
        private const int InitialDeferredCascadeCapacity = 64;
        /// <summary>
        /// After the first deferred run in a frame, more runs start only while less than 4 ms of
        /// real time has passed since the frame began.
        /// </summary>
        private const double DeferredCascadeFrameBudgetMilliseconds = 4.0;
        /// <summary>
        /// Values stored under the run key from GetPersistentEffectRestoreStateKey. Unknown is the
        /// default when the key is absent. Pending is written when a qualifying run starts, and
        /// Applied after its bound persistent effect completes.
        /// </summary>
        internal const int PersistentEffectRestoreStateUnknown = -1;
        internal const int PersistentEffectRestoreStatePending = 0;
        internal const int PersistentEffectRestoreStateApplied = 1;
        /// <summary>
        /// Increases by one for every frame built, including blocked ones. Sequence together with
        /// Epoch identifies one run in IsSameExecution. ClearTriggerHistory sets it back to 0 but
        /// also raises the epoch, so pairs are not reused.
        /// </summary>
        private static int executionFrameSequence;
        /// <summary>
        /// Keyed by reason and ability asset. ReportExecutionGuardBlocked sends analytics only when
        /// RegisterAndShouldReport returns true for that pair.
        /// </summary>
        private static readonly SignatureThrottle<(AbilityExecutionGuardBlockReason reason, AbilityDataSO abilityData)> guardBlockThrottle = new(null);
        /// <summary>
        /// Set before a processor loop is started and cleared only in that loop's finally. Because
        /// of it, EnqueueDeferredCascadeExecution starts at most one
        /// ProcessDeferredCascadeExecutions loop at a time.
        /// </summary>
        private static bool deferredCascadeProcessorRunning;
        /// <summary>
        /// Greater than zero only while ExecuteDeferredCascadeEffects is starting a deferred run.
        /// During that time newly deferred children go to the nested buffer instead of the root
        /// queue.
        /// </summary>
        private static int deferredCascadeDrainDepth;
        /// <summary>
        /// True inside InvokeSynchronousEffects. It makes ShouldDeferCascadeEffects return false,
        /// so nested runs execute inline no matter how deep the chain is.
        /// </summary>
        private static bool synchronousEffectsRequired;
        /// <summary>
        /// The source given to OnAdd. Together with core and abilityDataSo it forms the identity
        /// the recursion guard compares, and it is the TriggerHistory key.
        /// </summary>
        private object spawnSource;
        // 说明：Add 阶段的 owner 临时上下文仅在安装返回前存在；技能生命周期由
        // 安装栈持久保存，不能依赖后续某次技能触发或清理方法。
        [NonSerialized] internal static object CurrentOwner;
        /// <summary>
        /// Global generation number shared by all handlers. Each run captures it, and once
        /// ClearTriggerHistory increments it, IsExecutionCurrent fails for every earlier run.
        /// </summary>
        private static int executionEpoch;
        /// <summary>
        /// Taken from CurrentOwner when OnAdd runs and passed to every component this handler
        /// creates, including ones added later through AddComponent.
        /// </summary>
        private object owner;
        private AbilityDataSO abilityDataSo;
        private AbilityInstallReason installReason;
        /// <summary>
        /// Computed once in OnAdd. When true, Add skips the restore-on-add trigger's OnAdd and
        /// calls RestorePersistentEffect on the effects instead.
        /// </summary>
        private bool restorePersistentOnAddEffects;
        /// <summary>
        /// Incremented in both OnAdd and OnRemove and never reset by Init. A run or queued trigger
        /// captured under one use of a pooled handler therefore never matches a later use.
        /// </summary>
        private int lifecycleVersion;
        private bool isActive;
        /// <summary>
        /// Outer key is the base data type (TriggerComponentData, ConditionComponentData or
        /// EffectComponentData). Inner key is the data instance, so the same data object can appear
        /// only once per bucket.
        /// </summary>
        private readonly Dictionary<Type, Dictionary<ComponentData, IAbilityComponentBase>> components = new();
        /// <summary>
        /// These cache arrays are replaced as a whole by RefreshExecutionCaches, never changed in
        /// place. That is why the effects array captured in TriggerAbility stays fixed while
        /// components are added or removed mid-run.
        /// </summary>
        private IAbilityCondition[] conditions = Array.Empty<IAbilityCondition>();
        private IAbilityEffect[] effects = Array.Empty<IAbilityEffect>();
        private IAbilityExecutionListener[] executionListeners = Array.Empty<IAbilityExecutionListener>();
        /// <summary>
        /// Holds one object per type, shared by the effects of the current run through
        /// AbilityExecutionToken. ExecuteEffectsAsync clears it when a run starts and again when a
        /// current run ends.
        /// </summary>
        private readonly Dictionary<Type, object> executionPayloads = new();
        /// <summary>
        /// Triggers held back because this handler's identity was still in flight. They start one
        /// at a time from the finally of the previous run.
        /// </summary>
        private readonly Queue<QueuedAbilityTrigger> queuedAsyncDuplicateTriggers = new();
        private Core core;
        private Core targetCore;
        private int queuedAsyncDuplicateCycleEnqueuedCount;
        private bool queuedAsyncDuplicateOverflowReported;

        /// <summary>
        /// Points at this handler while its components are created or added. Each setter saves the
        /// previous value and restores it in a finally, so nested installs unwind correctly.
        /// </summary>
        internal static AbilityHandler CurrentInstallingHandler { get; private set; }
        /// <summary>
        /// Set only while an effect's synchronous start is running and restored before the await.
        /// Code an effect runs after its first real await sees whatever context is active at that
        /// point.
        /// </summary>
        public static AbilityTriggerContext CurrentContext { get; private set; }
        public static AbilityExecutionToken CurrentExecutionToken { get; private set; }
        
        /// <summary>
        /// The order of steps matters. All run state is reset, then components are built with the
        /// captured owner. The caches must exist before ShouldRestorePersistentOnAddEffects reads
        /// effects, and Add subscribes the triggers last, once everything is ready.
        /// </summary>
        public void OnAdd(object source, Core newCore, AbilityDataSO newDataSo,
            AbilityInstallReason newInstallReason = AbilityInstallReason.Runtime)
        {
            core = newCore;
            spawnSource = source;
            owner = CurrentOwner;
            abilityDataSo = newDataSo;
            installReason = newInstallReason;
            isActive = true;
            // Bumping the version here makes any run left over from the pooled instance's previous
            // use stale.
            lifecycleVersion++;
            executionPayloads.Clear();
            queuedAsyncDuplicateTriggers.Clear();
            queuedAsyncDuplicateCycleEnqueuedCount = 0;
            queuedAsyncDuplicateOverflowReported = false;
            targetCore = null;
            components.Clear();
            
            // Components are created in this order: effects, then conditions, then triggers. Each
            // factory receives the spawn source, core, asset, data, owner and install reason.
            InitializeComponents(newDataSo.EffectData, AbilityComponentFactory.CreateEffect);
            InitializeComponents(newDataSo.ConditionData, AbilityComponentFactory.CreateCondition);
            InitializeComponents(newDataSo.TriggerData, AbilityComponentFactory.CreateTrigger);
            RefreshExecutionCaches();
            restorePersistentOnAddEffects = ShouldRestorePersistentOnAddEffects();
            
            Add();
        }
        
        /// <summary>
        /// Builds a fresh dictionary for one data type and stores it under typeof(TData). A null
        /// data dictionary logs a warning and still stores an empty entry, so later TryGetValue
        /// lookups succeed. Null entries are skipped. If two string keys map to the same data
        /// instance, the second component replaces the first.
        /// </summary>
        private void InitializeComponents<TData, TComponent>(
            Dictionary<string, TData> dataSource,
            Func<object,
                Core,
                AbilityDataSO,
                TData,
                object,
                AbilityInstallReason,
                TComponent> createComponentFunc)
            where TData : ComponentData
            where TComponent : IAbilityComponentBase
        {
            var componentDict = new Dictionary<ComponentData, IAbilityComponentBase>();
            
            if (dataSource == null)
            {
                Debug.LogWarning($"[AbilityHandler] {abilityDataSo.name} 的 {typeof(TData).Name} 字典为空，请检查该 SO 配置");
                components[typeof(TData)] = componentDict;
                return;
            }
            
            foreach (var kvp in dataSource)
            {
                if (kvp.Value == null)
                {
                    Debug.LogWarning(abilityDataSo.name + " component data missing");
                    continue;
                }

                var iaCo = createComponentFunc.Invoke(spawnSource, core, abilityDataSo, kvp.Value, owner,
                    installReason);
                componentDict[kvp.Value] = iaCo;
            }
            
            components[typeof(TData)] = componentDict;
        }

        /// <summary>
        /// Resets a handler before it returns to the pool. lifecycleVersion is left as it is so
        /// that it keeps growing across reuse.
        /// </summary>
        private void Init()
        {
            isActive = false;
            abilityDataSo = null;
            installReason = AbilityInstallReason.Runtime;
            restorePersistentOnAddEffects = false;
            core = null;
            targetCore = null;
            owner = null;
            components.Clear();
            conditions = Array.Empty<IAbilityCondition>();
            effects = Array.Empty<IAbilityEffect>();
            executionListeners = Array.Empty<IAbilityExecutionListener>();
            executionPayloads.Clear();
            queuedAsyncDuplicateTriggers.Clear();
            queuedAsyncDuplicateCycleEnqueuedCount = 0;
            queuedAsyncDuplicateOverflowReported = false;
        }
        
        /// <summary>
        /// Registers with the modifier manager first, then subscribes and adds each component while
        /// this handler is CurrentInstallingHandler. The finally restores the previous installing
        /// handler even when a component's OnAdd throws.
        /// </summary>
        private void Add()
        {
            ComponentModifierManagerBase<AbilityDataSO, AbilityHandler, ComponentData>.RegisterHandler(this, abilityDataSo);

            var previousHandler = CurrentInstallingHandler;
            try
            {
                CurrentInstallingHandler = this;
                foreach (var componentDict in components.Values)
                {
                    foreach (var component in componentDict.Values)
                    {
                        if (component is IAbilityTrigger triggerComponent)
                        {
                            triggerComponent.TriggerConditionCheck += TriggerAbility;
                        }

                        // During a restore, the single restore-on-add trigger is not added, so it
                        // cannot fire the ability a second time. Its effects are replayed directly
                        // below instead.
                        if (!restorePersistentOnAddEffects ||
                            !(component is IRestoreOnAddTrigger))
                        {
                            component.OnAdd();
                        }
                    }
                }

            if (restorePersistentOnAddEffects)
            {
                // Walks the Order-sorted effects cache and restores only effects that implement
                // IRestorePersistentEffect, against this handler's own core.
                for (var i = 0; i < this.effects.Length; i++)
                {
                    if (effects[i] is IRestorePersistentEffect restorable)
                    {
                        restorable.RestorePersistentEffect(core);
                    }
                }
            }
            }
            finally
            {
                CurrentInstallingHandler = previousHandler;
            }
        }

        /// <summary>
        /// Restores only when all of these hold: the install reason is Restore, the core is the
        /// player, there is exactly one trigger and it restores on add, there is exactly one
        /// usage-state condition, and at least one persistent effect exists. With one exact-capable
        /// effect, a stored Applied returns true and Pending returns false. Unknown (key absent,
        /// -1) falls back to LoadPersistedUsage() &gt; 0.
        /// </summary>
        private bool ShouldRestorePersistentOnAddEffects()
        {
            if (installReason != AbilityInstallReason.Restore ||
                core == null || !core.IsPlayer ||
                !HasSingleRestoreOnAddTrigger() ||
                !components.TryGetValue(typeof(ConditionComponentData), out var conditionComponents))
            {
                return false;
            }

            var usageStates = conditionComponents.Values.OfType<IRestoreUsageState>().ToArray();
            if (usageStates.Length != 1)
            {
                return false;
            }
            var persistentEffects = effects.Where(effect => effect is IRestorePersistentEffect).ToArray();
            if (persistentEffects.Length == 0)
            {
                return false;
            }

            // 说明：单效果且使用额度规则已迁移到制作者内容声明时，只能由精确完成标记重放；
            // 剩余使用次数或最新剩余时间只表示删除存档后的全新状态。
            if (persistentEffects.Length == 1 &&
                usageStates[0] is IExactPersistentRestoreUsageState exactState &&
                exactState.SupportsExactPersistentRestore)
            {
                var restoreState = SaveUtilities.LoadRunKey(
                    GetPersistentEffectRestoreStateKey(abilityDataSo),
                    PersistentEffectRestoreStateUnknown);
                if (restoreState == PersistentEffectRestoreStateApplied)
                {
                    return true;
                }
                if (restoreState == PersistentEffectRestoreStatePending)
                {
                    return false;
                }
            }

            return usageStates[0].LoadPersistedUsage() > 0;
        }

        /// <summary>
        /// True only when the trigger bucket holds exactly one component and that component
        /// implements IRestoreOnAddTrigger.
        /// </summary>
        private bool HasSingleRestoreOnAddTrigger()
        {
            return components.TryGetValue(typeof(TriggerComponentData), out var triggerComponents) &&
                   triggerComponents.Count == 1 &&
                   triggerComponents.Values.First() is IRestoreOnAddTrigger;
        }

        /// <summary>
        /// Uses the same player, trigger and usage-state checks as the restore decision, without
        /// checking the install reason. It inspects the run's effect snapshot and succeeds only
        /// when exactly one persistent effect is in it. That effect is the one whose completion
        /// writes Applied.
        /// </summary>
        private bool TryGetExactPersistentRestoreEffect(IAbilityEffect[] effectSnapshot,
            out IAbilityEffect persistentEffect)
        {
            persistentEffect = null;
            if (core == null || !core.IsPlayer || abilityDataSo == null ||
                !HasSingleRestoreOnAddTrigger() ||
                !components.TryGetValue(typeof(ConditionComponentData), out var conditionComponents))
            {
                return false;
            }

            var usageStates = conditionComponents.Values.OfType<IRestoreUsageState>().ToArray();
            if (usageStates.Length != 1 ||
                !(usageStates[0] is IExactPersistentRestoreUsageState exactState) ||
                !exactState.SupportsExactPersistentRestore)
            {
                return false;
            }

            var persistentEffects = effectSnapshot.Where(effect => effect is IRestorePersistentEffect).ToArray();
            if (persistentEffects.Length != 1)
            {
                return false;
            }

            persistentEffect = persistentEffects[0];
            return true;
        }

        // 说明：该状态与玩家长时效状态同属当前进程的局内数据，通过 SaveUtilities 提交到统一存档流程。
        internal static string GetPersistentEffectRestoreStateKey(AbilityDataSO dataSo)
        {
            return dataSo.name + "PersistentEffectRestoreState";
        }

        /// <summary>
        /// Writes only for a player core with an asset assigned, so enemy handlers never touch the
        /// run save.
        /// </summary>
        private void SavePersistentEffectRestoreState(int state)
        {
            if (core != null && core.IsPlayer && abilityDataSo != null)
            {
                SaveUtilities.AddRunKey(GetPersistentEffectRestoreStateKey(abilityDataSo), state);
            }
        }
        
        /// <summary>
        /// Marks the handler inactive and bumps the version before removing components. That way
        /// in-flight runs, queued duplicates and deferred runs all fail their next currency check.
        /// Triggers are unsubscribed before each component's OnRemove. Init and Pool.Release come
        /// last, so the handler must not be used after this call.
        /// </summary>
        public void OnRemove()
        {
            isActive = false;
            lifecycleVersion++;
            queuedAsyncDuplicateTriggers.Clear();
            queuedAsyncDuplicateCycleEnqueuedCount = 0;
            queuedAsyncDuplicateOverflowReported = false;
            ComponentModifierManagerBase<AbilityDataSO, AbilityHandler, ComponentData>.UnregisterHandler(this, abilityDataSo);
            
            foreach (var component in components.Values.SelectMany(componentDict => componentDict.Values))
            {
                if (component is IAbilityTrigger triggerComponent)
                {
                    triggerComponent.TriggerConditionCheck -= TriggerAbility;
                }

                component.OnRemove();
            }
            
            Init();
            Pool.Release(this);
        }

        /// <summary>
        /// Every condition must pass, in cache order; the first failure ends the trigger without a
        /// run. The version, epoch and current effects array are captured once and travel with the
        /// run. Queued and Blocked results return here, with a queued trigger starting later.
        /// </summary>
        public void TriggerAbility(Core target, object source)
        {
            for (var i = 0; i < conditions.Length; i++)
            {
                if (!conditions[i].CheckCondition(target, source))
                {
                    return;
                }
            }
            var triggerVersion = lifecycleVersion;
            var triggerExecutionEpoch = executionEpoch;
            // 说明：触发一次捕获的效果快照不受安装/移除影响；行为的生命周期随后
            // 用 lifecycleVersion 防止残留触发源制造额外副作用。
            var effectSnapshot = effects;
            var startResult = TryEnterExecutionStack(target, source, triggerVersion, triggerExecutionEpoch, effectSnapshot,
                out var executionFrame);
            if (startResult != AbilityExecutionStartResult.Started)
            {
                return;
            }
            StartAbilityExecution(target, source, triggerVersion, triggerExecutionEpoch, effectSnapshot, executionFrame);
        }

        /// <summary>
        /// Listeners and the execute events fire at trigger time even if the effects are deferred.
        /// The finally always takes the frame off ExecutionChain, so the chain reflects only
        /// synchronous nesting. The frame stays in flight until the async run ends, unless an
        /// exception prevented the hand-off.
        /// </summary>
        private void StartAbilityExecution(Core target, object source, int triggerVersion, int triggerExecutionEpoch, IAbilityEffect[] effectSnapshot,
            AbilityExecutionFrame executionFrame)
        {
            var completed = false;
            try
            {
                targetCore = target;
                IAbilityEffect exactPersistentRestoreEffect = null;
                // Pending is written before any effect runs. If the run is interrupted, a later
                // restore reads Pending and does not replay the effect.
                if (TryGetExactPersistentRestoreEffect(effectSnapshot, out exactPersistentRestoreEffect))
                {
                    SavePersistentEffectRestoreState(PersistentEffectRestoreStatePending);
                }
                NotifyExecutionListeners(target);
                SubjectEvent<OnExecuteAbilityEvent, (Core, AbilityDataSO), Core>.Trigger((core, abilityDataSo), target);
                SubjectEvent<OnExecuteAbilityWithContextEvent, (Core, AbilityDataSO), AbilityExecutionEventContext>
                    .Trigger((core, abilityDataSo), new AbilityExecutionEventContext(target, source));
                // Example: top-level run A has chain [A], count 1, and executes now. If A's first
                // effect synchronously triggers B, the chain is [A, B], count 2, so B is deferred.
                if (ShouldDeferCascadeEffects())
                {
                    // 说明：效果反向触发形成的子链不能独占当前帧。先把子链之前已经执行过的效果
                    // 稳定交给外部动画，再在主循环分帧推进，避免递归与大波次积压。
                    EnqueueDeferredCascadeExecution(new DeferredAbilityExecution(this, target, source,
                        triggerVersion,
                        triggerExecutionEpoch, effectSnapshot, exactPersistentRestoreEffect, executionFrame));
                    // A deferred run leaves the in-flight list while it waits.
                    // ExecuteDeferredCascadeEffects adds the same frame back when the run actually
                    // starts.
                    ExitInFlightExecution(executionFrame);
                }
                else
                {
                    ExecuteEffectsAsync(target, source, triggerVersion, triggerExecutionEpoch, effectSnapshot,
                        exactPersistentRestoreEffect, executionFrame).Forget();
                }
                completed = true;
            }
            finally
            {
                ExitExecutionChain(executionFrame);
                if (!completed)
                {
                    ExitInFlightExecution(executionFrame);
                }
            }
        }

        /// <summary>
        /// Defers any run entered while another run on the chain is still starting, except inside
        /// InvokeSynchronousEffects.
        /// </summary>
        private static bool ShouldDeferCascadeEffects()
        {
            return !synchronousEffectsRequired && ExecutionChain.Count >= 2;
        }

        /// <summary>
        /// Saves the previous flag and restores it in a finally, so nested calls keep the outer
        /// setting and an exception cannot leave the flag on.
        /// </summary>
        internal static void InvokeSynchronousEffects(Action<Core> callback, Core target)
        {
            var previous = synchronousEffectsRequired;
            synchronousEffectsRequired = true;
            try
            {
                callback?.Invoke(target);
            }
            finally
            {
                synchronousEffectsRequired = previous;
            }
        }

        /// <summary>
        /// While a deferred run is starting, new deferrals go to the nested buffer so they can run
        /// right after their parent. Otherwise they join the root queue. A processor loop is
        /// started only if none is running.
        /// </summary>
        private static void EnqueueDeferredCascadeExecution(DeferredAbilityExecution execution)
        {
            if (deferredCascadeDrainDepth > 0)
            {
                DeferredCascadeNestedExecutions.Add(execution);
            }
            else
            {
                DeferredCascadeExecutions.Enqueue(execution);
            }
            if (deferredCascadeProcessorRunning)
            {
                return;
            }

            deferredCascadeProcessorRunning = true;
            ProcessDeferredCascadeExecutions().Forget();
        }

        /// <summary>
        /// Always yields at least one Update before the first run, then runs one budgeted frame per
        /// Update until both queues are empty. Exceptions are logged. The finally starts a new loop
        /// if work remains, for example after an exception cut the loop short.
        /// </summary>
        private static async UniTaskVoid ProcessDeferredCascadeExecutions()
        {
            try
            {
                // 说明：本次动画、资源加载或 MonoBehaviour 事件很可能已经请求下一 Update；
                // 至少让出一个 Update，避免把后续波次伪装成当前效果的即时子调用。
                await UniTask.Yield(PlayerLoopTiming.Update);
                while (DeferredCascadeExecutionCount > 0)
                {
                    ProcessDeferredCascadeFrame();
                    if (DeferredCascadeExecutionCount > 0)
                    {
                        await UniTask.Yield(PlayerLoopTiming.Update);
                    }
                }
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                deferredCascadeProcessorRunning = false;
                if (DeferredCascadeExecutionCount > 0)
                {
                    deferredCascadeProcessorRunning = true;
                    ProcessDeferredCascadeExecutions().Forget();
                }
            }
        }

        /// <summary>
        /// Counts the root queue and the priority stack but not the nested buffer, which
        /// ExecuteDeferredCascadeEffects always empties before it returns.
        /// </summary>
        private static int DeferredCascadeExecutionCount =>
            DeferredCascadeExecutions.Count + DeferredCascadePriorityExecutions.Count;

        /// <summary>
        /// The do-while always tries at least one run. Example: 10 pending, so maxProcessed is 4
        /// and at most 4 runs are handled, fewer if 4 ms pass first. The result counts started or
        /// discarded runs, not runs put back in the queue.
        /// </summary>
        private static int ProcessDeferredCascadeFrame()
        {
            if (DeferredCascadeExecutionCount == 0)
            {
                return 0;
            }
            var frameStart = Time.realtimeSinceStartupAsDouble;
            var executed = 0;
            var processed = 0;
            var maxProcessed = Math.Min(DeferredCascadeExecutionCount,
                MaxDeferredCascadeExecutionsPerFrame);
            // 说明：至少执行一个根波次以保证队列前进；预算只阻止后续波次挤进当前帧。
            do
            {
                if (!TryDequeueDeferredCascadeExecution(out var deferredExecution))
                {
                    break;
                }
                if (ExecuteDeferredCascadeEffects(deferredExecution))
                {
                    executed++;
                }
                processed++;
            } while (DeferredCascadeExecutionCount > 0 &&
                     processed < maxProcessed &&
                     (Time.realtimeSinceStartupAsDouble - frameStart) * 1000.0 <
                     DeferredCascadeFrameBudgetMilliseconds);
            return executed;
        }

        /// <summary>
        /// A stale run, a missing handler or a null target is dropped and counted as done. If the
        /// same identity is still in flight, the run goes to the back of the root queue and false
        /// is returned. Otherwise the frame goes back onto both lists and the drain depth is raised
        /// while the run starts, so its own deferred children land in the nested buffer and are
        /// flushed afterward.
        /// </summary>
        private static bool ExecuteDeferredCascadeEffects(DeferredAbilityExecution execution)
        {
            var handler = execution.Handler;
            if (handler == null ||
                !handler.IsExecutionCurrent(execution.LifecycleVersion, execution.ExecutionEpoch) ||
                execution.Target == null)
            {
                return true;
            }

            for (var i = 0; i < InFlightExecutions.Count; i++)
            {
                if (InFlightExecutions[i].Matches(execution.ExecutionFrame.Core, execution.ExecutionFrame.AbilityData,
                        execution.ExecutionFrame.Source))
                {
                    DeferredCascadeExecutions.Enqueue(execution);
                    return false;
                }
            }

            // Clearing the buffer first means only children deferred during this run's start are
            // flushed to the priority stack.
            DeferredCascadeNestedExecutions.Clear();
            InFlightExecutions.Add(execution.ExecutionFrame);
            ExecutionChain.Add(execution.ExecutionFrame);
            deferredCascadeDrainDepth++;
            var asyncStarted = false;
            try
            {
                handler.ExecuteEffectsAsync(execution.Target, execution.Source, execution.LifecycleVersion,
                    execution.ExecutionEpoch, execution.EffectSnapshot, execution.ExactPersistentRestoreEffect,
                    execution.ExecutionFrame).Forget();
                asyncStarted = true;
            }
            finally
            {
                deferredCascadeDrainDepth = Math.Max(0, deferredCascadeDrainDepth - 1);
                ExitExecutionChain(execution.ExecutionFrame);
                if (!asyncStarted)
                {
                    ExitInFlightExecution(execution.ExecutionFrame);
                }
                FlushDeferredCascadeNestedExecutions();
            }
            return true;
        }

        /// <summary>
        /// The priority stack (nested children) always wins over the root queue. An empty result
        /// sets the out value to default and returns false.
        /// </summary>
        private static bool TryDequeueDeferredCascadeExecution(out DeferredAbilityExecution execution)
        {
            if (DeferredCascadePriorityExecutions.Count > 0)
            {
                execution = DeferredCascadePriorityExecutions.Pop();
                return true;
            }
            if (DeferredCascadeExecutions.Count > 0)
            {
                execution = DeferredCascadeExecutions.Dequeue();
                return true;
            }
            execution = default;
            return false;
        }

        /// <summary>
        /// Pushes in reverse so that pops return the original order. Example: nested [X, Y, Z] is
        /// pushed Z, Y, X and pops as X, Y, Z.
        /// </summary>
        private static void FlushDeferredCascadeNestedExecutions()
        {
            for (var i = DeferredCascadeNestedExecutions.Count - 1; i >= 0; i--)
            {
                DeferredCascadePriorityExecutions.Push(DeferredCascadeNestedExecutions[i]);
            }
            DeferredCascadeNestedExecutions.Clear();
        }

        /// <summary>
        /// The identity compared is this handler's core, asset and spawn source, not the target or
        /// source arguments. A match on ExecutionChain is synchronous recursion and is blocked. A
        /// chain of 64 or more frames is blocked. A match among in-flight runs is queued when every
        /// effect allows it and blocked otherwise. Only a Started result adds the frame to both
        /// lists.
        /// </summary>
        private AbilityExecutionStartResult TryEnterExecutionStack(Core target, object source, int triggerVersion,
            int triggerExecutionEpoch, IAbilityEffect[] effectSnapshot,
            out AbilityExecutionFrame executionFrame)
        {
            // A sequence number is used even when the frame is blocked, so sequences have gaps.
            executionFrame = new AbilityExecutionFrame(++executionFrameSequence, executionEpoch, core, abilityDataSo,
                spawnSource);
            for (var i = 0; i < ExecutionChain.Count; i++)
            {
                if (ExecutionChain[i].Matches(core, abilityDataSo, spawnSource))
                {
                    ReportExecutionGuardBlocked(AbilityExecutionGuardBlockReason.DuplicateInFlight,
                        executionFrame,
                        "Recursive ability execution blocked to prevent an infinite loop.");
                    return AbilityExecutionStartResult.Blocked;
                }
            }
            if (ExecutionChain.Count >= MaxExecutionStackDepth)
            {
                ReportExecutionGuardBlocked(AbilityExecutionGuardBlockReason.StackDepthExceeded, executionFrame,
                    $"Ability execution stack exceeded {MaxExecutionStackDepth}; skipped {GetExecutionName(core, abilityDataSo, spawnSource)}.");
                return AbilityExecutionStartResult.Blocked;
            }
            for (var i = 0; i < InFlightExecutions.Count; i++)
            {
                if (InFlightExecutions[i].Matches(core, abilityDataSo, spawnSource))
                {
                    // 说明：异步技能的 Tail 大量使用 Source 作为唯一 Key。短 Delay 会让同一 Key 在
                    // 上一轮完成前再次触发；这里保留一份触发快照，待上一轮退出执行链后顺序补执行。
                    if (CanQueueAsyncDuplicateExecution(effectSnapshot))
                    {
                        if (EnqueueQueuedAsyncDuplicateTrigger(target, source, triggerVersion, triggerExecutionEpoch,
                                effectSnapshot))
                        {
                            return AbilityExecutionStartResult.Queued;
                        }
                        return AbilityExecutionStartResult.Blocked;
                    }

                    ReportExecutionGuardBlocked(AbilityExecutionGuardBlockReason.DuplicateInFlight,
                        executionFrame,
                        "Recursive ability execution blocked to prevent an infinite loop.");
                    return AbilityExecutionStartResult.Blocked;
                }
            }
            InFlightExecutions.Add(executionFrame);
            ExecutionChain.Add(executionFrame);
            return AbilityExecutionStartResult.Started;
        }

        /// <summary>
        /// An empty or null snapshot returns false. A single effect that does not implement the
        /// interface, or that disallows queuing, also makes the whole trigger non-queueable.
        /// </summary>
        private static bool CanQueueAsyncDuplicateExecution(IAbilityEffect[] effectSnapshot)
        {
            if (effectSnapshot == null || effectSnapshot.Length == 0)
            {
                return false;
            }
            for (var i = 0; i < effectSnapshot.Length; i++)
            {
                if (!(effectSnapshot[i] is IQueuedAsyncDuplicateAbilityEffect queuedEffect) ||
                    !queuedEffect.AllowsQueuedAsyncDuplicateTrigger)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Refuses once either the queue length or the count enqueued this cycle reaches 16.
        /// Otherwise it records the trigger with its own captured version, epoch and effect
        /// snapshot.
        /// </summary>
        private bool EnqueueQueuedAsyncDuplicateTrigger(Core target, object source, int triggerVersion,
            int triggerExecutionEpoch, IAbilityEffect[] effectSnapshot)
        {
            if (queuedAsyncDuplicateTriggers.Count >= MaxQueuedAsyncDuplicateTriggers ||
                queuedAsyncDuplicateCycleEnqueuedCount >= MaxQueuedAsyncDuplicateTriggers)
            {
                ReportQueuedAsyncDuplicateOverflow();
                return false;
            }

            queuedAsyncDuplicateCycleEnqueuedCount++;
            queuedAsyncDuplicateTriggers.Enqueue(new QueuedAbilityTrigger(target, source, triggerVersion,
                triggerExecutionEpoch, effectSnapshot));
            return true;
        }

        /// <summary>
        /// Reports at most once per queue cycle. The flag is cleared only when
        /// TryStartNextQueuedAsyncDuplicateTrigger drains the queue.
        /// </summary>
        private void ReportQueuedAsyncDuplicateOverflow()
        {
            if (queuedAsyncDuplicateOverflowReported)
            {
                return;
            }
            queuedAsyncDuplicateOverflowReported = true;
            var payload = new Dictionary<string, object>
            {
                ["core"] = GetCoreName(core),
                ["ability"] = GetAbilityName(abilityDataSo),
                ["source"] = GetSourceName(spawnSource),
                ["queuedCount"] = queuedAsyncDuplicateTriggers.Count,
                ["cycleEnqueuedCount"] = queuedAsyncDuplicateCycleEnqueuedCount,
                ["queueLimit"] = MaxQueuedAsyncDuplicateTriggers,
                ["epoch"] = executionEpoch
            };
            POBAnalytics.LogTimeline(QueuedAsyncDuplicateOverflowEventName, payload);
            POBAnalytics.LogEvent(QueuedAsyncDuplicateOverflowEventName, new Dictionary<string, object>(payload));
            Debug.LogWarning(
                $"[AbilityHandler] Queued async duplicate trigger limit exceeded for {GetExecutionName(core, abilityDataSo, spawnSource)}; skipped trigger.");
        }

        /// <summary>
        /// Called from the finally of a finished run. Stale entries are dropped. The first entry
        /// that enters the stack is started and the method returns, and that run's own finally
        /// calls it again. Only when the queue empties are the cycle counter and overflow flag
        /// reset. Exceptions are logged so they do not escape the caller's finally.
        /// </summary>
        private void TryStartNextQueuedAsyncDuplicateTrigger()
        {
            try
            {
                while (queuedAsyncDuplicateTriggers.Count > 0)
                {
                    var queuedTrigger = queuedAsyncDuplicateTriggers.Dequeue();
                    if (!IsQueuedTriggerCurrent(queuedTrigger))
                    {
                        continue;
                    }
                    if (TryEnterExecutionStack(queuedTrigger.Target, queuedTrigger.Source,
                            queuedTrigger.LifecycleVersion, queuedTrigger.ExecutionEpoch,
                            queuedTrigger.EffectSnapshot, out var queuedExecutionFrame) ==
                        AbilityExecutionStartResult.Started)
                    {
                        StartAbilityExecution(queuedTrigger.Target, queuedTrigger.Source,
                            queuedTrigger.LifecycleVersion,
                            queuedTrigger.ExecutionEpoch, queuedTrigger.EffectSnapshot, queuedExecutionFrame);
                        return;
                    }
                }
                queuedAsyncDuplicateCycleEnqueuedCount = 0;
                queuedAsyncDuplicateOverflowReported = false;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Besides version and epoch, this requires a live core and a non-null target, so a queued
        /// trigger whose target became null is discarded.
        /// </summary>
        private bool IsQueuedTriggerCurrent(QueuedAbilityTrigger queuedTrigger)
        {
            return isActive &&
                   lifecycleVersion == queuedTrigger.LifecycleVersion &&
                   executionEpoch == queuedTrigger.ExecutionEpoch &&
                   core != null &&
                   queuedTrigger.Target != null;
        }

        /// <summary>
        /// Searches from the end, where the newest frame usually sits, and removes only the first
        /// match. When the frame is already gone it does nothing, which lets ExecuteEffectsAsync
        /// call it again after StartAbilityExecution has removed it.
        /// </summary>
        private static void ExitExecutionChain(AbilityExecutionFrame executionFrame)
        {
            for (var i = ExecutionChain.Count - 1; i >= 0; i--)
            {
                if (ExecutionChain[i].IsSameExecution(executionFrame))
                {
                    ExecutionChain.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// Same removal by (sequence, epoch) for the in-flight list. It is a no-op when the frame
        /// is absent, for example when a deferred run already left.
        /// </summary>
        private static void ExitInFlightExecution(AbilityExecutionFrame executionFrame)
        {
            for (var i = InFlightExecutions.Count - 1; i >= 0; i--)
            {
                if (InFlightExecutions[i].IsSameExecution(executionFrame))
                {
                    InFlightExecutions.RemoveAt(i);
                    return;
                }
            }
        }

        /// <summary>
        /// The throttle decides whether anything is reported. The payload holds the reason,
        /// identity, readable chain, depths and frame ids. It goes to both timeline and event
        /// analytics as separate dictionary copies, and the warning is logged only in the editor.
        /// </summary>
        private static void ReportExecutionGuardBlocked(AbilityExecutionGuardBlockReason reason,
            AbilityExecutionFrame incomingFrame, string message)
        {
            if (!guardBlockThrottle.RegisterAndShouldReport((reason, incomingFrame.AbilityData)))
            {
                return;
            }
            var chain = BuildExecutionChain(incomingFrame);
            var payload = new Dictionary<string, object>
            {
                ["reason"] = reason.ToString(),
                ["core"] = GetCoreName(incomingFrame.Core),
                ["ability"] = GetAbilityName(incomingFrame.AbilityData),
                ["source"] = GetSourceName(incomingFrame.Source),
                ["chain"] = chain,
                ["syncDepth"] = ExecutionChain.Count,
                ["inFlightCount"] = InFlightExecutions.Count,
                ["epoch"] = incomingFrame.Epoch,
                ["sequence"] = incomingFrame.Sequence
            };
            POBAnalytics.LogTimeline(ExecutionGuardBlockedEventName, payload);
            POBAnalytics.LogEvent(ExecutionGuardBlockedEventName, new Dictionary<string, object>(payload));
            LogExecutionGuardBlocked($"{message} Chain: {chain}");
        }
        /// <summary>
        /// Because of the Conditional attribute, calls to this method are compiled only when
        /// UNITY_EDITOR is defined.
        /// </summary>
        [System.Diagnostics.Conditional("UNITY_EDITOR")]
        private static void LogExecutionGuardBlocked(string message)
        {
            Debug.LogWarning($"[AbilityHandler] {message}");
        }

        /// <summary>
        /// Lists the chain frames in order. If the chain is empty, the block came from an async
        /// in-flight run, so that matching in-flight frame is added instead. The incoming frame
        /// always comes last. Example: "Player:Fireball@Wand -&gt; Player:Fireball@Wand".
        /// </summary>
        private static string BuildExecutionChain(AbilityExecutionFrame incomingFrame)
        {
            var parts = new List<string>(ExecutionChain.Count + 2);
            for (var i = 0; i < ExecutionChain.Count; i++)
            {
                parts.Add(GetExecutionName(ExecutionChain[i].Core, ExecutionChain[i].AbilityData, ExecutionChain[i].Source));
            }

            if (parts.Count == 0)
            {
                for (var i = 0; i < InFlightExecutions.Count; i++)
                {
                    if (!InFlightExecutions[i].Matches(incomingFrame.Core, incomingFrame.AbilityData,
                            incomingFrame.Source))
                    {
                        continue;
                    }
                    parts.Add(GetExecutionName(InFlightExecutions[i].Core, InFlightExecutions[i].AbilityData,
                        InFlightExecutions[i].Source));
                    break;
                }
            }

            parts.Add(GetExecutionName(incomingFrame.Core, incomingFrame.AbilityData, incomingFrame.Source));
            return string.Join(" -> ", parts);
        }

        /// <summary>
        /// Formats an identity as core:ability@source, with placeholders for null parts.
        /// </summary>
        private static string GetExecutionName(Core core, AbilityDataSO abilityData, object source)
        {
            return $"{GetCoreName(core)}:{GetAbilityName(abilityData)}@{GetSourceName(source)}";
        }

        private static string GetCoreName(Core core)
        {
            return core == null ? "<null core>" : core.name;
        }

        private static string GetAbilityName(AbilityDataSO abilityData)
        {
            return abilityData == null ? "<null ability>" : abilityData.name;
        }

        /// <summary>
        /// A destroyed UnityEngine.Object compares false through Unity's bool conversion and is
        /// named as destroyed rather than read.
        /// </summary>
        private static string GetSourceName(object source)
        {
            return source switch
            {
                null => "<null source>",
                UnityEngine.Object unityObject => unityObject ? unityObject.name : "<destroyed UnityEngine.Object>",
                _ => source.ToString()
            };
        }

        /// <summary>
        /// This runs synchronously until the first incomplete await, so the caller's chain frame is
        /// still present while the early effects start. Each effect is preceded by a currency
        /// check, and a failed or aborted effect ends the run early without updating history. Bound
        /// sweep effects are skipped because their dash source runs them.
        /// </summary>
        private async UniTaskVoid ExecuteEffectsAsync(Core target, object source, int triggerVersion,
            int triggerExecutionEpoch,
            IAbilityEffect[] effectSnapshot,
            IAbilityEffect exactPersistentRestoreEffect,
            AbilityExecutionFrame executionFrame)
        {
            executionPayloads.Clear();
            // Built from the same snapshot the loop walks, so the sweep bindings match the effects
            // being run.
            var dashSweepPlan = BuildDashSweepExecutionPlan(effectSnapshot);
            try
            {
                for (var i = 0; i < effectSnapshot.Length; i++)
                {
                    if (!IsExecutionCurrent(triggerVersion, triggerExecutionEpoch))
                    {
                        return;
                    }
                    var effect = effectSnapshot[i];
                    // A sweep bound to an earlier dash source is run through that source's
                    // ExecuteEffectWithSweepAsync, never on its own.
                    if (dashSweepPlan?.IsBoundSweepEffect(effect) == true)
                    {
                        continue;
                    }
                    // 说明：没有连续冲刺后续段时必须保持基础冲刺的 Effect-only 合同；只有声明
                    // 绑定的过去式效果会把自己的"之前 Dash 清扫 + Source 组合"阻塞到同一来源。
                    IReadOnlyList<IPreviousDashSweepEffect> sweepEffects = null;
                    dashSweepPlan?.TryGetSweepEffects(effect, out sweepEffects);
                    if (!await ExecuteEffectWithContextAsync(effect, target, source, triggerVersion,
                            triggerExecutionEpoch, sweepEffects))
                    {
                        return;
                    }
                    // Applied is written only after the single bound persistent effect finished
                    // successfully and the run is still current.
                    if (ReferenceEquals(effect, exactPersistentRestoreEffect) &&
                        IsExecutionCurrent(triggerVersion, triggerExecutionEpoch))
                    {
                        // 说明：该标记只能在唯一绑定效果整体成功完成后出现，因此不会把剩余
                        // 额度伪装成已经使用的额度。
                        SavePersistentEffectRestoreState(PersistentEffectRestoreStateApplied);
                    }
                }

                if (!IsExecutionCurrent(triggerVersion, triggerExecutionEpoch))
                {
                    return;
                }
                // Reached only when all effects succeeded and the run is still current. Counts the
                // run and raises OnTriggerAbility.
                UpdateHistory();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            finally
            {
                // A stale run leaves the payloads alone, since they may belong to the run that
                // reused this handler.
                if (IsExecutionCurrent(triggerVersion, triggerExecutionEpoch))
                {
                    executionPayloads.Clear();
                }
                // Clears dynamic scale data keyed by this handler, version and epoch, so only this
                // run's entries are affected.
                AbilityDynamicScaleContext.ClearExecution(this, triggerVersion,
                    triggerExecutionEpoch);
                ExitInFlightExecution(executionFrame);
                // A run that completed synchronously is still on the chain; it leaves it here so
                // the next queued duplicate is not blocked as recursion.
                ExitExecutionChain(executionFrame);
                // The next queued duplicate starts only after this frame has left both lists,
                // otherwise its TryEnterExecutionStack would match this run and queue itself
                // again.
                TryStartNextQueuedAsyncDuplicateTrigger();
            }
        }
        
        /// <summary>
        /// The static context and token are set only around the synchronous call that produces the
        /// task and are restored in a finally before awaiting. Other runs that interleave during
        /// the await therefore never see this run's values. An abort exception, thrown
        /// synchronously or from the task, logs a warning; any other exception is logged. Either
        /// way false stops the effect chain.
        /// </summary>
        private async UniTask<bool> ExecuteEffectWithContextAsync(IAbilityEffect effect, Core target, object source,
            int triggerVersion, int triggerExecutionEpoch,
            IReadOnlyList<IPreviousDashSweepEffect> sweepEffects = null)
        {
            var previousContext = CurrentContext;
            var previousExecutionToken = CurrentExecutionToken;
            UniTask executionTask;
            try
            {
                CurrentContext = new AbilityTriggerContext(source);
                CurrentExecutionToken = new AbilityExecutionToken(this, triggerVersion, triggerExecutionEpoch);
                // A dash source with bound sweeps receives them as a group. Any other effect, or a
                // source with no bindings, takes the plain ExecuteEffectAsync path.
                executionTask = sweepEffects != null && effect is IDashSweepSourceEffect sweepSource
                    ? sweepSource.ExecuteEffectWithSweepAsync(target, sweepEffects)
                    : effect.ExecuteEffectAsync(target);
            }
            catch (AbilityEffectAbortException abortException)
            {
                Debug.LogWarning($"[AbilityHandler] {abilityDataSo.name} stopped effect chain: {abortException.Message}");
                return false;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
            finally
            {
                CurrentExecutionToken = previousExecutionToken;
                CurrentContext = previousContext;
            }
            try
            {
                await executionTask;
                return true;
            }
            catch (AbilityEffectAbortException abortException)
            {
                Debug.LogWarning($"[AbilityHandler] {abilityDataSo.name} stopped effect chain: {abortException.Message}");
                return false;
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return false;
            }
        }

        /// <summary>
        /// Binds each sweep that uses the previous dash to the nearest dash source before it.
        /// Example: [DashA, S1, DashB, S2, S3] gives DashA:[S1] and DashB:[S2, S3]. A sweep with no
        /// earlier source stays unbound and runs normally. Returns null when nothing is bound, so
        /// runs without sweeps allocate no plan.
        /// </summary>
        private static DashSweepExecutionPlan BuildDashSweepExecutionPlan(IAbilityEffect[] effectSnapshot)
        {
            if (effectSnapshot == null || effectSnapshot.Length == 0)
            {
                return null;
            }

            IDashSweepSourceEffect latestSource = null;
            DashSweepExecutionPlan plan = null;
            for (var i = 0; i < effectSnapshot.Length; i++)
            {
                var effect = effectSnapshot[i];
                if (effect is IDashSweepSourceEffect source)
                {
                    latestSource = source;
                    continue;
                }
                if (effect is IPreviousDashSweepEffect sweep && sweep.UsesPreviousDashSweep &&
                    latestSource != null)
                {
                    plan ??= new DashSweepExecutionPlan();
                    plan.Add(latestSource, sweep);
                }
            }
            return plan;
        }

        /// <summary>
        /// Maps each dash source to its sweeps in effect order and keeps a set of every bound
        /// sweep. The set lets the execution loop skip those sweeps in constant time.
        /// </summary>
        private sealed class DashSweepExecutionPlan
        {
            private readonly Dictionary<IDashSweepSourceEffect, List<IPreviousDashSweepEffect>> bindings =
                new();
            private readonly HashSet<IAbilityEffect> boundSweepEffects = new();

            public void Add(IDashSweepSourceEffect source, IPreviousDashSweepEffect sweep)
            {
                if (!bindings.TryGetValue(source, out var sweeps))
                {
                    sweeps = new List<IPreviousDashSweepEffect>();
                    bindings[source] = sweeps;
                }
                sweeps.Add(sweep);
                boundSweepEffects.Add(sweep);
            }

            public bool IsBoundSweepEffect(IAbilityEffect effect) => boundSweepEffects.Contains(effect);

            public bool TryGetSweepEffects(IAbilityEffect effect,
                out IReadOnlyList<IPreviousDashSweepEffect> sweepEffects)
            {
                sweepEffects = null;
                if (!(effect is IDashSweepSourceEffect source) ||
                    !bindings.TryGetValue(source, out var sweeps))
                {
                    return false;
                }
                sweepEffects = sweeps;
                return true;
            }
        }

        /// <summary>
        /// A run is current only while the handler is active and neither its lifecycle version nor
        /// the global epoch has changed since the run was captured.
        /// </summary>
        private bool IsExecutionCurrent(int triggerVersion, int triggerExecutionEpoch)
        {
            return isActive && lifecycleVersion == triggerVersion && executionEpoch == triggerExecutionEpoch;
        }

        /// <summary>
        /// TryAdd puts 1 in for the first run of a source; later runs increment the existing count.
        /// </summary>
        private void UpdateHistory()
        {
            if (!TriggerHistory.TryAdd(spawnSource, 1))
            {
                TriggerHistory[spawnSource]++;
            }
            OnTriggerAbility?.Invoke(core, spawnSource);
        }
        
        /// <summary>
        /// After the reset, a processor loop that is already running finds both queues empty and
        /// exits on its own. Installing and owner context, the current context, the token and the
        /// related registries are cleared as well.
        /// </summary>
        public static void ClearTriggerHistory()
        {
            // 说明：先提升代际再清空历史，确保此前协程的下一次运动/等待/补偿判定必然失效。
            executionEpoch++;
            TriggerHistory.Clear();
            ExecutionChain.Clear();
            InFlightExecutions.Clear();
            DeferredCascadeExecutions.Clear();
            DeferredCascadePriorityExecutions.Clear();
            DeferredCascadeNestedExecutions.Clear();
            deferredCascadeDrainDepth = 0;
            executionFrameSequence = 0;
            CurrentOwner = null;
            CurrentInstallingHandler = null;
            CurrentContext = AbilityTriggerContext.Empty;
            CurrentExecutionToken = null;
            ProjectileOverrideManager.Clear();
            AbilityDynamicScaleContext.ClearAll();
            HeldAbilityRegistry.ClearAll();
            TemporaryChildAbilityRegistry.ClearAll();
        }

        /// <summary>
        /// 投射物/特效生成的子 Ability 与父技能共享同一安装栈。否则父级 BatchTriggers
        /// 命中子特效时会因为看不到安装栈，只为子技能创建一个游离 owner 快照。
        /// </summary>
        public static AbilityHandler InstallRuntimeChildAbility(
            object source,
            Core core,
            AbilityDataSO childAbility,
            object owner)
        {
            // The child reads CurrentOwner in OnAdd, so the parent's owner is installed here for
            // that call and the previous owner is put back in the finally, even on failure.
            var previousOwner = CurrentOwner;
            AbilityHandler childHandler = null;
            try
            {
                CurrentOwner = owner;
                childHandler = Pool.Get();
                childHandler.OnAdd(source, core, childAbility, AbilityInstallReason.Runtime);
                return childHandler;
            }
            catch
            {
                // 说明：子技能 Add 失败时释放半初始化 Handler，并让调用方跳过该子特效；
                // 不影响父技能继续安装其他触发器。
                childHandler?.OnRemove();
                throw;
            }
            finally
            {
                CurrentOwner = previousOwner;
            }
        }
        
        /// <summary>
        /// Adds components in list order. An exception from one stops the rest of the list.
        /// </summary>
        public void OnComponentsAdded(object source, List<ComponentData> modifiers)
        {
            foreach (var componentData in modifiers)
            {
                AddComponent(source, componentData);
            }
        }
        
        /// <summary>
        /// Removes components in list order. Data that is not installed is skipped silently by
        /// RemoveComponent.
        /// </summary>
        public void OnComponentsRemoved(object source, List<ComponentData> modifiers)
        {
            foreach (var componentData in modifiers)
            {
                RemoveComponent(componentData);
            }
        }
        
        /// <summary>
        /// Data already present logs a warning and is ignored. The new component is stored, the
        /// caches are rebuilt and its trigger is subscribed before its OnAdd runs, so a trigger
        /// that fires during OnAdd already sees the component. Owner and installing handler are set
        /// for the factory and OnAdd, and restored in the finally.
        /// </summary>
        private void AddComponent(object source, ComponentData data)
        {
            var key = GetTypeKey(data);

            if (!components.TryGetValue(key, out var componentDict))
            {
                componentDict = new Dictionary<ComponentData, IAbilityComponentBase>();
                components[key] = componentDict;
            }

            if (componentDict.ContainsKey(data))
            {
                Debug.LogWarning($"{abilityDataSo.name} already exist! New source {source}{data.GetType().Name} try to add!");
                return;
            }

            var previousOwner = CurrentOwner;
            var previousInstallingHandler = CurrentInstallingHandler;
            IAbilityComponentBase component = null;
            try
            {
                CurrentOwner = owner;
                CurrentInstallingHandler = this;
                component = AbilityComponentFactory.CreateComponent<IAbilityComponentBase, ComponentData>(
                    spawnSource, core, abilityDataSo, data, owner, installReason);
            componentDict[data] = component;
            RefreshExecutionCaches();

            if (component is IAbilityTrigger triggerComponent)
            {
                triggerComponent.TriggerConditionCheck += TriggerAbility;
            }

                component.OnAdd();
            }
            catch
            {
                // 说明：组件 OnAdd 若已订阅或改变游戏状态，失败后必须由同一安装器撤销；
                // 不能只撤销 SO 中的 data，也不能把失败的局部状态继续交给后续逻辑。
                if (component is IAbilityTrigger triggerComponent)
                {
                    triggerComponent.TriggerConditionCheck -= TriggerAbility;
                }
                if (component != null)
                {
                    try
                    {
                        component.OnRemove();
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
                componentDict.Remove(data);
                RefreshExecutionCaches();
                throw;
            }
            finally
            {
                CurrentOwner = previousOwner;
                CurrentInstallingHandler = previousInstallingHandler;
            }
        }
        
        /// <summary>
        /// Missing data returns quietly. The trigger is unsubscribed before OnRemove so it cannot
        /// fire into a half-removed component, and the caches are rebuilt afterward.
        /// </summary>
        private void RemoveComponent(ComponentData data)
        {
            var key = GetTypeKey(data);

            if (!components.TryGetValue(key, out var componentDict) ||
                !componentDict.TryGetValue(data, out var component))
            {
                return;
            }

            if (component is IAbilityTrigger triggerComponent)
            {
                triggerComponent.TriggerConditionCheck -= TriggerAbility;
            }

            component.OnRemove();
            componentDict.Remove(data);
            RefreshExecutionCaches();
        }

        /// <summary>
        /// Conditions are rebuilt before listeners because the listeners are taken from the new
        /// conditions array.
        /// </summary>
        private void RefreshExecutionCaches()
        {
            conditions = BuildExecutionCache<ConditionComponentData, IAbilityCondition>();
            effects = BuildExecutionCache<EffectComponentData, IAbilityEffect>();
            executionListeners = BuildExecutionListeners();
        }

        /// <summary>
        /// Counts first, then fills, so the array has the exact size. With no listeners it returns
        /// the shared empty array.
        /// </summary>
        private IAbilityExecutionListener[] BuildExecutionListeners()
        {
            int count = 0;
            for (int i = 0; i < conditions.Length; i++)
            {
                if (conditions[i] is IAbilityExecutionListener)
                {
                    count++;
                }
            }
            if (count == 0)
            {
                return Array.Empty<IAbilityExecutionListener>();
            }
            var listeners = new IAbilityExecutionListener[count];
            int index = 0;
            for (int i = 0; i < conditions.Length; i++)
            {
                if (conditions[i] is IAbilityExecutionListener listener)
                {
                    listeners[index++] = listener;
                }
            }
            return listeners;
        }

        /// <summary>
        /// Works on the current array reference. One listener's exception is logged and the
        /// remaining listeners still run.
        /// </summary>
        private void NotifyExecutionListeners(Core target)
        {
            var snapshot = executionListeners;
            for (int i = 0; i < snapshot.Length; i++)
            {
                try
                {
                    snapshot[i].OnAbilityExecuted(target);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }

        /// <summary>
        /// Effects are sorted by their Order value; OrderBy is stable, so ties keep dictionary
        /// order. Example: orders 2, 0, 1 run as 0, 1, 2. Conditions and listeners follow
        /// dictionary order. An empty or missing bucket gives the shared empty array.
        /// </summary>
        private T[] BuildExecutionCache<TData, T>()
            where TData : ComponentData
            where T : class
        {
            if (!components.TryGetValue(typeof(TData), out var componentDict) || componentDict.Count == 0)
            {
                return Array.Empty<T>();
            }
            var cache = new T[componentDict.Count];
            var index = 0;
            if (typeof(TData) == typeof(EffectComponentData))
            {
                foreach (var entry in componentDict.OrderBy(entry => ((EffectComponentData)entry.Key).Order))
                {
                    cache[index++] = (T)entry.Value;
                }
                return cache;
            }
            foreach (var component in componentDict.Values)
            {
                cache[index++] = (T)component;
            }
            return cache;
        }
        
        /// <summary>
        /// Data subclasses map to their base bucket. Any other ComponentData type throws, which
        /// stops AddComponent or RemoveComponent before they change anything.
        /// </summary>
        private Type GetTypeKey(ComponentData data)
        {
            return data switch
            {
                TriggerComponentData => typeof(TriggerComponentData),
                ConditionComponentData => typeof(ConditionComponentData),
                EffectComponentData => typeof(EffectComponentData),
                _ => throw new InvalidOperationException($"Unknown component data type: {data.GetType()}")
            };
        }
        
        /// <summary>
        /// Draws each effect against the target of the most recent run. OnAdd and Init set that
        /// target to null.
        /// </summary>
        public void DrawGizmos()
        {
            for (var i = 0; i < effects.Length; i++)
            {
                effects[i].DrawEffectGizmos(targetCore);
            }
        }
        /// <summary>
        /// Ties payload access to one run through handler, version and epoch. Once the run becomes
        /// stale, IsCurrent is false and every payload method refuses. HandlerKey exposes the
        /// handler only as an opaque object.
        /// </summary>
        public sealed class AbilityExecutionToken
        {
            private readonly AbilityHandler handler;
            private readonly int lifecycleVersion;
            private readonly int executionEpoch;

            internal AbilityExecutionToken(AbilityHandler handler, int lifecycleVersion, int executionEpoch)
            {
                this.handler = handler;
                this.lifecycleVersion = lifecycleVersion;
                this.executionEpoch = executionEpoch;
            }

            public bool IsCurrent => handler != null && handler.IsExecutionCurrent(lifecycleVersion, executionEpoch);

            public object HandlerKey => handler;
            public int LifecycleVersion => lifecycleVersion;
            public int ExecutionEpoch => executionEpoch;

            /// <summary>
            /// Stored under the static type argument T. Example: a payload set as Base is not found
            /// by TryGetPayload&lt;Derived&gt;, because typeof(Derived) is a different key. A null
            /// payload is refused.
            /// </summary>
            public bool TrySetPayload<T>(T payload) where T : class
            {
                if (!IsCurrent || payload == null)
                {
                    return false;
                }
                handler.executionPayloads[typeof(T)] = payload;
                return true;
            }

            /// <summary>
            /// After the type-key lookup, the stored object is cast with as; a mismatched stored
            /// object returns false with payload null.
            /// </summary>
            public bool TryGetPayload<T>(out T payload) where T : class
            {
                payload = null;
                if (!IsCurrent || !handler.executionPayloads.TryGetValue(typeof(T), out var storedPayload))
                {
                    return false;
                }
                payload = storedPayload as T;
                return payload != null;
            }

            /// <summary>
            /// 仅当此 Token 仍属于当前执行且 owner 消费槽仍是调用方自己的 payload 实例时移除。
            /// </summary>
            public bool TryConsumePayload<T>(T payload) where T : class
            {
                if (!IsCurrent || payload == null ||
                    !handler.executionPayloads.TryGetValue(typeof(T), out var storedPayload) ||
                    !ReferenceEquals(storedPayload, payload))
                {
                    return false;
                }
                return handler.executionPayloads.Remove(typeof(T));
            }
        }

        /// <summary>
        /// Matches compares the ability identity by reference (core, asset, source) for recursion
        /// and duplicate checks. IsSameExecution compares one specific run by (sequence, epoch) for
        /// removal from the lists.
        /// </summary>
        private readonly struct AbilityExecutionFrame
        {
            public readonly int Sequence;
            public readonly int Epoch;
            public readonly Core Core;
            public readonly AbilityDataSO AbilityData;
            public readonly object Source;

            public AbilityExecutionFrame(int sequence, int epoch, Core core, AbilityDataSO abilityData, object source)
            {
                Sequence = sequence;
                Epoch = epoch;
                Core = core;
                AbilityData = abilityData;
                Source = source;
            }

            public bool Matches(Core core, AbilityDataSO abilityData, object source)
            {
                return ReferenceEquals(Core, core) && ReferenceEquals(AbilityData, abilityData) &&
                       ReferenceEquals(Source, source);
            }

            public bool IsSameExecution(AbilityExecutionFrame other)
            {
                return Sequence == other.Sequence && Epoch == other.Epoch;
            }
        }

        /// <summary>
        /// Keeps everything needed to start a held-back duplicate later, including its own snapshot
        /// and version, so IsQueuedTriggerCurrent can reject it after OnRemove or
        /// ClearTriggerHistory.
        /// </summary>
        private readonly struct QueuedAbilityTrigger
        {
            public readonly Core Target;
            public readonly object Source;
            public readonly int LifecycleVersion;
            public readonly int ExecutionEpoch;
            public readonly IAbilityEffect[] EffectSnapshot;

            public QueuedAbilityTrigger(Core target, object source, int lifecycleVersion, int executionEpoch,
                IAbilityEffect[] effectSnapshot)
            {
                Target = target;
                Source = source;
                LifecycleVersion = lifecycleVersion;
                ExecutionEpoch = executionEpoch;
                EffectSnapshot = effectSnapshot;
            }
        }

        /// <summary>
        /// Carries the original frame, so the deferred run re-enters the lists under the same
        /// (sequence, epoch) and is removed correctly when it ends.
        /// </summary>
        private readonly struct DeferredAbilityExecution
        {
            public readonly AbilityHandler Handler;
            public readonly Core Target;
            public readonly object Source;
            public readonly int LifecycleVersion;
            public readonly int ExecutionEpoch;
            public readonly IAbilityEffect[] EffectSnapshot;
            public readonly IAbilityEffect ExactPersistentRestoreEffect;
            public readonly AbilityExecutionFrame ExecutionFrame;

            public DeferredAbilityExecution(AbilityHandler handler, Core target, object source, int lifecycleVersion,
                int executionEpoch, IAbilityEffect[] effectSnapshot, IAbilityEffect exactPersistentRestoreEffect,
                AbilityExecutionFrame executionFrame)
            {
                Handler = handler;
                Target = target;
                Source = source;
                LifecycleVersion = lifecycleVersion;
                ExecutionEpoch = executionEpoch;
                EffectSnapshot = effectSnapshot;
                ExactPersistentRestoreEffect = exactPersistentRestoreEffect;
                ExecutionFrame = executionFrame;
            }
        }

        private enum AbilityExecutionGuardBlockReason
        {
            DuplicateInFlight,
            StackDepthExceeded
        }

        /// <summary>
        /// Started means the frame was added to both lists and the caller must run it. Queued means
        /// a later run will start it. Blocked means it was dropped.
        /// </summary>
        private enum AbilityExecutionStartResult
        {
            Started,
            Queued,
            Blocked
        }
    }
}
