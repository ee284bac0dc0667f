/*
 * Describes rules that decide whether an ability-install modifier applies to a card or to a card
 * synergy, plus a debug record that ties a rule to a Core, an owner token and a display name. A
 * rule first checks its install target, where Both accepts either target. It then applies its
 * match mode against negative types, item series or an explicit card list.
 */
using DALROVO.CoreSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Keeps references to the lists it is given. Order is stored but not consulted by either
    /// Matches overload.
    /// </summary>
    public readonly struct CardAbilityInstallModifierRule
    {
        public CardAbilityInstallModifierAction Action { get; }

        public CardAbilityInstallTarget InstallTarget { get; }

        public CardAbilityInstallMatchMode MatchMode { get; }

        public IReadOnlyList<DALROVO.ItemNegativeType> NegativeTypes { get; }

        public IReadOnlyList<DALROVO.ItemSeries> ItemSeries { get; }

        public IReadOnlyList<DALROVO.CardDataSO> Cards { get; }

        public IReadOnlyList<string> CardIds { get; }

        public int Order { get; }

        public CardAbilityInstallModifierRule(
            CardAbilityInstallModifierAction action,
            CardAbilityInstallTarget installTarget,
            CardAbilityInstallMatchMode matchMode,
            IReadOnlyList<DALROVO.ItemNegativeType> negativeTypes,
            IReadOnlyList<DALROVO.ItemSeries> itemSeries,
            IReadOnlyList<DALROVO.CardDataSO> cards,
            IReadOnlyList<string> cardIds,
            int order)
        {
            Action = action;
            InstallTarget = installTarget;
            MatchMode = matchMode;
            NegativeTypes = negativeTypes;
            ItemSeries = itemSeries;
            Cards = cards;
            CardIds = cardIds;
            Order = order;
        }

        public bool Matches(CardAbilityInstallTarget installTarget, DALROVO.CardDataSO card)
        {
            // A missing card, or a target the rule does not cover, never matches.
            if (!card || !MatchesTarget(installTarget))
            {
                return false;
            }

            // An unrecognised match mode never matches.
            return MatchMode switch
            {
                CardAbilityInstallMatchMode.All => true,
                CardAbilityInstallMatchMode.NegativeEffectCards => CardRuleMatchUtility.MatchesNegativeTypes(card, NegativeTypes),
                CardAbilityInstallMatchMode.ItemSeries => CardRuleMatchUtility.MatchesItemSeries(card, ItemSeries),
                CardAbilityInstallMatchMode.ExplicitCards => CardRuleMatchUtility.MatchesExplicitCard(card, Cards, CardIds),
                _ => false
            };
        }

        public bool Matches(CardAbilityInstallTarget installTarget, DALROVO.CardSynergyDataSO synergy)
        {
            if (!synergy || !MatchesTarget(installTarget))
            {
                return false;
            }

            return MatchMode switch
            {
                CardAbilityInstallMatchMode.All => true,
                CardAbilityInstallMatchMode.NegativeEffectCards => CardRuleMatchUtility.MatchesNegativeTypes(synergy, NegativeTypes),
                CardAbilityInstallMatchMode.ItemSeries => ItemSeries.Count > 0 && ItemSeries.Contains(synergy.ItemSeries),
                CardAbilityInstallMatchMode.ExplicitCards => false,
                _ => false
            };
        }

        private bool MatchesTarget(CardAbilityInstallTarget installTarget)
        {
            // Example: a rule targeting Both passes any requested target, while a rule targeting a
            // specific value passes only that same value.
            return InstallTarget == CardAbilityInstallTarget.Both || InstallTarget == installTarget;
        }
    }

    public readonly struct CardAbilityInstallModifierDebugEntry
    {
        /// <summary>
        /// A null, empty or whitespace name becomes a null resolver, so DisplaySourceName returns
        /// an empty string.
        /// </summary>
        public CardAbilityInstallModifierDebugEntry(
            CoreSystem.Core core,
            object ownerToken,
            CardAbilityInstallModifierRule rule,
            string displaySourceName = null)
            : this(
                core,
                ownerToken,
                rule,
                string.IsNullOrWhiteSpace(displaySourceName) ? null : () => displaySourceName)
        {
        }

        /// <summary>
        /// The resolver is invoked on every read of DisplaySourceName, so the name can be computed
        /// lazily.
        /// </summary>
        public CardAbilityInstallModifierDebugEntry(
            CoreSystem.Core core,
            object ownerToken,
            CardAbilityInstallModifierRule rule,
            Func<string> displaySourceNameResolver)
        {
            Core = core;
            OwnerToken = ownerToken;
            Rule = rule;
            DisplaySourceNameResolver = displaySourceNameResolver;
        }

        public CoreSystem.Core Core { get; }

        public object OwnerToken { get; }

        public CardAbilityInstallModifierRule Rule { get; }

        public Func<string> DisplaySourceNameResolver { get; }

        public string DisplaySourceName => DisplaySourceNameResolver?.Invoke() ?? string.Empty;
    }
}
