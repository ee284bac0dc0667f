/*
 * Keeps one lookup over two card sources: the authored cards from the current `CardConfig`, and
 * runtime cards that callers register under an owner id. Registration checks the whole batch
 * before it changes anything, so a failed call adds no cards. It returns a handle whose `Dispose`
 * removes every card that owner added. Queries merge both sources on each call and sort by ordinal
 * ID. Authored cards win on lookup. The static state is cleared at subsystem registration, so
 * runtime cards do not carry over between play sessions.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    /// <summary>
    /// Read model over authored cards and owner-registered runtime cards.
    /// </summary>
    public static class CardDataProvider
    {
        /// <summary>
        /// Runtime cards keyed by card ID. Each ID here also appears in exactly one owner's set in
        /// `runtimeIdsByOwner`.
        /// </summary>
        private static readonly Dictionary<string, CardDataSO> runtimeEntries =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Records which IDs each owner added, so disposing that owner removes exactly those
        /// entries from `runtimeEntries`.
        /// </summary>
        private static readonly Dictionary<string, HashSet<string>> runtimeIdsByOwner =
            new(StringComparer.Ordinal);

        public static int RuntimeCardCount => runtimeEntries.Count;

        [UnityEngine.RuntimeInitializeOnLoadMethod(
            UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetForSubsystemRegistration()
        {
            // Both maps are cleared together so that no owner set points at cards that are already
            // gone.
            runtimeEntries.Clear();
            runtimeIdsByOwner.Clear();
        }

        public static IEnumerable<CardDataSO> GetAllCards()
        {
            // Works with no config loaded: a null config or null `AllCardData` gives an empty
            // authored sequence, which leaves only the runtime cards.
            var authored = ConfigInitSingleton<CardConfig>.Current?.AllCardData?.Values;
            // The filter keeps only cards whose implicit bool conversion is true. Ordinal ordering
            // by ID gives a stable order whatever the dictionary order; for example IDs "b", "A",
            // "a" come out as "A", "a", "b".
            return (authored ?? Enumerable.Empty<CardDataSO>())
                .Concat(runtimeEntries.Values)
                .Where(card => card)
                .OrderBy(card => card.ID, StringComparer.Ordinal);
        }

        public static IEnumerable<CardDataSO> GetSelectableCards()
        {
            // Selectable cards draw on the authored `CardData` map rather than `AllCardData`.
            // Runtime cards of the `Stats` series are left out here, although `GetAllCards` still
            // returns them.
            var authored = ConfigInitSingleton<CardConfig>.Current?.CardData?.Values;
            return (authored ?? Enumerable.Empty<CardDataSO>())
                .Concat(runtimeEntries.Values.Where(
                    card => card && card.ItemSeries != ItemSeries.Stats))
                .Where(card => card)
                .OrderBy(card => card.ID, StringComparer.Ordinal);
        }

        public static bool TryGetCard(string cardId, out CardDataSO card)
        {
            card = null;
            if (string.IsNullOrWhiteSpace(cardId))
                return false;

            // The authored lookup goes first, so an ID present in both sources resolves to the
            // authored card. An authored entry that converts to false falls through to the runtime
            // map.
            if (ConfigInitSingleton<CardConfig>.Current?.AllCardData?
                .TryGetValue(cardId, out card) == true && card)
            {
                return true;
            }

            if (runtimeEntries.TryGetValue(cardId, out var runtimeCard) && runtimeCard)
            {
                card = runtimeCard;
                return true;
            }

            return false;
        }

        public static bool Contains(string cardId)
        {
            return TryGetCard(cardId, out _);
        }

        /// <summary>
        /// Throws if the owner id is blank or already registered; a second registration with the
        /// same id works only after the earlier handle is disposed. A null `cards` counts as empty,
        /// and an owner with no cards is still registered.
        /// </summary>
        public static IDisposable RegisterRuntimeCards(
            string ownerId,
            IEnumerable<CardDataSO> cards)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
                throw new ArgumentException("Runtime card owner id is required.", nameof(ownerId));
            if (runtimeIdsByOwner.ContainsKey(ownerId))
                throw new InvalidOperationException(
                    "Runtime card owner is already registered: " + ownerId);

            // The filtered cards are taken into an array so that the check loop and the add loop
            // see the same cards even if `cards` is a lazy sequence.
            var cardList = (cards ?? Enumerable.Empty<CardDataSO>())
                .Where(card => card)
                .ToArray();
            var ids = new HashSet<string>(StringComparer.Ordinal);
            foreach (var card in cardList)
            {
                if (string.IsNullOrWhiteSpace(card.ID) || !ids.Add(card.ID))
                    throw new InvalidOperationException(
                        "Runtime cards must have unique non-empty ids.");
                // A clash with an existing runtime or authored ID rejects the whole batch. Because
                // this loop runs to the end before the add loop starts, a batch of "x", "y" where
                // "y" already exists adds neither card.
                if (runtimeEntries.ContainsKey(card.ID) ||
                    ConfigInitSingleton<CardConfig>.Current?
                        .AllCardData?.ContainsKey(card.ID) == true)
                {
                    throw new InvalidOperationException(
                        "Card id already exists: " + card.ID);
                }
            }

            // Every ID was checked above, so `Add` cannot hit a duplicate key here.
            foreach (var card in cardList)
                runtimeEntries.Add(card.ID, card);
            runtimeIdsByOwner.Add(ownerId, ids);
            return new RuntimeCardRegistration(ownerId);
        }

        private sealed class RuntimeCardRegistration : IDisposable
        {
            private string ownerId;

            public RuntimeCardRegistration(string ownerId)
            {
                this.ownerId = ownerId;
            }

            /// <summary>
            /// Setting `ownerId` to null makes a second `Dispose` do nothing. Without it, a later
            /// registration under the same owner id would be removed by the old handle.
            /// </summary>
            public void Dispose()
            {
                if (ownerId == null)
                    return;

                UnregisterRuntimeOwner(ownerId);
                ownerId = null;
            }
        }

        private static void UnregisterRuntimeOwner(string ownerId)
        {
            // An owner that is not registered, for example after `ResetForSubsystemRegistration`
            // cleared the maps, is ignored.
            if (!runtimeIdsByOwner.TryGetValue(ownerId, out var ids))
                return;

            foreach (var id in ids)
                runtimeEntries.Remove(id);
            runtimeIdsByOwner.Remove(ownerId);
        }
    }
}
