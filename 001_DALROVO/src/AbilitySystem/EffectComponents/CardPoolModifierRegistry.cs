/*
 * Lets owners attach card-pool rules to a Core, then asks, per scope, whether a card is allowed
 * into or blocked from that pool. CardPoolModifierRule bundles a scope, an action, a match mode
 * with its filter lists, and an order, and hands card matching to CardRuleMatchUtility. The
 * registry stores one rule per owner per core in a shared static dictionary. Evaluate keeps the
 * rules of the requested scope that match the card and picks a winner: the lowest Order wins and
 * Block breaks ties. HasRule and HasEffectiveRule answer without a card; the first ignores that
 * priority and the second applies it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Read-only snapshot pairing a rule with the core and owner it was registered under, returned
    /// by Evaluate and GetDebugEntries.
    /// </summary>
    public readonly struct CardPoolModifierDebugEntry
    {
        public CardPoolModifierDebugEntry(Core core, object ownerToken, CardPoolModifierRule rule)
        {
            Core = core;
            OwnerToken = ownerToken;
            Rule = rule;
        }

        public Core Core { get; }
        public object OwnerToken { get; }
        public CardPoolModifierRule Rule { get; }
    }

    /// <summary>
    /// Immutable rule. Only the filter list selected by MatchMode is read when matching, and in the
    /// registry a lower Order takes precedence.
    /// </summary>
    public readonly struct CardPoolModifierRule
    {
        public CardPoolModifierScope Scope { get; }
        public CardPoolModifierAction Action { get; }
        public CardPoolModifierMatchMode MatchMode { get; }
        public IReadOnlyList<ItemNegativeType> NegativeTypes { get; }
        public IReadOnlyList<ItemSeries> ItemSeries { get; }
        public IReadOnlyList<CardDataSO> Cards { get; }
        public IReadOnlyList<string> CardIds { get; }
        public int Order { get; }

        public CardPoolModifierRule(
            CardPoolModifierScope scope,
            CardPoolModifierAction action,
            CardPoolModifierMatchMode matchMode,
            IReadOnlyList<ItemNegativeType> negativeTypes,
            IReadOnlyList<ItemSeries> itemSeries,
            IReadOnlyList<CardDataSO> cards,
            IReadOnlyList<string> cardIds,
            int order)
        {
            Scope = scope;
            Action = action;
            MatchMode = matchMode;
            NegativeTypes = negativeTypes;
            ItemSeries = itemSeries;
            Cards = cards;
            CardIds = cardIds;
            Order = order;
        }

        /// <summary>
        /// Null or destroyed cards never match, and neither does an unlisted MatchMode. The list
        /// for the chosen mode is read directly, so it is expected to be non-null.
        /// </summary>
        public bool Matches(CardDataSO card)
        {
            if (!card)
            {
                return false;
            }

            return MatchMode switch
            {
                CardPoolModifierMatchMode.NegativeEffectCards => CardRuleMatchUtility.MatchesNegativeTypes(card, NegativeTypes),
                CardPoolModifierMatchMode.ItemSeries => CardRuleMatchUtility.MatchesItemSeries(card, ItemSeries),
                CardPoolModifierMatchMode.ExplicitCards => CardRuleMatchUtility.MatchesExplicitCard(card, Cards, CardIds),
                _ => false
            };
        }
    }

    public static class CardPoolModifierRegistry
    {
        /// <summary>
        /// Each core's entries are kept in registration order, and that order breaks ties
        /// IsHigherPriority leaves equal.
        /// </summary>
        private static readonly Dictionary<Core, List<Entry>> Entries = new();

        static CardPoolModifierRegistry()
        {
            Core.OnCoreDisable -= HandleCoreDisabled;
            Core.OnCoreDisable += HandleCoreDisabled;
        }

        public static void Register(Core core, object ownerToken, CardPoolModifierRule rule)
        {
            if (!core || ownerToken == null)
            {
                return;
            }

            CleanupInvalidEntries();
            // Replacing instead of appending keeps one rule per owner per core; the new rule moves
            // to the end of the list.
            Unregister(core, ownerToken);

            if (!Entries.TryGetValue(core, out List<Entry> entries))
            {
                entries = new List<Entry>();
                Entries[core] = entries;
            }

            entries.Add(new Entry(ownerToken, rule));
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

            // Owner tokens compare by reference, since both operands are typed object.
            entries.RemoveAll(entry => entry.OwnerToken == ownerToken);
            if (entries.Count == 0)
            {
                Entries.Remove(core);
            }
        }

        /// <summary>
        /// Walks a copy of the keys because Unregister may remove a core's key during the loop.
        /// </summary>
        public static void UnregisterOwner(object ownerToken)
        {
            if (ownerToken == null)
            {
                return;
            }

            foreach (Core core in Entries.Keys.ToArray())
            {
                Unregister(core, ownerToken);
            }
        }

        public static CardPoolModifierDecision Evaluate(
            Core core,
            CardPoolModifierScope scope,
            CardDataSO card)
        {
            return Evaluate(core, scope, card, out _);
        }

        public static CardPoolModifierDecision Evaluate(
            Core core,
            CardPoolModifierScope scope,
            CardDataSO card,
            out CardPoolModifierDebugEntry? source)
        {
            source = null;
            // A null or destroyed core or card gives None with a null source.
            if (!core || !card)
            {
                return CardPoolModifierDecision.None;
            }

            if (!TryGetWinningRule(
                    core,
                    scope,
                    rule => rule.Matches(card),
                    out CardPoolModifierDebugEntry debugEntry))
            {
                return CardPoolModifierDecision.None;
            }

            source = debugEntry;
            return ToDecision(debugEntry.Rule.Action);
        }

        /// <summary>
        /// True only if the winning rule's action maps to Allow or Block; a winner with any other
        /// action counts as no match.
        /// </summary>
        public static bool HasMatchingRule(
            Core core,
            CardPoolModifierScope scope,
            CardDataSO card)
        {
            return Evaluate(core, scope, card) != CardPoolModifierDecision.None;
        }

        /// <summary>
        /// Checks whether any registered rule fits, regardless of priority, so an outranked rule
        /// still counts. Example: with Allow order 0 and Block order 3 in the same scope and mode,
        /// asking for Block returns true.
        /// </summary>
        public static bool HasRule(
            Core core,
            CardPoolModifierScope scope,
            CardPoolModifierAction action,
            CardPoolModifierMatchMode matchMode,
            Predicate<CardPoolModifierRule> predicate = null)
        {
            if (!core)
            {
                return false;
            }

            CleanupInvalidEntries();
            return Entries.TryGetValue(core, out List<Entry> entries) &&
                   entries.Any(entry =>
                       entry.Rule.Scope == scope &&
                       entry.Rule.Action == action &&
                       entry.Rule.MatchMode == matchMode &&
                       (predicate == null || predicate(entry.Rule)));
        }

        /// <summary>
        /// Runs the priority contest over the rules of this scope and mode that pass the predicate,
        /// with no card involved, and reports whether the winner has the requested action. In the
        /// example above, the order 0 Allow wins, so asking for Block returns false.
        /// </summary>
        public static bool HasEffectiveRule(
            Core core,
            CardPoolModifierScope scope,
            CardPoolModifierAction action,
            CardPoolModifierMatchMode matchMode,
            Predicate<CardPoolModifierRule> predicate = null)
        {
            if (!TryGetWinningRule(
                    core,
                    scope,
                    rule => rule.MatchMode == matchMode && (predicate == null || predicate(rule)),
                    out CardPoolModifierDebugEntry debugEntry))
            {
                return false;
            }

            return debugEntry.Rule.Action == action;
        }

        /// <summary>
        /// Returns snapshot arrays; a null or destroyed core lists the entries of every core.
        /// </summary>
        public static IReadOnlyList<CardPoolModifierDebugEntry> GetDebugEntries(Core core = null)
        {
            CleanupInvalidEntries();
            if (core)
            {
                if (!Entries.TryGetValue(core, out List<Entry> entries))
                {
                    return Array.Empty<CardPoolModifierDebugEntry>();
                }

                return entries
                    .Select(entry => new CardPoolModifierDebugEntry(core, entry.OwnerToken, entry.Rule))
                    .ToArray();
            }

            return Entries
                .SelectMany(pair => pair.Value.Select(entry => new CardPoolModifierDebugEntry(
                    pair.Key,
                    entry.OwnerToken,
                    entry.Rule)))
                .ToArray();
        }

        public static void ClearAll()
        {
            Entries.Clear();
        }

        /// <summary>
        /// Clears entries left from a previous play session when static fields survive between
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Entries.Clear();
        }

        /// <summary>
        /// Disabling a core discards all of its rules; owners must register again after it is
        /// re-enabled.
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
        /// Also drops cores whose gameObject is gone, not only null or destroyed cores; empty lists
        /// are left alone.
        /// </summary>
        private static void CleanupInvalidEntries()
        {
            foreach (Core core in Entries.Keys.ToArray())
            {
                if (!core || !core.gameObject)
                {
                    Entries.Remove(core);
                }
            }
        }

        /// <summary>
        /// Scope is checked before the predicate, so callers' predicates only ever see rules of the
        /// requested scope. A later entry replaces the current winner only when strictly higher
        /// priority, so the earliest entry wins full ties.
        /// </summary>
        private static bool TryGetWinningRule(
            Core core,
            CardPoolModifierScope scope,
            Predicate<CardPoolModifierRule> predicate,
            out CardPoolModifierDebugEntry source)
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
                CardPoolModifierRule rule = entry.Rule;
                if (rule.Scope != scope || !predicate(rule))
                {
                    continue;
                }

                if (hasRule && !IsHigherPriority(rule, source.Rule))
                {
                    continue;
                }

                source = new CardPoolModifierDebugEntry(core, entry.OwnerToken, rule);
                hasRule = true;
            }

            return hasRule;
        }

        /// <summary>
        /// A smaller Order wins, the opposite of CardAbilityInstallModifierRegistry, and Block
        /// beats any other action at equal Order. Example: Block 2 against Allow 2 gives Block;
        /// Allow 1 against Block 2 gives Allow.
        /// </summary>
        private static bool IsHigherPriority(
            CardPoolModifierRule candidate,
            CardPoolModifierRule current)
        {
            if (candidate.Order != current.Order)
            {
                return candidate.Order < current.Order;
            }

            return candidate.Action == CardPoolModifierAction.Block &&
                   current.Action != CardPoolModifierAction.Block;
        }

        /// <summary>
        /// Any action other than Allow or Block maps to None.
        /// </summary>
        private static CardPoolModifierDecision ToDecision(CardPoolModifierAction action)
        {
            return action switch
            {
                CardPoolModifierAction.Allow => CardPoolModifierDecision.Allow,
                CardPoolModifierAction.Block => CardPoolModifierDecision.Block,
                _ => CardPoolModifierDecision.None
            };
        }

        /// <summary>
        /// Immutable record of one owner's rule on one core.
        /// </summary>
        private sealed class Entry
        {
            public Entry(object ownerToken, CardPoolModifierRule rule)
            {
                OwnerToken = ownerToken;
                Rule = rule;
            }

            public object OwnerToken { get; }
            public CardPoolModifierRule Rule { get; }
        }
    }
}
