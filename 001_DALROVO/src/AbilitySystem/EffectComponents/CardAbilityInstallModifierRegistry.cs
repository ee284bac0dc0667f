/*
 * Keeps, per Core, a list of install-modifier rules, each tagged with an owner token and an
 * optional live display-name resolver, and answers whether installing a card or synergy is
 * allowed, blocked or left alone. Register turns its display source into a resolver, replaces any
 * earlier entry for the same owner on that core, and appends the new one. Evaluate filters that
 * core's rules with the rule's own Matches and picks one winner by Order, with Block breaking
 * ties. The shared static dictionary is pruned of destroyed cores before reads and writes, loses a
 * core's rules when Core.OnCoreDisable fires, and is cleared at subsystem registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public static class CardAbilityInstallModifierRegistry
    {
        /// <summary>
        /// Keyed by Core instance; each list keeps registration order, and that order decides ties
        /// that IsHigherPriority leaves equal.
        /// </summary>
        private static readonly Dictionary<Core, List<Entry>> Entries = new();

        static CardAbilityInstallModifierRegistry()
        {
            // Removing before adding guarantees the handler is subscribed at most once.
            Core.OnCoreDisable -= HandleCoreDisabled;
            Core.OnCoreDisable += HandleCoreDisabled;
        }

        /// <summary>
        /// The owner token doubles as the display source for the name resolver.
        /// </summary>
        public static void Register(Core core, object ownerToken, CardAbilityInstallModifierRule rule)
        {
            Register(core, ownerToken, rule, BuildDisplaySourceNameResolver(ownerToken));
        }

        /// <summary>
        /// A null display source, or one for which no resolver can be built, leaves the entry
        /// without a display name.
        /// </summary>
        public static void Register(Core core, object ownerToken, CardAbilityInstallModifierRule rule, object displaySource)
        {
            Register(core, ownerToken, rule, BuildDisplaySourceNameResolver(displaySource));
        }

        public static void Register(Core core, object ownerToken, CardAbilityInstallModifierRule rule, string displaySourceName)
        {
            // A blank name becomes a null resolver rather than one that returns whitespace.
            Register(
                core,
                ownerToken,
                rule,
                string.IsNullOrWhiteSpace(displaySourceName)
                    ? null
                    : () => displaySourceName);
        }

        public static void Register(
            Core core,
            object ownerToken,
            CardAbilityInstallModifierRule rule,
            Func<string> displaySourceNameResolver)
        {
            // A null or destroyed core, or a null token, is ignored silently and nothing is
            // stored.
            if (!core || ownerToken == null)
            {
                return;
            }

            CleanupInvalidEntries();
            // Each owner token holds at most one rule per core. Registering again replaces the old
            // rule and moves it to the end of the list, which changes how ties resolve.
            Unregister(core, ownerToken);

            if (!Entries.TryGetValue(core, out List<Entry> entries))
            {
                entries = new List<Entry>();
                Entries[core] = entries;
            }

            entries.Add(new Entry(ownerToken, rule, displaySourceNameResolver));
        }

        public static void Unregister(Core core, object ownerToken)
        {
            if (!core || ownerToken == null)
            {
                return;
            }

            if (!Entries.TryGetValue(core, out List<Entry> entries))
            {
                return;
            }

            // Both sides are typed object, so this compares by reference; a distinct but
            // equal-looking token removes nothing.
            entries.RemoveAll(entry => entry.OwnerToken == ownerToken);
            // Empty lists are dropped, so the dictionary only holds cores that still have rules.
            if (entries.Count == 0)
            {
                Entries.Remove(core);
            }
        }

        public static CardAbilityInstallDecision Evaluate(
            Core core,
            CardAbilityInstallTarget installTarget,
            CardDataSO card)
        {
            return Evaluate(core, installTarget, card, out _);
        }

        public static CardAbilityInstallDecision Evaluate(
            Core core,
            CardAbilityInstallTarget installTarget,
            CardDataSO card,
            out CardAbilityInstallModifierDebugEntry? source)
        {
            // Source stays null when no rule matches; it is set whenever a rule wins, even if that
            // rule's action maps to None.
            source = null;

            if (!TryGetWinningRule(
                    core,
                    rule => rule.Matches(installTarget, card),
                    out var debugEntry))
            {
                return CardAbilityInstallDecision.None;
            }

            source = debugEntry;
            return ToDecision(debugEntry.Rule.Action);
        }

        public static CardAbilityInstallDecision Evaluate(
            Core core,
            CardAbilityInstallTarget installTarget,
            CardSynergyDataSO synergy)
        {
            return Evaluate(core, installTarget, synergy, out _);
        }

        public static CardAbilityInstallDecision Evaluate(
            Core core,
            CardAbilityInstallTarget installTarget,
            CardSynergyDataSO synergy,
            out CardAbilityInstallModifierDebugEntry? source)
        {
            source = null;

            if (!TryGetWinningRule(
                    core,
                    rule => rule.Matches(installTarget, synergy),
                    out var debugEntry))
            {
                return CardAbilityInstallDecision.None;
            }

            source = debugEntry;
            return ToDecision(debugEntry.Rule.Action);
        }

        /// <summary>
        /// Returns snapshot arrays that later registrations don't change; a null or destroyed core
        /// lists the entries of every core.
        /// </summary>
        public static IReadOnlyList<CardAbilityInstallModifierDebugEntry> GetDebugEntries(Core core = null)
        {
            CleanupInvalidEntries();
            if (core)
            {
                if (!Entries.TryGetValue(core, out List<Entry> entries))
                {
                    return Array.Empty<CardAbilityInstallModifierDebugEntry>();
                }

                return entries
                    .Select(entry => new CardAbilityInstallModifierDebugEntry(
                        core,
                        entry.OwnerToken,
                        entry.Rule,
                        entry.DisplaySourceNameResolver))
                    .ToArray();
            }

            return Entries
                .SelectMany(pair => pair.Value.Select(entry => new CardAbilityInstallModifierDebugEntry(
                    pair.Key,
                    entry.OwnerToken,
                    entry.Rule,
                    entry.DisplaySourceNameResolver)))
                .ToArray();
        }

        public static void ClearAll()
        {
            Entries.Clear();
        }

        /// <summary>
        /// Runs at Unity's earliest runtime-initialisation stage, so entries from a previous play
        /// session are dropped when static fields survive between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Entries.Clear();
        }

        /// <summary>
        /// Disabling a core discards all of its rules, so owners must register again after the core
        /// is re-enabled.
        /// </summary>
        private static void HandleCoreDisabled(Core core)
        {
            if (!core)
            {
                return;
            }

            Entries.Remove(core);
        }

        /// <summary>
        /// Linear scan that keeps the best match so far. A later entry replaces it only when it has
        /// strictly higher priority, so on a full tie the earliest-registered entry wins. Example:
        /// Allow order 1, Block order 1 and Allow order 5 give Allow 5; without the order 5 rule,
        /// Block 1 beats the earlier Allow 1.
        /// </summary>
        private static bool TryGetWinningRule(
            Core core,
            Predicate<CardAbilityInstallModifierRule> predicate,
            out CardAbilityInstallModifierDebugEntry source)
        {
            source = default;
            if (!core || predicate == null)
            {
                return false;
            }

            CleanupInvalidEntries();
            if (!Entries.TryGetValue(core, out List<Entry> entries))
            {
                return false;
            }

            var hasRule = false;
            foreach (Entry entry in entries)
            {
                CardAbilityInstallModifierRule rule = entry.Rule;
                if (!predicate(rule))
                {
                    continue;
                }

                if (hasRule && !IsHigherPriority(rule, source.Rule))
                {
                    continue;
                }

                source = new CardAbilityInstallModifierDebugEntry(
                    core,
                    entry.OwnerToken,
                    rule,
                    entry.DisplaySourceNameResolver);
                hasRule = true;
            }

            return hasRule;
        }

        public static string BuildDisplaySourceName(object source)
        {
            return BuildDisplaySourceNameResolver(source)?.Invoke() ?? string.Empty;
        }

        /// <summary>
        /// Prefers the resolver from StringUtilities.BuildSourceInfo. Otherwise, for a Unity
        /// object, it reads the name on each call, so renames show and a destroyed object yields an
        /// empty string; any other source gives null.
        /// </summary>
        public static Func<string> BuildDisplaySourceNameResolver(object source)
        {
            if (source == null)
            {
                return null;
            }

            Func<string> primaryLiveResolver = StringUtilities.BuildSourceInfo(source).Item2;
            if (primaryLiveResolver != null)
            {
                return primaryLiveResolver;
            }

            if (source is not UnityEngine.Object unityObject)
            {
                return null;
            }

            return () => unityObject ? unityObject.name : string.Empty;
        }

        /// <summary>
        /// Iterates a copy of the keys so they can be removed inside the loop; only null or
        /// destroyed cores are removed here.
        /// </summary>
        private static void CleanupInvalidEntries()
        {
            foreach (Core core in Entries.Keys.ToArray())
            {
                if (!core)
                {
                    Entries.Remove(core);
                }
            }
        }

        /// <summary>
        /// A higher Order wins here. At equal Order, Block beats Allow or any other action, but
        /// never the reverse.
        /// </summary>
        private static bool IsHigherPriority(
            CardAbilityInstallModifierRule candidate,
            CardAbilityInstallModifierRule current)
        {
            if (candidate.Order != current.Order)
            {
                return candidate.Order > current.Order;
            }

            return candidate.Action == CardAbilityInstallModifierAction.Block &&
                   current.Action != CardAbilityInstallModifierAction.Block;
        }

        /// <summary>
        /// Any action other than Allow or Block maps to None.
        /// </summary>
        private static CardAbilityInstallDecision ToDecision(
            CardAbilityInstallModifierAction action)
        {
            return action switch
            {
                CardAbilityInstallModifierAction.Allow => CardAbilityInstallDecision.Allow,
                CardAbilityInstallModifierAction.Block => CardAbilityInstallDecision.Block,
                _ => CardAbilityInstallDecision.None
            };
        }

        /// <summary>
        /// Immutable record of one registration; the rule and resolver are fixed until the owner
        /// registers again.
        /// </summary>
        private sealed class Entry
        {
            public Entry(
                object ownerToken,
                CardAbilityInstallModifierRule rule,
                Func<string> displaySourceNameResolver)
            {
                OwnerToken = ownerToken;
                Rule = rule;
                DisplaySourceNameResolver = displaySourceNameResolver;
            }

            public object OwnerToken { get; }
            public CardAbilityInstallModifierRule Rule { get; }
            public Func<string> DisplaySourceNameResolver { get; }
        }
    }
}
