/*
 * Immutable request structs carry the context that the card, relic and weapon presentations need.
 * Card requests come only from static factories, and each factory fixes whether cards are random,
 * resolved exactly or offered as candidates. The relic-upgrade and weapon-selection requests wrap
 * caller callbacks, so a presentation can price or commit without holding the game logic itself.
 * Each wrapper returns a neutral result, an empty price map or false, when its callback is
 * missing.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Read-only request for the card selector.
    /// </summary>
    public readonly struct CardSelectionRequest
    {
        public Core Core { get; }
        public CardSelectType SelectType { get; }
        public DALROVO.Item.POBPickup SourcePickup { get; }
        /// <summary>
        /// Null in requests built by ForRandomCards and ForStatForge. Consumers must check it
        /// before invoking.
        /// </summary>
        public Func<int, IReadOnlyList<CardDataSO>> ResolveCards { get; }
        public bool UseExactCards { get; }
        public string EmptyTextKey { get; }
        public bool ClosePanelsBeforeOpen { get; }

        /// <summary>
        /// The constructor is private, so every request goes through a factory, and the resolver,
        /// exact-cards flag and panel-closing flag are combined only in the ways the factories
        /// allow.
        /// </summary>
        private CardSelectionRequest(
            Core core,
            CardSelectType selectType,
            DALROVO.Item.POBPickup sourcePickup,
            Func<int, IReadOnlyList<CardDataSO>> resolveCards,
            bool useExactCards,
            string emptyTextKey,
            bool closePanelsBeforeOpen)
        {
            Core = core;
            SelectType = selectType;
            SourcePickup = sourcePickup;
            ResolveCards = resolveCards;
            UseExactCards = useExactCards;
            EmptyTextKey = emptyTextKey;
            ClosePanelsBeforeOpen = closePanelsBeforeOpen;
        }

        /// <summary>
        /// A random request carries no resolver and no empty-text key, and it does not ask for
        /// panels to be closed first.
        /// </summary>
        public static CardSelectionRequest ForRandomCards(
            Core core,
            CardSelectType selectType,
            DALROVO.Item.POBPickup sourcePickup) =>
            new CardSelectionRequest(core, selectType, sourcePickup, null, false, null, false);

        public static CardSelectionRequest ForProvidedCards(
            Core core,
            CardSelectType selectType,
            DALROVO.Item.POBPickup sourcePickup,
            Func<int, IReadOnlyList<CardDataSO>> resolveCards,
            bool useExactCards,
            string emptyTextKey = null,
            bool closePanelsBeforeOpen = false) =>
            new CardSelectionRequest(
                core,
                selectType,
                sourcePickup,
                resolveCards,
                useExactCards,
                emptyTextKey,
                closePanelsBeforeOpen);

        /// <summary>
        /// ForExactCards and ForCandidateCards differ only in the UseExactCards value they pass:
        /// true here, false in the candidate version.
        /// </summary>
        public static CardSelectionRequest ForExactCards(
            Core core,
            CardSelectType selectType,
            DALROVO.Item.POBPickup sourcePickup,
            Func<int, IReadOnlyList<CardDataSO>> resolveCards,
            string emptyTextKey = null,
            bool closePanelsBeforeOpen = false) =>
            ForProvidedCards(
                core,
                selectType,
                sourcePickup,
                resolveCards,
                true,
                emptyTextKey,
                closePanelsBeforeOpen);

        public static CardSelectionRequest ForCandidateCards(
            Core core,
            CardSelectType selectType,
            DALROVO.Item.POBPickup sourcePickup,
            Func<int, IReadOnlyList<CardDataSO>> resolveCards,
            string emptyTextKey = null,
            bool closePanelsBeforeOpen = false) =>
            ForProvidedCards(
                core,
                selectType,
                sourcePickup,
                resolveCards,
                false,
                emptyTextKey,
                closePanelsBeforeOpen);

        /// <summary>
        /// Fixes the select type to StatForge. Otherwise it matches a random-card request.
        /// </summary>
        public static CardSelectionRequest ForStatForge(Core core, DALROVO.Item.POBPickup sourcePickup) =>
            new CardSelectionRequest(core, CardSelectType.StatForge, sourcePickup, null, false, null, false);
    }

    /// <summary>
    /// Context for a full-screen relic replacement choice.
    /// </summary>
    public readonly struct RelicReplacementRequest
    {
        public Core Core { get; }
        public DALROVO.Item.POBPickup SourcePickup { get; }
        public RelicDataSO NewRelic { get; }
        public UnityEngine.Vector3 DropPosition { get; }
        public Action MarkCollected { get; }

        public RelicReplacementRequest(
            Core core,
            DALROVO.Item.POBPickup sourcePickup,
            RelicDataSO newRelic,
            UnityEngine.Vector3 dropPosition,
            Action markCollected)
        {
            Core = core;
            SourcePickup = sourcePickup;
            NewRelic = newRelic;
            DropPosition = dropPosition;
            MarkCollected = markCollected;
        }
    }

    public readonly struct RelicUpgradeRequest
    {
        /// <summary>
        /// The callbacks stay private, so consumers reach them only through GetPrice and TryCommit,
        /// which handle a missing callback.
        /// </summary>
        private readonly Core core;
        private readonly Func<RelicDataSO, IReadOnlyDictionary<ResourceType, int>> resolvePrice;
        private readonly Func<RelicDataSO, bool> tryCommit;

        public Core Core => core;

        public RelicUpgradeRequest(
            Core core,
            Func<RelicDataSO, IReadOnlyDictionary<ResourceType, int>> resolvePrice,
            Func<RelicDataSO, bool> tryCommit)
        {
            this.core = core;
            this.resolvePrice = resolvePrice;
            this.tryCommit = tryCommit;
        }

        public IReadOnlyDictionary<ResourceType, int> GetPrice(RelicDataSO ownedRelic)
        {
            // A null resolver and a null result both end in an empty dictionary, never null.
            IReadOnlyDictionary<ResourceType, int> source = resolvePrice?.Invoke(ownedRelic);
            var snapshot = new Dictionary<ResourceType, int>();
            if (source == null)
                return snapshot;

            // The entries are copied into a new dictionary, so the caller gets its own snapshot.
            // Changing that snapshot does not touch the resolver's source.
            foreach (var pair in source)
                snapshot[pair.Key] = pair.Value;
            return snapshot;
        }

        /// <summary>
        /// A missing commit callback counts as a failed commit.
        /// </summary>
        public bool TryCommit(RelicDataSO ownedRelic) => tryCommit?.Invoke(ownedRelic) ?? false;
    }

    public readonly struct WeaponSelectionRequest
    {
        private readonly Func<bool> tryCommitOffered;

        public Core Core { get; }
        public WeaponPickup Pickup { get; }
        public WeaponStatus OfferedStatus { get; }

        public WeaponSelectionRequest(Core core, WeaponPickup pickup)
        {
            Core = core;
            Pickup = pickup;
            // The pickup's bool conversion is checked first, so a missing pickup yields a null
            // OfferedStatus instead of throwing.
            OfferedStatus = pickup ? pickup.CurrentStatus : null;
            tryCommitOffered = null;
        }

        /// <summary>
        /// This form has no pickup, and the commit goes through the callback. HasOfferedCommit
        /// tells the consumer which form it received.
        /// </summary>
        public WeaponSelectionRequest(Core core, WeaponStatus offeredStatus, Func<bool> tryCommitOffered)
        {
            Core = core;
            Pickup = null;
            OfferedStatus = offeredStatus;
            this.tryCommitOffered = tryCommitOffered;
        }

        /// <summary>
        /// True only for requests built with the callback constructor and a non-null callback.
        /// </summary>
        public bool HasOfferedCommit => tryCommitOffered != null;

        /// <summary>
        /// Returns false when no callback was supplied, for example in the pickup-based form.
        /// </summary>
        public bool TryCommitOffered() => tryCommitOffered?.Invoke() ?? false;
    }

    public readonly struct WeaponForgeRequest
    {
        public Core Core { get; }
        public WeaponStatus WeaponStatus { get; }

        public WeaponForgeRequest(Core core, WeaponStatus weaponStatus)
        {
            Core = core;
            WeaponStatus = weaponStatus;
        }
    }
}
