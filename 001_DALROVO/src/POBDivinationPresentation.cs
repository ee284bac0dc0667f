/*
 * The tarot and fate-balance arguments are parked in static fields between the caller that sets
 * them and the full-screen presentation that takes them. Each TryTake method reads its slot and
 * clears it in one step, so a hand-off is consumed at most once. Reset clears both slots at
 * subsystem registration.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// One-shot transfer used right before the full-screen tarot
    /// presentation opens.
    /// </summary>
    public static class POBDivinationPresentation
    {
        private static Core tarotCore;
        private static TarotCardSO[] tarotDeck;
        private static int tarotPickCount;
        private static Core fateBalanceCore;
        private static FateBalanceConfig fateBalanceConfig;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            ClearTarot();
            ClearFateBalance();
        }

        public static void SetTarot(Core core, TarotCardSO[] deck, int pickCount)
        {
            // Overwrites any pending tarot hand-off without checking whether it was taken.
            tarotCore = core;
            tarotDeck = deck;
            tarotPickCount = pickCount;
        }

        public static bool TryTakeTarot(out Core core, out TarotCardSO[] deck, out int pickCount)
        {
            core = tarotCore;
            deck = tarotDeck;
            pickCount = tarotPickCount;
            // The slot is cleared even when the result is false. A partial hand-off, such as a
            // core with a null deck, is discarded rather than kept for a retry. pickCount itself
            // is not checked and may be zero.
            ClearTarot();
            return core != null && deck != null;
        }

        public static void ClearTarot()
        {
            tarotCore = null;
            tarotDeck = null;
            tarotPickCount = 0;
        }

        public static void SetFateBalance(Core core, FateBalanceConfig config)
        {
            fateBalanceCore = core;
            fateBalanceConfig = config;
        }

        public static bool TryTakeFateBalance(out Core core, out FateBalanceConfig config)
        {
            core = fateBalanceCore;
            config = fateBalanceConfig;
            // Uses the same rule as the tarot slot: it is cleared first, and true only when both
            // core and config were present.
            ClearFateBalance();
            return core != null && config != null;
        }

        public static void ClearFateBalance()
        {
            fateBalanceCore = null;
            fateBalanceConfig = null;
        }
    }
}
