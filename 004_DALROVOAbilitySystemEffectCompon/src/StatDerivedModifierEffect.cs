/*
 * Adds a modifier to one stat of a target whose amount is derived from another stat, read from the
 * target itself or from its summon owner, and can also put a -1 PercentMult on the source stat.
 * The effect keeps one ActiveTargetState per target Core. Each execution resolves the target and
 * source Stats, reuses or creates that state and calls Refresh, which replaces the previous
 * derived modifier. In continuous mode the state listens to the source stat's OnValueChange. The
 * static SuppressionCoordinator lets a read lift every suppression on a stat and restore it
 * without starting refreshes.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Presentation, "属性派生修改", "根据一个属性的当前值或最大值，为另一个属性添加派生 Modifier。", "用于法强转攻击力、血量按比例增加攻击力、召唤物继承召唤者属性等派生效果。SourceCoreMode 默认 SameAsTarget，保持从目标自身读取来源属性；SummonOwner 会从召唤物 OwnerCore 读取来源属性，解析失败时跳过本次执行，并清理本 Effect 已经在该目标上添加的派生 Modifier 与订阅。RefreshMode 可选择触发后持续追踪来源属性，或每次 Trigger 只做一次快照刷新；SuppressSource 仅用于 SameAsTarget 转换来源属性，SummonOwner 模式不会压制召唤者属性。")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class StatDerivedModifierEffectData : EffectComponentData<StatDerivedModifierEffect>
    {
        [field: SerializeField, Tooltip("读取该属性作为派生计算来源。")] public StatType SourceStatType { get; private set; } = StatType.AbilityPower;
        [field: SerializeField, Tooltip("派生 Modifier 会添加到该属性。")] public StatType TargetStatType { get; private set; } = StatType.AttackDamage;
        [field: SerializeField, Tooltip("目标 Modifier 数值 = 来源属性取值 * 换算倍率。")] public float Ratio { get; private set; } = 1f;
        [field: SerializeField, Tooltip("派生 Modifier 使用的 StatModType。")] public DALROVO.ModifierSystem.StatModType ModifierType { get; private set; } = DALROVO.ModifierSystem.StatModType.Flat;
        [field: SerializeField, Tooltip("SameAsTarget 从目标自身读取来源属性；SummonOwner 从召唤者读取来源属性，用于无人机等召唤物继承玩家属性。")] public DerivedStatSourceCoreMode SourceCoreMode { get; private set; } = DerivedStatSourceCoreMode.SameAsTarget;
        [field: SerializeField, Tooltip("Max 用于读取属性最大值，Current 用于读取当前值。")] public DerivedStatSourceValueMode SourceValueMode { get; private set; }
        [field: SerializeField, Tooltip("开启后额外给来源属性添加 PercentMult -1，用于完整转换来源属性。")] public bool SuppressSource { get; private set; } = false;
        [field: SerializeField, Tooltip("ContinuousAfterTrigger 会在触发后持续追踪来源属性变化；SnapshotOnTrigger 只在每次 Trigger 时按当时来源属性刷新一次。")] public DerivedStatRefreshMode RefreshMode { get; private set; } = DerivedStatRefreshMode.ContinuousAfterTrigger;

        /// <summary>
        /// Returns true only when it had to change the data. SuppressSource is turned off when
        /// SourceCoreMode is SummonOwner, and every other combination is left as is and returns
        /// false.
        /// </summary>
        public override bool NeedValidate()
        {
            if (SourceCoreMode != DerivedStatSourceCoreMode.SummonOwner || !SuppressSource)
                return false;

            SuppressSource = false;
            Debug.LogWarning("StatDerivedModifierEffectData disabled SuppressSource because SourceCoreMode is SummonOwner.");
            return true;
        }
    }

    [MovedFrom(true, null, "POB.Runtime", null)]
    public class StatDerivedModifierEffect : EffectComponent<StatDerivedModifierEffectData>
    {
        /// <summary>
        /// Keeps one state per target Core, so each target has its own modifiers and subscription.
        /// Entries leave only through ClearActiveTarget or OnRemove.
        /// </summary>
        private readonly Dictionary<Core, ActiveTargetState> activeTargets = new();

        public override void ExecuteEffect(Core target)
        {
            if (!TryResolveTarget(target, out var targetCore)) return;
            // Deriving a stat from itself on the same Stats is refused before anything is touched,
            // so any existing state for the target stays as it was.
            if (data.SourceCoreMode == DerivedStatSourceCoreMode.SameAsTarget && data.SourceStatType == data.TargetStatType)
            {
                Debug.LogWarning($"StatDerivedModifierEffect skipped: SourceStatType and TargetStatType are both {data.SourceStatType}.");
                return;
            }

            var targetStats = targetCore.GetCoreComponent<Stats>();
            if (!targetStats)
            {
                // A failed lookup drops what this effect already added to the target, so no stale
                // modifier is left behind.
                ClearActiveTarget(targetCore);
                Debug.LogWarning($"StatDerivedModifierEffect skipped: target {targetCore.name} has no Stats component.");
                return;
            }

            if (!TryResolveSourceStats(targetCore, targetStats, out var sourceStats))
            {
                ClearActiveTarget(targetCore);
                Debug.LogWarning($"StatDerivedModifierEffect skipped: source stats could not be resolved for {targetCore.name} with SourceCoreMode {data.SourceCoreMode}.");
                return;
            }

            // Repeated executions on the same target reuse its state, so Refresh replaces the
            // earlier derived modifier instead of stacking a second one.
            if (!activeTargets.TryGetValue(targetCore, out var state))
            {
                state = new ActiveTargetState(targetStats);
                activeTargets.Add(targetCore, state);
            }

            state.Refresh(data, sourceStats);
        }

        /// <summary>
        /// Disposing before removal takes this effect's modifiers and subscription off the target;
        /// targets with no state are ignored.
        /// </summary>
        private void ClearActiveTarget(Core targetCore)
        {
            if (!activeTargets.TryGetValue(targetCore, out var state))
                return;

            state.Dispose();
            activeTargets.Remove(targetCore);
        }

        /// <summary>
        /// Disposes every state, which unsubscribes it and removes its derived and suppression
        /// modifiers, then forgets all targets.
        /// </summary>
        public override void OnRemove()
        {
            foreach (var state in activeTargets.Values)
            {
                state.Dispose();
            }

            activeTargets.Clear();
        }

        private bool TryResolveSourceStats(Core targetCore, Stats targetStats, out Stats sourceStats)
        {
            sourceStats = null;
            switch (data.SourceCoreMode)
            {
                case DerivedStatSourceCoreMode.SameAsTarget:
                    sourceStats = targetStats;
                    // Uses the Unity object bool conversion, so a destroyed Stats counts as
                    // unresolved.
                    return sourceStats;
                case DerivedStatSourceCoreMode.SummonOwner:
                    // A target that is not a registered summon, that has a null handle or that has
                    // no owner resolves to no source. So does an owner whose Stats is missing or
                    // destroyed.
                    var ownerCore = Summon.SummonRuntime.TryGetHandle(targetCore, out var summonHandle) && summonHandle != null
                        ? summonHandle.OwnerCore
                        : null;
                    return ownerCore != null &&
                           ownerCore.TryGetCoreComponent(out sourceStats) &&
                           sourceStats;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Static and shared by all effect instances, so suppressions that different effects place
        /// on the same Stats and stat type are lifted together whenever any of them reads that
        /// stat.
        /// </summary>
        private static class SuppressionCoordinator
        {
            /// <summary>
            /// For each Stats and source stat type, the states that currently hold a suppression
            /// modifier on it.
            /// </summary>
            private static readonly Dictionary<SuppressionKey, List<ActiveTargetState>> StatesBySource = new();
            /// <summary>
            /// Number of open reads per key; a key whose count reaches zero is removed rather than
            /// stored.
            /// </summary>
            private static readonly Dictionary<SuppressionKey, int> ReadDepthBySource = new();

            /// <summary>
            /// Raises the read depth first, then takes off each registered suppression that is
            /// currently applied. The returned scope puts back just those and lowers the depth, so
            /// callers must dispose it once the read is done.
            /// </summary>
            public static IDisposable RemoveSuppressionsForRead(Stats stats, StatType sourceStatType)
            {
                var key = new SuppressionKey(stats, sourceStatType);
                IncrementReadDepth(key);

                var removedStates = new List<ActiveTargetState>();
                if (StatesBySource.TryGetValue(key, out var states))
                {
                    // Iterates a copy, so the list can change during the loop without breaking
                    // enumeration.
                    foreach (var state in states.ToArray())
                    {
                        if (state.TryRemoveSuppressionForRead())
                        {
                            removedStates.Add(state);
                        }
                    }
                }

                return new SuppressionReadScope(key, removedStates);
            }

            /// <summary>
            /// True while any read scope for this Stats and stat type is open; nested scopes keep
            /// it true until the outermost one ends.
            /// </summary>
            public static bool IsReadInProgress(Stats stats, StatType sourceStatType)
            {
                return ReadDepthBySource.TryGetValue(new SuppressionKey(stats, sourceStatType), out var depth) && depth > 0;
            }

            public static void Register(ActiveTargetState state, Stats stats, StatType sourceStatType)
            {
                var key = new SuppressionKey(stats, sourceStatType);
                if (!StatesBySource.TryGetValue(key, out var states))
                {
                    states = new List<ActiveTargetState>();
                    StatesBySource.Add(key, states);
                }

                if (!states.Contains(state))
                {
                    states.Add(state);
                }
            }

            public static void Unregister(ActiveTargetState state, Stats stats, StatType sourceStatType)
            {
                var key = new SuppressionKey(stats, sourceStatType);
                if (!StatesBySource.TryGetValue(key, out var states))
                {
                    return;
                }

                states.Remove(state);
                if (states.Count == 0)
                {
                    StatesBySource.Remove(key);
                }
            }

            private static void IncrementReadDepth(SuppressionKey key)
            {
                ReadDepthBySource.TryGetValue(key, out var depth);
                ReadDepthBySource[key] = depth + 1;
            }

            private static void DecrementReadDepth(SuppressionKey key)
            {
                if (!ReadDepthBySource.TryGetValue(key, out var depth)) return;

                // Depth 2 becomes 1, and depth 1 removes the key, which matches IncrementReadDepth
                // treating a missing key as 0.
                if (depth <= 1)
                {
                    ReadDepthBySource.Remove(key);
                    return;
                }

                ReadDepthBySource[key] = depth - 1;
            }

            private readonly struct SuppressionKey : IEquatable<SuppressionKey>
            {
                private readonly int statsInstanceId;
                private readonly StatType sourceStatType;

                public SuppressionKey(Stats stats, StatType sourceStatType)
                {
                    statsInstanceId = (object)stats == null ? 0 : stats.GetInstanceID();
                    this.sourceStatType = sourceStatType;
                }

                public bool Equals(SuppressionKey other)
                {
                    return statsInstanceId == other.statsInstanceId && sourceStatType == other.sourceStatType;
                }

                public override bool Equals(object obj)
                {
                    return obj is SuppressionKey other && Equals(other);
                }

                public override int GetHashCode()
                {
                    // Mixes both fields: instance ID 10 with a stat type of value 3 gives 3970 ^ 3
                    // = 3969.
                    return (statsInstanceId * 397) ^ (int)sourceStatType;
                }
            }

            private sealed class SuppressionReadScope : IDisposable
            {
                private readonly SuppressionKey key;
                private readonly List<ActiveTargetState> removedStates;
                private bool disposed;

                public SuppressionReadScope(SuppressionKey key, List<ActiveTargetState> removedStates)
                {
                    this.key = key;
                    this.removedStates = removedStates;
                }

                /// <summary>
                /// Restores in reverse order of removal. The finally block lowers the read depth
                /// and marks the scope done even if a restore throws, and any later call returns at
                /// once.
                /// </summary>
                public void Dispose()
                {
                    if (disposed)
                    {
                        return;
                    }

                    try
                    {
                        for (var i = removedStates.Count - 1; i >= 0; i--)
                        {
                            removedStates[i].RestoreSuppressionAfterRead();
                        }
                    }
                    finally
                    {
                        DecrementReadDepth(key);
                        disposed = true;
                    }
                }
            }
        }

        /// <summary>
        /// Holds what one effect applied to one target: the derived modifier on the target stat, an
        /// optional suppression modifier on the source stat, and the subscription used for
        /// continuous refresh.
        /// </summary>
        private sealed class ActiveTargetState
        {
            /// <summary>
            /// Two separate source objects let the derived and suppression modifiers be added and
            /// removed on the same Stats without affecting each other.
            /// </summary>
            private readonly object derivedModifierSource = new object();
            private readonly object suppressionModifierSource = new object();
            private readonly Stats targetStats;

            private Stats sourceStats;
            private StatDerivedModifierEffectData activeData;
            private Stats subscribedSourceStats;
            private CurrentStat subscribedSourceStat;
            private StatType subscribedSourceStatType;
            private Dictionary<StatType, List<ModifierSystem.StatModifier>> derivedModifiers;
            private Dictionary<StatType, List<ModifierSystem.StatModifier>> suppressionModifiers;
            private StatType registeredSuppressionStatType;
            private bool hasRegisteredSuppression;
            /// <summary>
            /// True while the suppression modifier is off the Stats for a coordinator read. Removal
            /// then skips the Stats call, so the modifier is not taken off twice.
            /// </summary>
            private bool suppressionRemovedForRead;
            private bool warnedInvalidCrossCoreSuppression;
            /// <summary>
            /// Set during Refresh so that value-change callbacks raised by its own modifier changes
            /// do not start a nested refresh.
            /// </summary>
            private bool isRefreshing;
            private bool isDisposed;

            public ActiveTargetState(Stats targetStats)
            {
                this.targetStats = targetStats;
            }

            /// <summary>
            /// The order matters. The source Stats is stored before the subscription is updated,
            /// because subscribing reads it. The old derived modifier comes off before the new one
            /// is added. Suppression is applied only after the read scope has put the lifted
            /// suppressions back.
            /// </summary>
            public void Refresh(StatDerivedModifierEffectData data, Stats sourceStats)
            {
                if (isDisposed) return;

                isRefreshing = true;
                try
                {
                    activeData = data;
                    this.sourceStats = sourceStats;
                    UpdateSourceSubscription(data);
                    RemoveDerivedModifier();
                    RemoveSuppressionModifierIfSourceChanged(data.SourceStatType);

                    // For a SameAsTarget source the read happens with every suppression on that
                    // stat lifted, this state's own included. Otherwise no scope is opened, and
                    // using on null disposes nothing.
                    using (data.SourceCoreMode == DerivedStatSourceCoreMode.SameAsTarget
                        ? SuppressionCoordinator.RemoveSuppressionsForRead(targetStats, data.SourceStatType)
                        : null)
                    {
                        // A failed read yields 0, and the derived modifier is still built from
                        // that 0.
                        var sourceValue = ReadSourceValue(data);
                        derivedModifiers = BuildDerivedModifiers(data, sourceValue);
                        // If the target Stats has been destroyed, the new modifiers are built but
                        // not added, and a later removal skips the destroyed Stats.
                        if (targetStats)
                        {
                            targetStats.AddStatModifier(derivedModifiers, derivedModifierSource);
                        }
                    }

                    if (data.SuppressSource)
                    {
                        EnsureSuppressionModifier(data);
                    }
                    else
                    {
                        RemoveSuppressionModifier();
                    }
                }
                finally
                {
                    isRefreshing = false;
                }
            }

            /// <summary>
            /// Marks the state disposed before cleanup, so callbacks raised during removal are
            /// ignored and any later Refresh does nothing.
            /// </summary>
            public void Dispose()
            {
                if (isDisposed) return;

                isDisposed = true;
                UnsubscribeFromSourceStat();
                RemoveAppliedModifiers();
            }

            private void OnSourceStatValueChanged(float currentValue, float maxValue)
            {
                // Refreshes only in continuous mode, only after a first Refresh has stored data,
                // and not while this state or a coordinator read on the subscribed source stat is
                // changing values. The values passed in are ignored and the stat is read again.
                if (isRefreshing || isDisposed || activeData == null ||
                    activeData.RefreshMode != DerivedStatRefreshMode.ContinuousAfterTrigger ||
                    SuppressionCoordinator.IsReadInProgress(sourceStats, subscribedSourceStatType)) return;

                Refresh(activeData, sourceStats);
            }

            /// <summary>
            /// Snapshot mode drops any subscription left from an earlier continuous refresh, so
            /// later source changes no longer reach this state.
            /// </summary>
            private void UpdateSourceSubscription(StatDerivedModifierEffectData data)
            {
                if (data.RefreshMode == DerivedStatRefreshMode.ContinuousAfterTrigger)
                {
                    SubscribeToSourceStat(data.SourceStatType);
                    return;
                }

                UnsubscribeFromSourceStat();
            }

            private void SubscribeToSourceStat(StatType sourceStatType)
            {
                // Resubscribing to the same Stats and stat type is skipped, so repeated refreshes
                // keep a single handler.
                if (subscribedSourceStat != null &&
                    subscribedSourceStats == sourceStats &&
                    subscribedSourceStatType == sourceStatType)
                {
                    return;
                }

                UnsubscribeFromSourceStat();
                subscribedSourceStats = sourceStats;
                subscribedSourceStatType = sourceStatType;
                subscribedSourceStat = sourceStats.GetStat(sourceStatType);
                subscribedSourceStat.OnValueChange += OnSourceStatValueChanged;
            }

            private void UnsubscribeFromSourceStat()
            {
                if (subscribedSourceStat == null) return;

                subscribedSourceStat.OnValueChange -= OnSourceStatValueChanged;
                subscribedSourceStat = null;
                subscribedSourceStats = null;
            }

            private void RemoveAppliedModifiers()
            {
                RemoveDerivedModifier();
                RemoveSuppressionModifier();
            }

            /// <summary>
            /// With the target Stats destroyed there is nothing to remove from, so only the
            /// reference is dropped.
            /// </summary>
            private void RemoveDerivedModifier()
            {
                if (!targetStats)
                {
                    derivedModifiers = null;
                    return;
                }

                if (derivedModifiers != null)
                {
                    targetStats.RemoveStatModifier(derivedModifiers, derivedModifierSource);
                    derivedModifiers = null;
                }
            }

            private void EnsureSuppressionModifier(StatDerivedModifierEffectData data)
            {
                if (!targetStats)
                {
                    return;
                }

                // For a SummonOwner source, any existing suppression is removed instead, and the
                // warning is logged only until a SameAsTarget refresh resets the flag.
                if (data.SourceCoreMode != DerivedStatSourceCoreMode.SameAsTarget)
                {
                    RemoveSuppressionModifier();
                    if (!warnedInvalidCrossCoreSuppression)
                    {
                        Debug.LogWarning("StatDerivedModifierEffect skipped source suppression because SourceCoreMode is SummonOwner.");
                        warnedInvalidCrossCoreSuppression = true;
                    }

                    return;
                }

                warnedInvalidCrossCoreSuppression = false;
                // A suppression registered for a different stat type is removed first, so the new
                // one goes on the current source stat.
                if (hasRegisteredSuppression && registeredSuppressionStatType != data.SourceStatType)
                {
                    RemoveSuppressionModifier();
                }

                // An applied suppression is kept, so repeated refreshes do not stack -1
                // PercentMult modifiers.
                if (suppressionModifiers != null)
                {
                    return;
                }

                // Registers with the coordinator before the modifier is added, so reads on this
                // stat by any state can lift it.
                registeredSuppressionStatType = data.SourceStatType;
                hasRegisteredSuppression = true;
                SuppressionCoordinator.Register(this, targetStats, data.SourceStatType);
                suppressionModifiers = BuildSuppressionModifiers(data);
                targetStats.AddStatModifier(suppressionModifiers, suppressionModifierSource);
            }

            /// <summary>
            /// Runs before the read so that a suppression left on an earlier source stat type is
            /// taken off that stat.
            /// </summary>
            private void RemoveSuppressionModifierIfSourceChanged(StatType sourceStatType)
            {
                if (hasRegisteredSuppression && registeredSuppressionStatType != sourceStatType)
                {
                    RemoveSuppressionModifier();
                }
            }

            private void RemoveSuppressionModifier()
            {
                if (hasRegisteredSuppression)
                {
                    SuppressionCoordinator.Unregister(this, targetStats, registeredSuppressionStatType);
                    hasRegisteredSuppression = false;
                }

                if (!targetStats)
                {
                    suppressionModifiers = null;
                    suppressionRemovedForRead = false;
                    return;
                }

                if (suppressionModifiers != null)
                {
                    // While removed for a read, the modifier is already off the Stats, so it is
                    // only forgotten, and the flag reset makes the pending restore do nothing.
                    if (!suppressionRemovedForRead)
                    {
                        targetStats.RemoveStatModifier(suppressionModifiers, suppressionModifierSource);
                    }

                    suppressionModifiers = null;
                    suppressionRemovedForRead = false;
                }
            }

            /// <summary>
            /// Returns true only when it actually took the modifier off, and those are the states
            /// the read scope later restores.
            /// </summary>
            public bool TryRemoveSuppressionForRead()
            {
                if (suppressionModifiers == null || suppressionRemovedForRead || !targetStats) return false;

                targetStats.RemoveStatModifier(suppressionModifiers, suppressionModifierSource);
                suppressionRemovedForRead = true;
                return true;
            }

            public void RestoreSuppressionAfterRead()
            {
                if (!suppressionRemovedForRead) return;

                // The flag is cleared before the target and modifier checks. If the target Stats
                // is destroyed or the suppression was dropped, the restore only ends the read
                // state.
                suppressionRemovedForRead = false;
                if (!targetStats || suppressionModifiers == null) return;

                targetStats.AddStatModifier(suppressionModifiers, suppressionModifierSource);
            }

            private float ReadSourceValue(StatDerivedModifierEffectData data)
            {
                return AbilityStatCalculationUtility.TryReadStat(sourceStats, data.SourceStatType, data.SourceValueMode, out var sourceValue)
                    ? sourceValue
                    : 0f;
            }

            /// <summary>
            /// Builds one modifier of the configured ModifierType on TargetStatType. Its amount
            /// comes from Calculate with the source value and Ratio, the other flags false and the
            /// other values 0.
            /// </summary>
            private static Dictionary<StatType, List<ModifierSystem.StatModifier>> BuildDerivedModifiers(StatDerivedModifierEffectData data, float sourceValue)
            {
                return new Dictionary<StatType, List<ModifierSystem.StatModifier>>
                {
                    {
                        data.TargetStatType,
                        new List<ModifierSystem.StatModifier>
                        {
                            new ModifierSystem.StatModifier(AbilityStatCalculationUtility.Calculate(sourceValue, data.Ratio, false, 0f, false, 0f), data.ModifierType)
                        }
                    }
                };
            }

            /// <summary>
            /// Builds one PercentMult modifier of -1 on SourceStatType.
            /// </summary>
            private static Dictionary<StatType, List<ModifierSystem.StatModifier>> BuildSuppressionModifiers(StatDerivedModifierEffectData data)
            {
                return new Dictionary<StatType, List<ModifierSystem.StatModifier>>
                {
                    {
                        data.SourceStatType,
                        new List<ModifierSystem.StatModifier>
                        {
                            new ModifierSystem.StatModifier(-1f, ModifierSystem.StatModType.PercentMult)
                        }
                    }
                };
            }
        }
    }
}
