/*
 * Fires an ability trigger when a Core dies, optionally only when the ability owner, or one of its
 * summons if enabled, made the kill. Each DeathTrigger registers with one static dispatcher on add
 * and unregisters on remove. The dispatcher listens to Death.OnDeath only while registrations
 * exist. On each death it snapshots the relevant subscriptions in registration order and calls
 * each trigger's HandleEvent, which applies the killer filter and calls Trigger. Triggers whose
 * ability has a death-cascade damage effect are depth-tracked so they cannot fire again inside a
 * death caused by another such trigger.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using DALROVO.Summon;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class DeathTrigger : TriggerComponent<DeathTriggerData>
    {
        /// <summary>
        /// Set only by the dispatcher; non-null means registered. Flags and core are copied at
        /// registration, so later changes to data or core do not reroute the trigger until it
        /// registers again.
        /// </summary>
        private DeathTriggerSubscription subscription;

        public override void OnAdd()
        {
            // Register drops any existing registration first, so a second OnAdd leaves one
            // subscription with a new, later sequence number.
            DeathTriggerDispatcher.Register(this);
        }

        public override void OnRemove()
        {
            DeathTriggerDispatcher.Unregister(this);
        }

        /// <summary>
        /// TargetCore is the Core that died, SourceCore is treated as the killer, and Source is
        /// passed to Trigger unchanged.
        /// </summary>
        private void HandleEvent(DamageData info)
        {
            HandleDeath(info.TargetCore, info.SourceCore, info.Source);
        }

        private void HandleDeath(Core deathCore, Core killer, object source)
        {
            if (data.OnlyTriggerWhenKillerIsSource)
            {
                if (IsKillerFromAbilityOwner(killer))
                    Trigger(data.TriggerOnKillerCore ? killer : deathCore, source);
            }
            else
            {
                Trigger(data.TriggerOnKillerCore ? killer : deathCore, source);
            }
        }

        /// <summary>
        /// True when the killer is this trigger's own core, including both being null. Otherwise,
        /// only with IncludeOwnedSummons on and both cores present, SummonRuntime decides whether
        /// the killer is a summon owned by the core.
        /// </summary>
        private bool IsKillerFromAbilityOwner(Core killer)
        {
            if (killer == core)
                return true;

            if (!data.IncludeOwnedSummons || killer == null || core == null)
                return false;

            return SummonRuntime.IsOwnedSummon(core, killer);
        }

        private string BuildDiagnosticName()
        {
            // Example: ability asset "Fireball" with spawnName "Left" gives "Fireball@Left"; an
            // empty spawnName gives "Fireball".
            string abilityName = abilityDataSo ? abilityDataSo.name : "<null ability>";
            return string.IsNullOrEmpty(spawnName) ? abilityName : abilityName + "@" + spawnName;
        }

        /// <summary>
        /// True as soon as any effect in EffectData implements IDeathCascadeDamageEffectData; a
        /// missing ability or effect map counts as none. The result is cached once per
        /// subscription.
        /// </summary>
        private static bool HasDeathCascadeDamageEffect(AbilityDataSO abilityData)
        {
            if (!abilityData || abilityData.EffectData == null)
                return false;

            foreach (var effectData in abilityData.EffectData.Values)
            {
                if (effectData is IDeathCascadeDamageEffectData)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Immutable registration record: Sequence fixes dispatch order, the copied flags choose
        /// the listener list, and CanCauseDeathCascadeDamage drives nested-cascade suppression.
        /// </summary>
        private sealed class DeathTriggerSubscription
        {
            public readonly long Sequence;
            public readonly DeathTrigger Trigger;
            public readonly bool OnlyTriggerWhenKillerIsSource;
            public readonly bool IncludeOwnedSummons;
            public readonly bool HasKillerCore;
            public readonly Core KillerCore;
            public readonly bool CanCauseDeathCascadeDamage;

            public DeathTriggerSubscription(long sequence, DeathTrigger trigger)
            {
                Sequence = sequence;
                Trigger = trigger;
                OnlyTriggerWhenKillerIsSource = trigger.data.OnlyTriggerWhenKillerIsSource;
                IncludeOwnedSummons = trigger.data.IncludeOwnedSummons;
                KillerCore = trigger.core;
                HasKillerCore = KillerCore != null;
                CanCauseDeathCascadeDamage = HasDeathCascadeDamageEffect(trigger.abilityDataSo);
            }
        }

        private sealed class DeathTriggerSubscriptionComparer : IComparer<DeathTriggerSubscription>
        {
            public static readonly DeathTriggerSubscriptionComparer Instance = new DeathTriggerSubscriptionComparer();

            public int Compare(DeathTriggerSubscription x, DeathTriggerSubscription y)
            {
                if (ReferenceEquals(x, y))
                    return 0;
                if (x == null)
                    return 1;
                if (y == null)
                    return -1;
                return x.Sequence.CompareTo(y.Sequence);
            }
        }

        // Death cascades are synchronous and can add or remove gem triggers from listener.Trigger.
        // Keep a stable snapshot for each dispatch.
        private static class DeathTriggerDispatcher
        {
            /// <summary>
            /// Subscriptions offered every death: those without the killer filter, and those
            /// accepting owned summons, because a summon kill has the summon as SourceCore and
            /// would miss a lookup by owner core. Appended in rising sequence, so the list stays
            /// sorted.
            /// </summary>
            private static readonly List<DeathTriggerSubscription> globalListeners =
                new List<DeathTriggerSubscription>(8);

            /// <summary>
            /// Killer-filtered subscriptions keyed by owner core, so a death only reads the bucket
            /// for its SourceCore; a bucket is deleted when it empties.
            /// </summary>
            private static readonly Dictionary<Core, List<DeathTriggerSubscription>> killerListeners =
                new Dictionary<Core, List<DeathTriggerSubscription>>();

            private static readonly List<DeathTriggerSubscription> nullKillerListeners =
                new List<DeathTriggerSubscription>();

            private static readonly List<DeathTriggerSubscription> dispatchScratch =
                new List<DeathTriggerSubscription>(32);

            private static bool dispatchScratchInUse;
            private static bool subscribed;
            /// <summary>
            /// Each Register takes the next value, so the first registration gets 1.
            /// </summary>
            private static long sequence;
            private static int listenerCount;
            /// <summary>
            /// Number of cascade-capable listeners currently running on the call stack; above zero,
            /// further cascade-capable listeners are skipped.
            /// </summary>
            private static int deathTriggerDamageDepth;

            public static void Register(DeathTrigger trigger)
            {
                if (trigger == null)
                    return;

                if (trigger.subscription != null)
                    Unregister(trigger);

                // Because sequence is bumped before use, a re-registered trigger moves to the end
                // of the dispatch order.
                DeathTriggerSubscription subscription = new DeathTriggerSubscription(++sequence, trigger);

                trigger.subscription = subscription;
                // Unregister uses the same condition; if the two differed, a subscription would be
                // removed from the wrong list.
                if (subscription.OnlyTriggerWhenKillerIsSource && !subscription.IncludeOwnedSummons)
                    AddKillerListener(subscription);
                else
                    globalListeners.Add(subscription);

                listenerCount++;
                EnsureSubscribed();
            }

            public static void Unregister(DeathTrigger trigger)
            {
                if (trigger?.subscription == null)
                    return;

                DeathTriggerSubscription subscription = trigger.subscription;
                trigger.subscription = null;

                if (subscription.OnlyTriggerWhenKillerIsSource && !subscription.IncludeOwnedSummons)
                    RemoveKillerListener(subscription);
                else
                    globalListeners.Remove(subscription);

                listenerCount = Math.Max(0, listenerCount - 1);

                if (listenerCount == 0)
                    EnsureUnsubscribed();
            }

            private static void EnsureSubscribed()
            {
                if (subscribed)
                    return;

                Death.OnDeath += HandleDeath;
                subscribed = true;
            }

            private static void EnsureUnsubscribed()
            {
                if (!subscribed)
                    return;

                Death.OnDeath -= HandleDeath;
                subscribed = false;
            }

            private static void AddKillerListener(DeathTriggerSubscription subscription)
            {
                if (!subscription.HasKillerCore)
                {
                    nullKillerListeners.Add(subscription);
                    return;
                }

                if (!killerListeners.TryGetValue(subscription.KillerCore, out List<DeathTriggerSubscription> listeners))
                {
                    listeners = new List<DeathTriggerSubscription>(4);
                    killerListeners[subscription.KillerCore] = listeners;
                }

                listeners.Add(subscription);
            }

            private static void RemoveKillerListener(DeathTriggerSubscription subscription)
            {
                if (!subscription.HasKillerCore)
                {
                    nullKillerListeners.Remove(subscription);
                    return;
                }

                if (!killerListeners.TryGetValue(subscription.KillerCore, out List<DeathTriggerSubscription> listeners))
                    return;

                listeners.Remove(subscription);
                if (listeners.Count == 0)
                    killerListeners.Remove(subscription.KillerCore);
            }

            /// <summary>
            /// The snapshot is filled before any listener runs, so triggers added or removed by a
            /// listener do not change who receives this death, and a listener removed earlier in
            /// the loop still receives it. A throwing listener is logged and the loop continues;
            /// finally always returns the buffer.
            /// </summary>
            private static void HandleDeath(DamageData info)
            {
                List<DeathTriggerSubscription> snapshot = RentDispatchBuffer();
                try
                {
                    AddDispatchListeners(snapshot, info.SourceCore);
                    // Captured once per death, with the number of listeners about to run, and
                    // shared by every measured call.
                    EndlessCardCountDiagnosticContext diagnosticContext =
                        EndlessCardCountDiagnostics.Enabled
                            ? EndlessCardCountDiagnostics.CaptureRuntimeContext()
                                .WithDeathTriggerListenerCount(snapshot.Count)
                            : EndlessCardCountDiagnosticContext.Empty;

                    // Cards can subscribe/unsubscribe other cards synchronously.
                    for (int i = 0; i < snapshot.Count; i++)
                    {
                        try
                        {
                            InvokeListener(snapshot[i], info, diagnosticContext);
                        }
                        catch (Exception exception)
                        {
                            Debug.LogException(exception);
                        }
                    }
                }
                finally
                {
                    ReleaseDispatchBuffer(snapshot);
                }
            }

            private static void AddDispatchListeners(List<DeathTriggerSubscription> listeners, Core killer)
            {
                List<DeathTriggerSubscription> ownerListeners = null;
                // TryGetValue leaves ownerListeners null when the killer has no bucket, so the
                // merge copies only the global list.
                if (killer != null)
                    killerListeners.TryGetValue(killer, out ownerListeners);
                else
                    ownerListeners = nullKillerListeners;

                MergeListenersBySequence(globalListeners, ownerListeners, listeners);
            }

            /// <summary>
            /// Two-way merge of lists already sorted by Sequence. Example: global [1, 4] and bucket
            /// [2, 3] give [1, 2, 3, 4], which is overall registration order.
            /// </summary>
            private static void MergeListenersBySequence(
                List<DeathTriggerSubscription> first,
                List<DeathTriggerSubscription> second,
                List<DeathTriggerSubscription> output)
            {
                if (second == null || second.Count == 0)
                {
                    output.AddRange(first);
                    return;
                }

                int firstIndex = 0;
                int secondIndex = 0;

                while (firstIndex < first.Count && secondIndex < second.Count)
                {
                    if (DeathTriggerSubscriptionComparer.Instance.Compare(first[firstIndex], second[secondIndex]) <= 0)
                        output.Add(first[firstIndex++]);
                    else
                        output.Add(second[secondIndex++]);
                }

                while (firstIndex < first.Count)
                    output.Add(first[firstIndex++]);

                while (secondIndex < second.Count)
                    output.Add(second[secondIndex++]);
            }

            private static void InvokeListener(
                DeathTriggerSubscription listener,
                DamageData info,
                EndlessCardCountDiagnosticContext diagnosticContext)
            {
                // Example: listener A has a cascade effect and its damage kills a Core. The nested
                // dispatch runs at depth 1, so cascade-capable listeners, A included, are skipped
                // while others still fire.
                if (ShouldSuppressNestedDeathCascade(listener))
                    return;

                if (!EndlessCardCountDiagnostics.Enabled)
                {
                    InvokeListenerHandleDeath(listener, info);
                    return;
                }

                EndlessCardCountDiagnostics.Measure(
                    EndlessCardCountDiagnosticRoute.DeathTriggerAbility,
                    listener.Trigger.BuildDiagnosticName(),
                    diagnosticContext,
                    () => InvokeListenerHandleDeath(listener, info));
            }

            private static bool ShouldSuppressNestedDeathCascade(DeathTriggerSubscription listener)
            {
                return deathTriggerDamageDepth > 0 && listener.CanCauseDeathCascadeDamage;
            }

            private static void InvokeListenerHandleDeath(DeathTriggerSubscription listener, DamageData info)
            {
                if (!listener.CanCauseDeathCascadeDamage)
                {
                    listener.Trigger.HandleEvent(info);
                    return;
                }

                // The finally block lowers depth even when HandleEvent throws, so one failing
                // trigger cannot leave suppression on.
                deathTriggerDamageDepth++;
                try
                {
                    listener.Trigger.HandleEvent(info);
                }
                finally
                {
                    deathTriggerDamageDepth = Math.Max(0, deathTriggerDamageDepth - 1);
                }
            }

            private static List<DeathTriggerSubscription> RentDispatchBuffer()
            {
                // A death fired from inside a listener arrives while the shared buffer is still
                // being iterated, so it gets a fresh list instead of overwriting the outer
                // snapshot.
                if (dispatchScratchInUse)
                    return new List<DeathTriggerSubscription>(32);

                dispatchScratchInUse = true;
                dispatchScratch.Clear();
                return dispatchScratch;
            }

            private static void ReleaseDispatchBuffer(List<DeathTriggerSubscription> listeners)
            {
                listeners.Clear();
                if (ReferenceEquals(listeners, dispatchScratch))
                    dispatchScratchInUse = false;
            }
        }
    }
}
