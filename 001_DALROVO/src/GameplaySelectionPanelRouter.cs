/*
 * Routes gameplay selection requests for cards, relics, weapons, weapon mods, forge, class growth
 * and weapon reroll to a single registered handler per kind, and returns whether that handler
 * accepted the request. All state is static and cleared by Reset when the runtime starts, so a
 * play session begins with no handlers, queues or busy flags left over. Card selection has two
 * extra layers. While any suppression scope is open, the top suppression handler takes every card
 * request; otherwise a busy flag and a FIFO queue hold requests that arrive during an open
 * selection until CompleteCardSelection. Class growth uses a busy flag with no queue, and
 * WarmUpGameplaySelectionPanelsAsync registers the selector panels once through PanelManager.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Immutable request passed unchanged to the registered class-growth handler.
    /// </summary>
    public readonly struct ClassGrowthSelectionRequest
    {
        public ClassGrowthSelectionRequest(DALROVO.CoreSystem.Core core, BuffType growthCounterBuffType, int maxSelections)
        {
            Core = core;
            GrowthCounterBuffType = growthCounterBuffType;
            // Clamps to at least one, so a maxSelections of 0 or -3 is stored as 1.
            MaxSelections = Mathf.Max(1, maxSelections);
        }

        public DALROVO.CoreSystem.Core Core { get; }

        public BuffType GrowthCounterBuffType { get; }

        public int MaxSelections { get; }
    }

    /// <summary>
    /// The router only forwards OnRerollCompleted inside the request and never invokes it itself,
    /// so the receiving handler decides when it runs.
    /// </summary>
    public readonly struct WeaponRerollRequest
    {
        public WeaponRerollRequest(DALROVO.CoreSystem.Core core, Action onRerollCompleted)
        {
            Core = core;
            OnRerollCompleted = onRerollCompleted;
        }

        public DALROVO.CoreSystem.Core Core { get; }

        public Action OnRerollCompleted { get; }
    }

    public static class GameplaySelectionPanelRouter
    {
        /// <summary>
        /// While this stack is non-empty, its top handler receives every card request, bypassing
        /// the registered handler, the busy flag and the queue. Entries are removed only by
        /// disposing the scopes returned from SuppressCardSelectionPanels, or by Reset.
        /// </summary>
        private static readonly Stack<Func<CardSelectionRequest, bool>> suppressedCardSelectionHandlers =
            new Stack<Func<CardSelectionRequest, bool>>();
        /// <summary>
        /// Holds card requests that arrived while a selection was already open, in arrival order;
        /// they are drained by CompleteCardSelection and discarded whenever the handler is
        /// registered or unregistered.
        /// </summary>
        private static readonly Queue<CardSelectionRequest> queuedCardSelectionRequests = new Queue<CardSelectionRequest>();
        private static Func<CardSelectionRequest, bool> cardSelectionHandler;
        /// <summary>
        /// Set only when the registered handler accepts a dispatch, and cleared by
        /// CompleteCardSelection, by registration, or by unregistering the current handler.
        /// </summary>
        private static bool cardSelectionInProgress;
        private static Func<RelicReplacementRequest, bool> relicReplacementHandler;
        private static Func<RelicUpgradeRequest, bool> relicUpgradeHandler;
        private static Func<WeaponSelectionRequest, bool> weaponSelectionHandler;
        private static Func<DALROVO.CoreSystem.Core, bool> weaponModSelectionHandler;
        private static Func<WeaponForgeRequest, bool> weaponForgeHandler;
        private static Func<ClassGrowthSelectionRequest, bool> classGrowthSelectionHandler;
        private static bool classGrowthSelectionInProgress;
        private static Func<WeaponRerollRequest, bool> weaponRerollHandler;
        /// <summary>
        /// Shared lazy warm-up, so repeated or overlapping callers await the same single run of
        /// panel registration.
        /// </summary>
        private static Cysharp.Threading.Tasks.AsyncLazy warmUpGameplaySelectionPanelsTask;

        /// <summary>
        /// Runs at subsystem registration, before scenes load, so static state from an earlier play
        /// session never carries into a new one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            cardSelectionHandler = null;
            suppressedCardSelectionHandlers.Clear();
            queuedCardSelectionRequests.Clear();
            cardSelectionInProgress = false;
            relicReplacementHandler = null;
            relicUpgradeHandler = null;
            weaponSelectionHandler = null;
            weaponModSelectionHandler = null;
            weaponForgeHandler = null;
            classGrowthSelectionHandler = null;
            classGrowthSelectionInProgress = false;
            weaponRerollHandler = null;
            warmUpGameplaySelectionPanelsTask = null;
        }

        public static Cysharp.Threading.Tasks.UniTask WarmUpGameplaySelectionPanelsAsync()
        {
            // The lazy is not created when PanelManager is missing, so a later call made after
            // PanelManager exists still performs the warm-up.
            if (PanelManager.Instance == null)
                return Cysharp.Threading.Tasks.UniTask.CompletedTask;

            warmUpGameplaySelectionPanelsTask ??= new Cysharp.Threading.Tasks.AsyncLazy(WarmUpGameplaySelectionPanelsCoreAsync);
            return warmUpGameplaySelectionPanelsTask.Task;
        }

        private static async Cysharp.Threading.Tasks.UniTask WarmUpGameplaySelectionPanelsCoreAsync()
        {
            // Panels are registered one after another in this fixed order, never in parallel.
            await EnsureSelectionPanelAsync(POBPanelKey.CardSelectorPanel);
            await EnsureSelectionPanelAsync(POBPanelKey.RelicSelectorPanel);
            await EnsureSelectionPanelAsync(POBPanelKey.WeaponSelectorPanel);
            await EnsureSelectionPanelAsync(POBPanelKey.WeaponForgePanel);
            await EnsureSelectionPanelAsync(POBPanelKey.WeaponRerollPanel);
        }

        private static async Cysharp.Threading.Tasks.UniTask EnsureSelectionPanelAsync(POBPanelKey key)
        {
            // A failed registration is only logged; the remaining panels are still attempted and
            // the warm-up task completes normally.
            bool registered = await PanelManager.Instance.EnsureRegisteredPanelAsync(key);
            if (!registered)
                Debug.LogError($"[GameplaySelectionPanelRouter] Required gameplay selector panel could not be registered: {key}");
        }

        /// <summary>
        /// Replacing the handler drops queued requests and the busy flag, because they belonged to
        /// the previous handler's selection.
        /// </summary>
        public static void RegisterCardSelectionHandler(Func<CardSelectionRequest, bool> handler)
        {
            queuedCardSelectionRequests.Clear();
            cardSelectionInProgress = false;
            cardSelectionHandler = handler;
        }

        public static void UnregisterCardSelectionHandler(Func<CardSelectionRequest, bool> handler)
        {
            // Only the currently registered handler can clear the slot, so a stale handler
            // unregistering after being replaced leaves the newer one in place.
            if (cardSelectionHandler != handler)
                return;

            cardSelectionHandler = null;
            queuedCardSelectionRequests.Clear();
            cardSelectionInProgress = false;
        }

        /// <summary>
        /// Scopes nest: the most recently pushed handler receives requests until its scope is
        /// disposed, after which the previous handler takes over again.
        /// </summary>
        public static IDisposable SuppressCardSelectionPanels(Func<CardSelectionRequest, bool> handler)
        {
            if (handler == null)
                throw new ArgumentNullException(nameof(handler));

            suppressedCardSelectionHandlers.Push(handler);
            return new CardSelectionPanelSuppressionScope(handler);
        }

        public static bool TryOpenCardSelection(CardSelectionRequest request)
        {
            // The suppression handler's result is returned directly and does not touch the busy
            // flag or the queue.
            if (suppressedCardSelectionHandlers.Count > 0)
                return suppressedCardSelectionHandlers.Peek()?.Invoke(request) == true;

            if (cardSelectionHandler == null)
                return false;

            // While a selection is open, the request is queued and reported as accepted even
            // though no panel has been shown for it yet.
            if (cardSelectionInProgress)
            {
                queuedCardSelectionRequests.Enqueue(request);
                return true;
            }

            return TryDispatchCardSelection(request);
        }

        public static void CompleteCardSelection()
        {
            cardSelectionInProgress = false;
            // Dispatches queued requests until one is accepted, and drops any that the handler
            // rejects. For a queue [A, B, C] where A is rejected and B accepted, A is discarded, B
            // opens and sets the busy flag again, and C stays queued.
            while (queuedCardSelectionRequests.Count > 0)
            {
                if (TryDispatchCardSelection(queuedCardSelectionRequests.Dequeue()))
                    break;
            }
        }

        private static bool TryDispatchCardSelection(CardSelectionRequest request)
        {
            // A missing handler and a rejection both return false and leave the busy flag
            // unchanged.
            if (cardSelectionHandler?.Invoke(request) != true)
                return false;

            cardSelectionInProgress = true;
            return true;
        }

        private sealed class CardSelectionPanelSuppressionScope : IDisposable
        {
            private readonly Func<CardSelectionRequest, bool> handler;
            private bool disposed;

            public CardSelectionPanelSuppressionScope(Func<CardSelectionRequest, bool> handler)
            {
                this.handler = handler;
            }

            public void Dispose()
            {
                // Dispose is idempotent, so disposing the same scope twice removes its handler
                // only once.
                if (disposed)
                    return;

                disposed = true;
                // The stack may already have been emptied by Reset.
                if (suppressedCardSelectionHandlers.Count == 0)
                    return;

                // The common case is LIFO disposal, which pops just the top entry.
                if (suppressedCardSelectionHandlers.Peek() == handler)
                {
                    suppressedCardSelectionHandlers.Pop();
                    return;
                }

                // For out-of-order disposal, the code pops everything, drops only the first match
                // from the top, and pushes the rest back in reverse. For a stack [C, B, A] from
                // top to bottom, disposing B's scope keeps [C, A], pushes A then C, and restores
                // [C, A] with order preserved.
                var retainedHandlers = new List<Func<CardSelectionRequest, bool>>(suppressedCardSelectionHandlers.Count);
                var removed = false;
                while (suppressedCardSelectionHandlers.Count > 0)
                {
                    var candidate = suppressedCardSelectionHandlers.Pop();
                    if (!removed && candidate == handler)
                    {
                        removed = true;
                        continue;
                    }

                    retainedHandlers.Add(candidate);
                }

                for (var i = retainedHandlers.Count - 1; i >= 0; i--)
                    suppressedCardSelectionHandlers.Push(retainedHandlers[i]);
            }
        }

        /// <summary>
        /// The relic, weapon, mod, forge and reroll slots all follow the same rule: registering
        /// overwrites the slot, unregistering clears it only for the same delegate, and TryOpen
        /// returns false when the slot is empty.
        /// </summary>
        public static void RegisterRelicReplacementHandler(Func<RelicReplacementRequest, bool> handler)
        {
            relicReplacementHandler = handler;
        }

        public static void UnregisterRelicReplacementHandler(Func<RelicReplacementRequest, bool> handler)
        {
            if (relicReplacementHandler == handler)
                relicReplacementHandler = null;
        }

        public static bool TryOpenRelicReplacement(RelicReplacementRequest request)
        {
            return relicReplacementHandler?.Invoke(request) ?? false;
        }

        public static void RegisterRelicUpgradeHandler(Func<RelicUpgradeRequest, bool> handler)
        {
            relicUpgradeHandler = handler;
        }

        public static void UnregisterRelicUpgradeHandler(Func<RelicUpgradeRequest, bool> handler)
        {
            if (relicUpgradeHandler == handler)
                relicUpgradeHandler = null;
        }

        public static bool TryOpenRelicUpgrade(RelicUpgradeRequest request)
        {
            return relicUpgradeHandler?.Invoke(request) ?? false;
        }

        public static void RegisterWeaponSelectionHandler(Func<WeaponSelectionRequest, bool> handler)
        {
            weaponSelectionHandler = handler;
        }

        public static void UnregisterWeaponSelectionHandler(Func<WeaponSelectionRequest, bool> handler)
        {
            if (weaponSelectionHandler == handler)
                weaponSelectionHandler = null;
        }

        public static bool TryOpenWeaponSelection(WeaponSelectionRequest request)
        {
            return weaponSelectionHandler?.Invoke(request) ?? false;
        }

        public static void RegisterWeaponModSelectionHandler(Func<DALROVO.CoreSystem.Core, bool> handler)
        {
            weaponModSelectionHandler = handler;
        }

        public static void UnregisterWeaponModSelectionHandler(Func<DALROVO.CoreSystem.Core, bool> handler)
        {
            if (weaponModSelectionHandler == handler)
                weaponModSelectionHandler = null;
        }

        public static bool TryOpenWeaponModSelection(DALROVO.CoreSystem.Core core)
        {
            return weaponModSelectionHandler?.Invoke(core) ?? false;
        }

        public static void RegisterWeaponForgeHandler(Func<WeaponForgeRequest, bool> handler)
        {
            weaponForgeHandler = handler;
        }

        public static void UnregisterWeaponForgeHandler(Func<WeaponForgeRequest, bool> handler)
        {
            if (weaponForgeHandler == handler)
                weaponForgeHandler = null;
        }

        public static bool TryOpenWeaponForge(WeaponForgeRequest request)
        {
            return weaponForgeHandler?.Invoke(request) ?? false;
        }

        public static void RegisterClassGrowthSelectionHandler(Func<ClassGrowthSelectionRequest, bool> handler)
        {
            classGrowthSelectionHandler = handler;
            // A new handler starts with no selection in progress.
            classGrowthSelectionInProgress = false;
        }

        public static void UnregisterClassGrowthSelectionHandler(Func<ClassGrowthSelectionRequest, bool> handler)
        {
            if (classGrowthSelectionHandler != handler)
                return;

            classGrowthSelectionHandler = null;
            classGrowthSelectionInProgress = false;
        }

        public static bool TryOpenClassGrowthSelection(ClassGrowthSelectionRequest request)
        {
            // While a class-growth selection is open, the request is dropped rather than queued,
            // yet it is still reported as accepted, so callers cannot tell it was ignored.
            if (classGrowthSelectionInProgress)
                return true;

            if (classGrowthSelectionHandler?.Invoke(request) != true)
                return false;

            classGrowthSelectionInProgress = true;
            return true;
        }

        /// <summary>
        /// Only clears the flag; since no requests are queued, nothing is dispatched afterwards.
        /// </summary>
        public static void CompleteClassGrowthSelection()
        {
            classGrowthSelectionInProgress = false;
        }

        public static void RegisterWeaponRerollHandler(Func<WeaponRerollRequest, bool> handler)
        {
            weaponRerollHandler = handler;
        }

        public static void UnregisterWeaponRerollHandler(Func<WeaponRerollRequest, bool> handler)
        {
            if (weaponRerollHandler == handler)
                weaponRerollHandler = null;
        }

        public static bool TryOpenWeaponReroll(WeaponRerollRequest request)
        {
            return weaponRerollHandler?.Invoke(request) ?? false;
        }
    }
}
