/*
 * Keeps the archive catalogue and its save state in static shared state: entry assets are loaded
 * once through Addressables by label, indexed by archive id, and kept in a list sorted by
 * category, sort order and id. Unlock, read and dialogue-progress calls update ArchiveSaveData
 * and, when something changed, save through POBArchiveBridge, optionally flush, raise
 * ArchiveStatusChanged and call Refresh on every registered view. Views read the catalogue as
 * snapshots that merge each entry with save data into localized display text, hiding secret
 * entries while locked. Until entries are registered, by loading or RegisterEntry, snapshots and
 * categories are empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PixelCrushers;
using DALROVO;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    public static class POBArchiveRuntime
    {
        public const string DefaultArchiveEntryLabel = "ArchiveEntry";

        /// <summary>
        /// Ordinal id lookup; registering another entry with an id already present replaces the
        /// earlier entry.
        /// </summary>
        private static readonly Dictionary<string, ArchiveEntrySO> EntriesById = new Dictionary<string, ArchiveEntrySO>(StringComparer.Ordinal);
        /// <summary>
        /// Derived from EntriesById without nulls and rebuilt on every registration.
        /// </summary>
        private static readonly List<ArchiveEntrySO> OrderedEntries = new List<ArchiveEntrySO>();
        /// <summary>
        /// A set, so registering the same view twice still refreshes it once.
        /// </summary>
        private static readonly HashSet<IPOBArchiveView> Views = new HashSet<IPOBArchiveView>();

        /// <summary>
        /// Replaced by LoadSaveData; GetSaveData recreates it if it is null.
        /// </summary>
        private static ArchiveSaveData saveData = new ArchiveSaveData();
        /// <summary>
        /// Shared in-flight load that concurrent callers await together; cleared on failure so a
        /// later call starts a new attempt.
        /// </summary>
        private static AsyncLazy loadTask;
        /// <summary>
        /// Kept after a successful load; the loaded entry assets stay tied to this handle.
        /// </summary>
        private static AsyncOperationHandle<IList<ArchiveEntrySO>> entriesHandle;

        public static bool IsLoaded { get; private set; }
        public static string LastError { get; private set; }

        public static IReadOnlyList<ArchiveEntrySO> GetEntries()
        {
            // Sorts on every call and returns the live list, not a copy.
            EnsureSorted();
            return OrderedEntries;
        }

        public static ArchiveSaveData GetSaveData()
        {
            if (saveData == null)
            {
                saveData = new ArchiveSaveData();
            }

            // Normalized on every access, so callers always see data that has passed Normalize.
            saveData.Normalize();
            return saveData;
        }

        public static void LoadSaveData(ArchiveSaveData data)
        {
            saveData = data ?? new ArchiveSaveData();
            saveData.Normalize();
            // Applies unlock rules to the new data without flushing or raising
            // ArchiveStatusChanged; views are refreshed directly afterward.
            EvaluateUnlocks(flush: false, notify: false);
            RefreshAllArchiveViews();
        }

        public static UniTask EnsureLoadedAsync()
        {
            // A blank configured label falls back to DefaultArchiveEntryLabel.
            string label = ConfigLoadSingleton<LoadAssets>.Current != null && !string.IsNullOrWhiteSpace(ConfigLoadSingleton<LoadAssets>.Current.ArchiveEntryLabel)
                ? ConfigLoadSingleton<LoadAssets>.Current.ArchiveEntryLabel
                : DefaultArchiveEntryLabel;
            return LoadAsync(label);
        }

        public static UniTask LoadAsync(string label)
        {
            string resolvedLabel = string.IsNullOrWhiteSpace(label) ? DefaultArchiveEntryLabel : label.Trim();
            // The label only affects the first call; once loaded or while a load is running, a
            // different label is ignored.
            if (IsLoaded)
            {
                return UniTask.CompletedTask;
            }

            if (loadTask != null)
            {
                return loadTask.Task;
            }

            // AsyncLazy lets every caller share a single run of LoadInternalAsync.
            loadTask = new AsyncLazy(() => LoadInternalAsync(resolvedLabel));
            return loadTask.Task;
        }

        public static void RegisterEntry(ArchiveEntrySO entry)
        {
            if (entry == null)
            {
                return;
            }

            // Entries are keyed by ArchiveIdOrName; blank ids are skipped without registering.
            string archiveId = entry.ArchiveIdOrName;
            if (string.IsNullOrWhiteSpace(archiveId))
            {
                return;
            }

            EntriesById[archiveId] = entry;
            // The whole list is rebuilt and re-sorted on each registration.
            RebuildOrderedEntries();
            POBAssets.RegisterAsset(entry.name, entry);
        }

        public static void RegisterEntries(IEnumerable<ArchiveEntrySO> entries)
        {
            if (entries == null)
            {
                return;
            }

            foreach (ArchiveEntrySO entry in entries)
            {
                RegisterEntry(entry);
            }

            // Unlock rules run once after the batch, without flush or notification.
            EvaluateUnlocks(flush: false, notify: false);
        }

        public static bool TryUnlockArchive(string archiveId, bool flush = true)
        {
            string normalizedId = NormalizeArchiveId(archiveId);
            if (string.IsNullOrEmpty(normalizedId))
            {
                return false;
            }

            // SetUnlocked reports whether state changed; an already unlocked id returns false and
            // skips saving.
            bool changed = GetSaveData().SetUnlocked(normalizedId);
            if (changed)
            {
                SaveAndNotify(flush);
            }

            return changed;
        }

        public static bool MarkRead(string archiveId, bool flush = true)
        {
            string normalizedId = NormalizeArchiveId(archiveId);
            if (string.IsNullOrEmpty(normalizedId))
            {
                return false;
            }

            ArchiveSaveData data = GetSaveData();
            // A locked entry can't be marked read, so this returns false without saving.
            if (!data.IsUnlocked(normalizedId))
            {
                return false;
            }

            bool changed = data.SetRead(normalizedId);
            if (changed)
            {
                SaveAndNotify(flush);
            }

            return changed;
        }

        public static bool RecordDialogueEntryReached(string conversation, int entryId, bool flush = true)
        {
            bool entryChanged = GetSaveData().SetDialogueEntrySeen(conversation, entryId);
            // Seeing a dialogue entry may satisfy unlock rules, so they are re-evaluated silently
            // and a single SaveAndNotify covers both; e.g. a newly seen entry that unlocks nothing
            // still saves because entryChanged is true.
            bool unlocked = EvaluateUnlocks(flush: false, notify: false);
            if (entryChanged || unlocked)
            {
                SaveAndNotify(flush);
            }

            return entryChanged || unlocked;
        }

        public static bool EvaluateUnlocks(bool flush = true, bool notify = true)
        {
            ArchiveSaveData data = GetSaveData();
            bool changed = false;
            // One pass in sorted order; entries already unlocked in save data are skipped, and
            // changed records whether any SetUnlocked call altered state.
            foreach (ArchiveEntrySO entry in GetEntries())
            {
                if (entry == null)
                {
                    continue;
                }

                string archiveId = entry.ArchiveIdOrName;
                if (data.IsUnlocked(archiveId))
                {
                    continue;
                }

                if (entry.IsUnlocked(data))
                {
                    changed |= data.SetUnlocked(archiveId);
                }
            }

            // Any change is saved here; flushing and notification depend on the caller's flags,
            // letting batch callers raise a single notification.
            if (changed)
            {
                POBArchiveBridge.SaveArchiveState();
                if (flush)
                {
                    SaveUtilities.FlushDirtyOnly();
                }

                if (notify)
                {
                    NotifyChanged();
                }
            }

            return changed;
        }

        public static List<ArchiveEntrySnapshot> GetSnapshots(string categoryFilter = null)
        {
            // A null or empty filter lists every entry; otherwise entry categories are normalized
            // the same way and matched ordinally.
            string normalizedCategory = ArchiveSaveData.NormalizeId(categoryFilter);
            List<ArchiveEntrySnapshot> snapshots = new List<ArchiveEntrySnapshot>();
            ArchiveSaveData data = GetSaveData();
            foreach (ArchiveEntrySO entry in GetEntries())
            {
                if (entry == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(normalizedCategory) &&
                    !string.Equals(ArchiveSaveData.NormalizeId(entry.CategoryKey), normalizedCategory, StringComparison.Ordinal))
                {
                    continue;
                }

                snapshots.Add(CreateSnapshot(entry, data));
            }

            // A new list on each call, so callers may keep it while save state moves on.
            return snapshots;
        }

        public static IReadOnlyList<string> GetCategories()
        {
            EnsureSorted();
            // Distinct non-empty normalized categories in ordinal order; the panel adds its own
            // All option in front.
            return OrderedEntries
                .Select(entry => ArchiveSaveData.NormalizeId(entry.CategoryKey))
                .Where(category => !string.IsNullOrEmpty(category))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(category => category, StringComparer.Ordinal)
                .ToArray();
        }

        public static void RegisterView(IPOBArchiveView view)
        {
            if (view == null)
            {
                return;
            }

            Views.Add(view);
        }

        public static void UnregisterView(IPOBArchiveView view)
        {
            if (view == null)
            {
                return;
            }

            Views.Remove(view);
        }

        public static void RefreshAllArchiveViews()
        {
            // Iterates a copy, so views registering or unregistering during Refresh don't alter
            // the set mid-loop.
            foreach (IPOBArchiveView view in Views.ToArray())
            {
                view?.Refresh();
            }
        }

        private static async UniTask LoadInternalAsync(string label)
        {
            // Locations are resolved first so an empty label can finish without loading any
            // assets.
            var locationsHandle = Addressables.LoadResourceLocationsAsync(label, typeof(ArchiveEntrySO));
            await locationsHandle.Task;

            // On failure the error is recorded, the handle released and loadTask cleared, leaving
            // IsLoaded false so the next EnsureLoadedAsync retries.
            if (locationsHandle.Status != AsyncOperationStatus.Succeeded)
            {
                LastError = "Failed to load archive locations by label: " + label;
                Debug.LogError("[POBArchiveRuntime] " + LastError);
                Addressables.Release(locationsHandle);
                loadTask = null;
                return;
            }

            // No locations for the label counts as a successful, empty load.
            if (locationsHandle.Result == null || locationsHandle.Result.Count == 0)
            {
                Addressables.Release(locationsHandle);
                IsLoaded = true;
                LastError = null;
                return;
            }

            entriesHandle = Addressables.LoadAssetsAsync<ArchiveEntrySO>(locationsHandle.Result, null);
            await entriesHandle.Task;
            // The locations handle is released once the assets have loaded; the asset handle is
            // kept in entriesHandle.
            Addressables.Release(locationsHandle);

            // Same retry rule as a location failure: IsLoaded stays false and loadTask is cleared.
            if (entriesHandle.Status != AsyncOperationStatus.Succeeded)
            {
                LastError = "Failed to load archive entries by label: " + label;
                Debug.LogError("[POBArchiveRuntime] " + LastError);
                if (entriesHandle.IsValid())
                {
                    Addressables.Release(entriesHandle);
                }

                loadTask = null;
                return;
            }

            // Entries are registered, with unlocks evaluated, before IsLoaded turns true.
            RegisterEntries(entriesHandle.Result);
            IsLoaded = true;
            LastError = null;
        }

        private static ArchiveEntrySnapshot CreateSnapshot(ArchiveEntrySO entry, ArchiveSaveData data)
        {
            string archiveId = entry.ArchiveIdOrName;
            // Counts as unlocked if saved or if its rule holds now, so a snapshot can show
            // unlocked before EvaluateUnlocks records it.
            bool unlocked = data.IsUnlocked(archiveId) || entry.IsUnlocked(data);
            bool read = data.IsRead(archiveId);
            bool hiddenSecret = !unlocked && entry.SecretUntilUnlocked;

            // E.g. a locked secret entry shows "???", a preview of "Unknown archive" unless
            // localized, the locked content text, the Locked state and its debug unlock label; an
            // unlocked entry with no content text shows its preview as content.
            string title = hiddenSecret ? "???" : LocalizeArchiveText(ArchiveTextPart.Title, archiveId, archiveId);
            string preview = hiddenSecret
                ? LocalizeUi("Archive.LockedSecretPreview", "Unknown archive")
                : LocalizeArchiveText(ArchiveTextPart.Preview, archiveId, archiveId);
            string content = unlocked
                ? LocalizeArchiveText(ArchiveTextPart.Content, archiveId, preview)
                : LocalizeUi("Archive.LockedContent", "Archive locked");
            string state = unlocked
                ? (read ? LocalizeUi("Archive.State.Read", "Read") : LocalizeUi("Archive.State.Unread", "Unread"))
                : LocalizeUi("Archive.State.Locked", "Locked");
            string requirement = unlocked ? string.Empty : entry.GetUnlockDebugLabel();

            return new ArchiveEntrySnapshot(entry, archiveId, ArchiveSaveData.NormalizeId(entry.CategoryKey), title, preview, content, state, requirement, unlocked, read, hiddenSecret);
        }

        /// <summary>
        /// Picks the table for the requested part; unresolved text returns fallback, or the key
        /// when fallback is empty, so an untranslated title for id "a1" shows "a1".
        /// </summary>
        private static string LocalizeArchiveText(ArchiveTextPart part, string key, string fallback)
        {
            TextConfig textConfig = ConfigInitSingleton<TextConfig>.Current ?? POBAssets.TextConfig;
            if (textConfig != null)
            {
                TextTable table = part switch
                {
                    ArchiveTextPart.Title => textConfig.ArchiveTitleTable,
                    ArchiveTextPart.Preview => textConfig.ArchivePreviewTable,
                    ArchiveTextPart.Content => textConfig.ArchiveContentTable,
                    _ => null
                };

                string resolved = POBUtilities.LocalizationUtilities.GetText(table, key);
                if (HasResolvedText(resolved, key))
                {
                    return resolved;
                }
            }

            return string.IsNullOrEmpty(fallback) ? key : fallback;
        }

        private static string LocalizeUi(string key, string fallback)
        {
            TextConfig textConfig = ConfigInitSingleton<TextConfig>.Current ?? POBAssets.TextConfig;
            string resolved = textConfig != null ? POBUtilities.LocalizationUtilities.GetText(textConfig.UIContent, key) : null;
            // Uses the same resolved-text rule as archive text, returning fallback when no config
            // is available.
            return HasResolvedText(resolved, key) ? resolved : fallback;
        }

        private static bool HasResolvedText(string text, string key)
        {
            // A lookup that returns the key itself, in any casing, counts as missing.
            return !string.IsNullOrEmpty(text) && !string.Equals(text, key, StringComparison.OrdinalIgnoreCase);
        }

        private static void SaveAndNotify(bool flush)
        {
            POBArchiveBridge.SaveArchiveState();
            if (flush)
            {
                SaveUtilities.FlushDirtyOnly();
            }

            // Notification follows saving, so event listeners and refreshed views run after the
            // state has been persisted.
            NotifyChanged();
        }

        private static void NotifyChanged()
        {
            // The event is raised before registered views are refreshed.
            BaseEvent<ArchiveStatusChanged>.Trigger();
            RefreshAllArchiveViews();
        }

        private static void RebuildOrderedEntries()
        {
            OrderedEntries.Clear();
            // Nulls are excluded so the sort comparer can read entry members.
            OrderedEntries.AddRange(EntriesById.Values.Where(entry => entry != null));
            EnsureSorted();
        }

        private static void EnsureSorted()
        {
            // Orders by normalized category, then SortOrder, then id; e.g. category "a" with
            // SortOrder 5 precedes "b" with SortOrder 1, and equal SortOrder ties go to the
            // ordinally smaller id.
            OrderedEntries.Sort((left, right) =>
            {
                int categoryCompare = string.Compare(
                    ArchiveSaveData.NormalizeId(left.CategoryKey),
                    ArchiveSaveData.NormalizeId(right.CategoryKey),
                    StringComparison.Ordinal);
                if (categoryCompare != 0)
                {
                    return categoryCompare;
                }

                int orderCompare = left.SortOrder.CompareTo(right.SortOrder);
                return orderCompare != 0
                    ? orderCompare
                    : string.Compare(left.ArchiveIdOrName, right.ArchiveIdOrName, StringComparison.Ordinal);
            });
        }

        private static string NormalizeArchiveId(string archiveId)
        {
            return ArchiveSaveData.NormalizeId(archiveId);
        }

        /// <summary>
        /// Chooses which TextConfig table LocalizeArchiveText reads.
        /// </summary>
        private enum ArchiveTextPart
        {
            Title,
            Preview,
            Content
        }
    }
}
