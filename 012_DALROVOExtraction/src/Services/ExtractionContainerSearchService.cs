/*
 * TryStart makes a container the manifest's single active search and unpauses it; TryAdvance is
 * then called with gameplay time and moves the current entry's timer, revealing entries in reveal
 * order. The search position (current reveal order, elapsed seconds, paused, completed) lives in
 * the container's search state, so a search resumes where it stopped. Advancing any container
 * other than the active one fails.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Searches an opened container entry by entry: each hidden entry takes its rarity's reveal
    /// time (from the raid's loot profile) times the container's search multiplier, divided by
    /// the character's search speed; then it becomes extractable and the next one starts. One
    /// container is searched at a time.
    /// </summary>
    public static class ExtractionContainerSearchService
    {
        public static bool TryStart(ExtractionRaidSession raid, string containerId, out ExtractionContainerSearchResult result)
        {
            result = ExtractionContainerSearchResult.Failed;
            ExtractionRaidLootManifest manifest = raid?.Content?.LootManifest;
            if (manifest == null || !manifest.TryGetContainer(containerId, out ExtractionRaidContainerManifest container) ||
                !container.Opened || container.SearchState == null)
            {
                return false;
            }

            // Switches the search to this container; the previous container keeps its own state,
            // but TryAdvance now refuses it.
            manifest.ActiveSearchContainerId = containerId;
            container.SearchState.Paused = false;
            // A container already fully searched reports Completed at once.
            result = container.SearchState.Completed ? ExtractionContainerSearchResult.Completed : ExtractionContainerSearchResult.Searching;
            return true;
        }

        public static bool TryAdvance(
            ExtractionRaidSession raid,
            ExtractionPlayableConfig config,
            string containerId,
            float gameplayDeltaSeconds,
            float searchSpeedMultiplier,
            out ExtractionContainerLootEntry revealedEntry,
            out ExtractionContainerSearchResult result)
        {
            revealedEntry = null;
            result = ExtractionContainerSearchResult.Failed;
            ExtractionRaidLootManifest manifest = raid?.Content?.LootManifest;
            // Only the container last passed to TryStart can advance, and a negative time step is
            // refused.
            if (manifest == null || config == null || gameplayDeltaSeconds < 0f ||
                manifest.ActiveSearchContainerId != containerId ||
                !manifest.TryGetContainer(containerId, out ExtractionRaidContainerManifest container) || container.SearchState == null)
            {
                return false;
            }

            ExtractionContainerSearchState search = container.SearchState;
            // A paused search succeeds without moving the timer.
            if (search.Paused)
            {
                result = ExtractionContainerSearchResult.Paused;
                return true;
            }

            // A gap in the reveal order, or an entry at this order that is no longer hidden, makes
            // this null.
            ExtractionContainerLootEntry current = container.Entries.Find(e => e != null && e.RevealOrder == search.CurrentRevealOrder && e.State == ExtractionContainerLootEntryState.Hidden);
            if (current == null)
            {
                // With hidden entries left elsewhere, the order steps by one per call, so a gap
                // costs one call rather than search time.
                search.Completed = !container.Entries.Exists(e => e != null && e.State == ExtractionContainerLootEntryState.Hidden);
                result = search.Completed ? ExtractionContainerSearchResult.Completed : ExtractionContainerSearchResult.Searching;
                if (!search.Completed)
                {
                    search.CurrentRevealOrder++;
                }

                return true;
            }

            search.CurrentEntryElapsedSeconds += gameplayDeltaSeconds;
            // The timer builds up across calls until it reaches the entry's required time; any
            // time past it is dropped, since the timer resets to zero on reveal.
            if (search.CurrentEntryElapsedSeconds < RequiredSeconds(config, manifest, container, current, searchSpeedMultiplier))
            {
                result = ExtractionContainerSearchResult.Searching;
                return true;
            }

            current.State = ExtractionContainerLootEntryState.Extractable;
            revealedEntry = current;
            search.CurrentEntryElapsedSeconds = 0f;
            search.CurrentRevealOrder++;
            search.Completed = !container.Entries.Exists(e => e != null && e.State == ExtractionContainerLootEntryState.Hidden);
            result = search.Completed ? ExtractionContainerSearchResult.Completed : ExtractionContainerSearchResult.Searching;
            return true;
        }

        private static float RequiredSeconds(ExtractionPlayableConfig config, ExtractionRaidLootManifest manifest, ExtractionRaidContainerManifest container, ExtractionContainerLootEntry entry, float searchSpeedMultiplier)
        {
            ExtractionLootProfileDefinition profile = config.LootProfiles.Find(p => p != null && p.LootProfileId == manifest.LootProfileId);
            // Without a loot profile or reveal table the required time is zero, so the next
            // advance reveals the entry even with a zero step.
            if (profile?.RevealTimes?.BaseRevealSeconds == null)
            {
                return 0f;
            }

            float multiplier = Math.Max(0.25f, Math.Min(4f, searchSpeedMultiplier));
            // Example: base 2 s for the rarity, container multiplier 1.5, speed 2 gives 2 × 1.5 /
            // 2 = 1.5 s; speed is clamped to 0.25–4 and the result never drops below 0.25 s.
            return Math.Max(0.25f, profile.RevealTimes.BaseRevealSeconds.Get(entry.Rarity) * container.SearchTimeMultiplier / multiplier);
        }
    }
}
