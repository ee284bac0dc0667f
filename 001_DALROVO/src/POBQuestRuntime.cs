/*
 * Wraps the quest manager singleton for game code. Async entry points first make sure the manager
 * exists and the config loader has finished. They then trim the quest id, push the matching known
 * config to the manager, run the accept, submit or abandon, and tell registered views to refresh.
 * Known configs live in a static dictionary keyed by trimmed id, and queries copy them into shared
 * static buffers, sorted ordinally, that the next call of the same query overwrites. Views also
 * refresh on quest lifecycle events and on manager condition events, which are subscribed lazily.
 * A second class forwards signal and combat calls to static methods found by reflection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Cysharp.Threading.Tasks;
using TelnoLio.Core;
using UnityEngine;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// Every member is static, so the config registry, view set and buffers are shared by all
    /// callers.
    /// </summary>
    public static class POBQuestRuntime
    {
        /// <summary>
        /// Keys are trimmed quest ids compared ordinally, so "Q1" and "q1" are separate entries. A
        /// later RegisterConfig with the same trimmed id replaces the earlier config.
        /// </summary>
        private static readonly Dictionary<string, QuestConfigSO> KnownConfigs =
            new Dictionary<string, QuestConfigSO>(StringComparer.Ordinal);
        /// <summary>
        /// These lists are reused by each query and returned directly. The next call of the same
        /// query clears and refills the list a caller holds, so copy it to keep it.
        /// </summary>
        private static readonly List<POBQuestSnapshot> QuestBuffer = new List<POBQuestSnapshot>(16);
        private static readonly List<POBQuestHistorySnapshot> HistoryBuffer = new List<POBQuestHistorySnapshot>(16);
        private static readonly List<QuestConfigSO> KnownConfigBuffer = new List<QuestConfigSO>(32);
        private static readonly List<string> KnownQuestIdBuffer = new List<string>(32);
        /// <summary>
        /// Cleared together with KnownQuestIdBuffer on each GetKnownQuestIds call. It only decides
        /// whether an id has been seen, while the buffer holds the result.
        /// </summary>
        private static readonly HashSet<string> KnownQuestIdSet = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A HashSet, so registering the same view twice keeps one entry.
        /// </summary>
        private static readonly HashSet<IPOBQuestView> RegisteredViews = new HashSet<IPOBQuestView>();
        /// <summary>
        /// A copy of RegisteredViews taken before refreshing, so dead views can be removed from the
        /// set during the loop.
        /// </summary>
        private static readonly List<IPOBQuestView> ViewBuffer = new List<IPOBQuestView>(16);
        /// <summary>
        /// Reads the manager's private config dictionary so a single id can be removed. It is null
        /// if no such instance field exists, and UnregisterManagerConfig then reloads configs
        /// instead.
        /// </summary>
        private static readonly System.Reflection.FieldInfo QuestManagerConfigsField = typeof(QuestManager)
            .GetField("_questConfigs", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
        /// <summary>
        /// The manager instance whose condition events are currently hooked. It is compared with
        /// the singleton so the handlers can be rebound when the instance changes.
        /// </summary>
        private static QuestManager subscribedManager;
        /// <summary>
        /// Set once the four EventManager subscriptions are made, so they are never repeated.
        /// </summary>
        private static bool eventManagerSubscribed;

        /// <summary>
        /// Runs once, before the first use of any member, so the localization and reward services
        /// are in place before any quest call.
        /// </summary>
        static POBQuestRuntime()
        {
            POBQuestLocalization.RegisterService();
            QuestServiceRegistry.SetRewardService(new POBQuestRewardService());
        }

        /// <summary>
        /// Returns false at once, without starting a load, when there is no manager. Otherwise it
        /// awaits the loader and reports whether loading succeeded, logging the loader's last error
        /// when it did not.
        /// </summary>
        public static async UniTask<bool> EnsureReadyAsync()
        {
            if (!TryGetManager(out _))
            {
                return false;
            }

            await POBQuestConfigLoader.EnsureLoadedAsync();
            if (POBQuestConfigLoader.IsLoaded)
            {
                return true;
            }

            Debug.LogWarning($"[Quest] Quest configs are not ready. {POBQuestConfigLoader.LastError}");
            return false;
        }

        /// <summary>
        /// Validation goes through GetAcceptStatusAsync. Views are notified whether or not the
        /// accept goes ahead, and the result is whatever the manager's AcceptQuest returned.
        /// </summary>
        public static async UniTask<bool> TryAcceptQuestAsync(string questId)
        {
            QuestAcceptStatus status = await GetAcceptStatusAsync(questId);
            if (!status.CanAccept)
            {
                Debug.LogWarning($"[Quest] Cannot accept {status.QuestId}. {status.Reason}");
                NotifyQuestChanged();
                return false;
            }

            // The status does not carry the manager, so it is fetched again here.
            if (!TryGetManager(out QuestManager manager))
            {
                return false;
            }

            bool accepted = manager.AcceptQuest(status.QuestId);
            NotifyQuestChanged();
            return accepted;
        }

        /// <summary>
        /// Checks run in a fixed order, and the first failure decides the reason: loader not ready
        /// (the reason is the loader's last error), blank id, no manager, no known config, then the
        /// manager's own CanAcceptQuest verdict. The first two statuses carry the caller's id as
        /// given; every later one carries the trimmed id.
        /// </summary>
        public static async UniTask<QuestAcceptStatus> GetAcceptStatusAsync(string questId)
        {
            bool ready = await EnsureReadyAsync();
            if (!ready)
            {
                return new QuestAcceptStatus(false, questId, POBQuestConfigLoader.LastError);
            }

            if (!TryGetQuestId(questId, out string normalizedQuestId))
            {
                return new QuestAcceptStatus(false, questId, "Quest id is empty or unknown.");
            }

            if (!TryGetManager(out QuestManager manager))
            {
                return new QuestAcceptStatus(false, normalizedQuestId, "QuestManager is not available.");
            }

            // This also pushes the known config to the manager, so a quest known here but not yet
            // known to the current manager can still be checked.
            if (!TryRegisterConfig(normalizedQuestId, out _))
            {
                return new QuestAcceptStatus(false, normalizedQuestId, "Quest config is not registered.");
            }

            return manager.CanAcceptQuest(normalizedQuestId, out string reason)
                ? new QuestAcceptStatus(true, normalizedQuestId, string.Empty)
                : new QuestAcceptStatus(false, normalizedQuestId, reason);
        }

        /// <summary>
        /// Result of an accept check. A null id or reason becomes an empty string, so readers never
        /// see null.
        /// </summary>
        public readonly struct QuestAcceptStatus
        {
            public readonly bool CanAccept;
            public readonly string QuestId;
            public readonly string Reason;

            public QuestAcceptStatus(bool canAccept, string questId, string reason)
            {
                CanAccept = canAccept;
                QuestId = questId ?? string.Empty;
                Reason = reason ?? string.Empty;
            }
        }

        /// <summary>
        /// Only a quest in the Completed state can be submitted. Success is judged after the call:
        /// the state must now be Submitted and the completion count must have risen, e.g. from 2 to
        /// 3. A SubmitQuest that leaves the count at 2 returns false.
        /// </summary>
        public static async UniTask<bool> TrySubmitQuestAsync(string questId)
        {
            if (!await EnsureReadyAsync()) return false;
            if (!TryGetQuestId(questId, out questId))
            {
                return false;
            }

            if (!TryGetManager(out QuestManager manager))
            {
                return false;
            }

            if (!TryRegisterConfig(questId, out _))
            {
                return false;
            }

            if (manager.GetQuestState(questId) != QuestState.Completed)
            {
                Debug.LogWarning($"[Quest] Cannot submit {questId}. Quest is not completed.");
                return false;
            }

            // Read before submitting so the rise can be checked afterwards.
            int completedBefore = manager.GetQuestCompletionCount(questId);
            manager.SubmitQuest(questId);
            NotifyQuestChanged();

            return manager.GetQuestState(questId) == QuestState.Submitted &&
                   manager.GetQuestCompletionCount(questId) > completedBefore;
        }

        /// <summary>
        /// Active and Completed quests can be abandoned. The result is true when the manager's
        /// active list no longer holds any entry for this id in a state other than Submitted.
        /// </summary>
        public static async UniTask<bool> TryAbandonQuestAsync(string questId)
        {
            if (!await EnsureReadyAsync()) return false;
            if (!TryGetQuestId(questId, out questId)) return false;
            if (!TryGetManager(out QuestManager manager)) return false;
            if (!TryRegisterConfig(questId, out _)) return false;
            QuestState state = manager.GetQuestState(questId);
            if (state != QuestState.Active && state != QuestState.Completed)
            {
                Debug.LogWarning($"[Quest] Cannot abandon {questId}. Quest is not active.");
                return false;
            }

            manager.AbandonQuest(questId);
            NotifyQuestChanged();
            return !manager.GetActiveQuests().Any(quest => quest.questId == questId && quest.state != QuestState.Submitted);
        }

        /// <summary>
        /// Rejects a missing manager, a blank event name or target, and amounts of zero or less
        /// before anything reaches the manager. Names are trimmed, so " kill " and "kill" feed the
        /// same event. Views are refreshed after every accepted event.
        /// </summary>
        public static bool TryProcessConditionEvent(string eventName, string targetId, int amount)
        {
            if (!TryGetManager(out QuestManager manager)) return false;
            if (string.IsNullOrWhiteSpace(eventName) || string.IsNullOrWhiteSpace(targetId) || amount <= 0)
            {
                return false;
            }
            manager.ProcessConditionEvent(eventName.Trim(), new ConditionEventData(targetId.Trim(), amount));
            NotifyQuestChanged();
            return true;
        }

        /// <summary>
        /// Unlike the other lookups, this needs no loaded configs. A blank id returns Locked
        /// without a warning, and a missing manager returns Locked after TryGetManager's warning.
        /// </summary>
        public static QuestState GetState(string questId)
        {
            if (!string.IsNullOrWhiteSpace(questId) && TryGetManager(out QuestManager manager))
            {
                return manager.GetQuestState(questId.Trim());
            }

            return QuestState.Locked;
        }

        /// <summary>
        /// Stores the config under its trimmed id and hands it to the current manager if one
        /// exists. With no manager it is only stored here, and TryRegisterConfig passes it on
        /// later. No views are notified.
        /// </summary>
        public static bool RegisterConfig(QuestConfigSO config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.questId)) return false;
            string questId = config.questId.Trim();
            KnownConfigs[questId] = config;

            QuestManager manager = Singleton<QuestManager>.Instance;
            if (manager != null) manager.RegisterConfig(config);
            return true;
        }

        /// <summary>
        /// Counts only the configs RegisterConfig accepted. Null and blank-id entries are skipped,
        /// and a duplicate id counts again each time it replaces an entry.
        /// </summary>
        public static int RegisterConfigs(IEnumerable<QuestConfigSO> configs)
        {
            if (configs == null) return 0;
            int count = 0;
            foreach (QuestConfigSO config in configs)
            {
                if (RegisterConfig(config)) count++;
            }
            return count;
        }

        /// <summary>
        /// Removes the entry stored under the trimmed id. Only when that entry existed here is the
        /// manager's copy removed and are views notified, so an id known only to the manager stays
        /// registered there.
        /// </summary>
        public static bool UnregisterConfig(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return false;

            questId = questId.Trim();
            bool removed = KnownConfigs.Remove(questId);
            if (removed)
            {
                UnregisterManagerConfig(questId);
            }
            if (removed) NotifyQuestChanged();
            return removed;
        }

        public static int UnregisterConfigs(IEnumerable<string> questIds)
        {
            if (questIds == null) return 0;
            int removed = 0;
            foreach (string questId in questIds)
            {
                if (UnregisterConfig(questId)) removed++;
            }
            return removed;
        }

        /// <summary>
        /// Drops entries that now compare equal to null or have a blank id, then sorts by id with
        /// ordinal comparison. For example, "Q10" comes before "Q2" because '1' sorts before '2'.
        /// </summary>
        public static IReadOnlyList<QuestConfigSO> GetKnownConfigs()
        {
            KnownConfigBuffer.Clear();
            KnownConfigBuffer.AddRange(KnownConfigs.Values.Where(config => config != null && !string.IsNullOrWhiteSpace(config.questId)));
            KnownConfigBuffer.Sort((a, b) => string.CompareOrdinal(a.questId, b.questId));
            return KnownConfigBuffer;
        }

        /// <summary>
        /// Merges the ids of known configs with the ids of the manager's active quests, trims them,
        /// drops duplicates through KnownQuestIdSet and sorts them ordinally. A quest that is both
        /// configured and active, say "q1", appears once. Calling GetKnownConfigs here also refills
        /// KnownConfigBuffer.
        /// </summary>
        public static IReadOnlyList<string> GetKnownQuestIds()
        {
            KnownQuestIdBuffer.Clear();
            KnownQuestIdSet.Clear();

            foreach (QuestConfigSO config in GetKnownConfigs())
            {
                AddKnownQuestId(config.questId);
            }

            if (Singleton<QuestManager>.Instance != null)
            {
                foreach (QuestRuntimeData quest in Singleton<QuestManager>.Instance.GetActiveQuests())
                {
                    AddKnownQuestId(quest.questId);
                }
            }

            KnownQuestIdBuffer.Sort(StringComparer.Ordinal);
            return KnownQuestIdBuffer;
        }

        /// <summary>
        /// Looks only in the local registry and never touches the manager. A stored entry that
        /// compares equal to null counts as not found.
        /// </summary>
        public static bool TryGetKnownConfig(string questId, out QuestConfigSO config)
        {
            config = null;
            return TryGetQuestId(questId, out questId) &&
                   KnownConfigs.TryGetValue(questId, out config) &&
                   config != null;
        }

        /// <summary>
        /// Walks the known configs, asks the manager for each quest's state, and builds a snapshot
        /// for each quest the filter admits. Quests the manager holds without a known config never
        /// appear, and the list comes back empty when there is no manager.
        /// </summary>
        public static IReadOnlyList<POBQuestSnapshot> GetQuestSnapshots(POBQuestSnapshotFilter filter)
        {
            QuestBuffer.Clear();
            if (!TryGetManager(out QuestManager manager)) return QuestBuffer;

            foreach (QuestConfigSO config in GetKnownConfigs())
            {
                QuestState state = manager.GetQuestState(config.questId);
                if (!ShouldInclude(filter, state, config)) continue;
                QuestBuffer.Add(CreateSnapshot(manager, config, state));
            }

            QuestBuffer.Sort((a, b) => string.CompareOrdinal(a.QuestId, b.QuestId));
            return QuestBuffer;
        }

        /// <summary>
        /// Only configs of the POBQuestConfigSO subtype carry a category, so plain configs are
        /// skipped. Locked quests are left out whatever their category.
        /// </summary>
        public static IReadOnlyList<POBQuestSnapshot> GetQuestSnapshotsByCategory(QuestCategory category)
        {
            QuestBuffer.Clear();
            if (!TryGetManager(out QuestManager manager)) return QuestBuffer;

            foreach (QuestConfigSO config in GetKnownConfigs())
            {
                POBQuestConfigSO pobConfig = config as POBQuestConfigSO;
                if (pobConfig == null || pobConfig.Category != category) continue;
                QuestState state = manager.GetQuestState(config.questId);
                if (state == QuestState.Locked) continue;
                QuestBuffer.Add(CreateSnapshot(manager, config, state));
            }

            QuestBuffer.Sort((a, b) => string.CompareOrdinal(a.QuestId, b.QuestId));
            return QuestBuffer;
        }

        /// <summary>
        /// Builds one row per entry in the manager's save history. Known configs are pushed to the
        /// manager again and supply a localized title. Unknown ids use the raw id as their title.
        /// </summary>
        public static IReadOnlyList<POBQuestHistorySnapshot> GetHistorySnapshots()
        {
            HistoryBuffer.Clear();
            if (!TryGetManager(out QuestManager manager)) return HistoryBuffer;

            foreach (QuestHistoryData data in manager.GetSaveData().history)
            {
                QuestConfigSO config = FindKnownConfig(data.questId);
                if (config != null) RegisterConfig(config);
                string title = config != null ? POBQuestLocalization.ResolveQuestTitle(config) : data.questId;
                HistoryBuffer.Add(new POBQuestHistorySnapshot(data.questId, title, data.completionCount));
            }

            HistoryBuffer.Sort((a, b) => string.CompareOrdinal(a.QuestId, b.QuestId));
            return HistoryBuffer;
        }

        /// <summary>
        /// The same lookup as TryGetKnownConfig, but on success it also registers the config with
        /// the current manager, and it logs a warning when no config is found.
        /// </summary>
        public static bool TryGetConfig(string questId, out QuestConfigSO config)
        {
            config = null;
            return TryGetQuestId(questId, out questId) &&
                   TryRegisterConfig(questId, out config);
        }

        /// <summary>
        /// Null is ignored. Registering also makes sure the event subscriptions exist, so the first
        /// view added starts receiving event-driven refreshes.
        /// </summary>
        public static void RegisterView(IPOBQuestView view)
        {
            if (view == null)
            {
                return;
            }

            RegisteredViews.Add(view);
            EnsureEventSubscriptions();
        }

        /// <summary>
        /// Only removes the view from the set; the event subscriptions stay in place.
        /// </summary>
        public static void UnregisterView(IPOBQuestView view)
        {
            if (view == null)
            {
                return;
            }

            RegisteredViews.Remove(view);
        }

        /// <summary>
        /// Refreshes every registered view. Views that are destroyed Unity objects are dropped from
        /// the set instead of being refreshed, while views that are not Unity objects are always
        /// kept.
        /// </summary>
        public static void NotifyQuestChanged()
        {
            EnsureEventSubscriptions();
            ViewBuffer.Clear();
            ViewBuffer.AddRange(RegisteredViews);
            foreach (IPOBQuestView view in ViewBuffer)
            {
                if (!IsViewAlive(view))
                {
                    RegisteredViews.Remove(view);
                    continue;
                }
                view.Refresh();
            }
        }

        /// <summary>
        /// Scans every MonoBehaviour, including inactive ones because of the true argument. Each
        /// one that implements IPOBQuestView is registered and refreshed at once, which picks up
        /// views that never registered themselves.
        /// </summary>
        public static void RefreshAllQuestViews()
        {
            EnsureEventSubscriptions();
            MonoBehaviour[] behaviours = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true);
            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (behaviour is not IPOBQuestView view)
                {
                    continue;
                }

                RegisterView(view);
                view.Refresh();
            }
        }

        /// <summary>
        /// Trims the id, and fails with a warning for null, empty or whitespace-only ids. The
        /// trimmed value is written out even on failure.
        /// </summary>
        private static bool TryGetQuestId(string questId, out string normalizedQuestId)
        {
            normalizedQuestId = questId?.Trim();
            if (!string.IsNullOrWhiteSpace(normalizedQuestId))
            {
                return true;
            }

            Debug.LogWarning("[Quest] Quest id is empty.");
            return false;
        }

        /// <summary>
        /// Every caller that needs the manager comes through here, so a missing singleton always
        /// leaves a warning in the log.
        /// </summary>
        private static bool TryGetManager(out QuestManager manager)
        {
            manager = Singleton<QuestManager>.Instance;
            if (manager != null)
            {
                return true;
            }

            Debug.LogWarning("[Quest] QuestManager is not available.");
            return false;
        }

        /// <summary>
        /// Pushes the known config to the current manager on each call. A manager created after the
        /// config was registered therefore still receives it before the action runs.
        /// </summary>
        private static bool TryRegisterConfig(string questId, out QuestConfigSO config)
        {
            config = FindKnownConfig(questId);
            if (config == null)
            {
                Debug.LogWarning($"[Quest] Quest config not found: {questId}");
                return false;
            }

            RegisterConfig(config);
            return true;
        }

        /// <summary>
        /// Returns null for a blank id or when no usable entry exists. The blank-id warning comes
        /// from TryGetKnownConfig.
        /// </summary>
        private static QuestConfigSO FindKnownConfig(string questId)
        {
            return TryGetKnownConfig(questId, out QuestConfigSO config) ? config : null;
        }

        /// <summary>
        /// Finds the manager by scene search rather than through the singleton. When the private
        /// dictionary can be read, only this one id is removed from it; otherwise the manager
        /// reloads its configs from source.
        /// </summary>
        private static void UnregisterManagerConfig(string questId)
        {
            QuestManager manager = UnityEngine.Object.FindFirstObjectByType<QuestManager>();
            if (manager == null) return;

            if (QuestManagerConfigsField?.GetValue(manager) is Dictionary<string, QuestConfigSO> configs)
            {
                configs.Remove(questId);
                return;
            }

            manager.ReloadConfigsFromSource();
        }

        /// <summary>
        /// Blank ids are skipped. The set decides the first occurrence, so the buffer keeps
        /// insertion order until it is sorted.
        /// </summary>
        private static void AddKnownQuestId(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId)) return;
            questId = questId.Trim();
            if (KnownQuestIdSet.Add(questId)) KnownQuestIdBuffer.Add(questId);
        }

        /// <summary>
        /// Unity's overloaded equality makes a destroyed object equal null. This is therefore false
        /// only for a Unity object that has been destroyed.
        /// </summary>
        private static bool IsViewAlive(IPOBQuestView view)
        {
            return view is not UnityEngine.Object unityObject || unityObject != null;
        }

        /// <summary>
        /// The four quest lifecycle events are subscribed once. The manager's condition events are
        /// rebound whenever the singleton differs from the instance hooked last. Handlers come off
        /// the old instance before going on the new one, so an old manager keeps no reference to
        /// them. If the singleton is now null, nothing is hooked until a later call finds one.
        /// </summary>
        private static void EnsureEventSubscriptions()
        {
            if (!eventManagerSubscribed)
            {
                EventManager.Subscribe<string>("Quest.Accepted", OnQuestChanged);
                EventManager.Subscribe<string>("Quest.Completed", OnQuestChanged);
                EventManager.Subscribe<string>("Quest.Submitted", OnQuestChanged);
                EventManager.Subscribe<string>("Quest.Abandoned", OnQuestChanged);
                eventManagerSubscribed = true;
            }

            QuestManager manager = Singleton<QuestManager>.Instance;
            if (ReferenceEquals(subscribedManager, manager))
            {
                return;
            }

            if (subscribedManager != null)
            {
                subscribedManager.OnConditionProgress -= OnConditionProgress;
                subscribedManager.OnConditionCompleted -= OnConditionProgress;
            }

            subscribedManager = manager;
            if (subscribedManager != null)
            {
                subscribedManager.OnConditionProgress += OnConditionProgress;
                subscribedManager.OnConditionCompleted += OnConditionProgress;
            }
        }

        /// <summary>
        /// Any lifecycle event refreshes all views, whichever quest it concerns.
        /// </summary>
        private static void OnQuestChanged(string questId)
        {
            NotifyQuestChanged();
        }

        /// <summary>
        /// Handles both progress and completion of conditions, since both share this signature.
        /// Every call refreshes all views.
        /// </summary>
        private static void OnConditionProgress(string questId, QuestCondition condition)
        {
            NotifyQuestChanged();
        }

        /// <summary>
        /// Maps each filter to states. Active also includes Completed quests still waiting to be
        /// submitted, Completed means Submitted, and Configured means Locked. All admits
        /// everything, and any other value admits nothing.
        /// </summary>
        private static bool ShouldInclude(POBQuestSnapshotFilter filter, QuestState state, QuestConfigSO config)
        {
            switch (filter)
            {
                case POBQuestSnapshotFilter.Active:
                    return state == QuestState.Active || state == QuestState.Completed;
                case POBQuestSnapshotFilter.Completed:
                    return state == QuestState.Submitted;
                case POBQuestSnapshotFilter.Configured:
                    return state == QuestState.Locked;
                case POBQuestSnapshotFilter.All:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Objectives are filled only for Active or Completed quests; other states get an empty
        /// array. Hidden conditions are dropped, while entries with a null condition are kept. The
        /// tuple parts map in order to condition, current, target and completed; e.g. current 3 and
        /// target 5 are passed both raw and through FormatProgress.
        /// </summary>
        private static POBQuestSnapshot CreateSnapshot(QuestManager manager, QuestConfigSO config, QuestState state)
        {
            POBQuestObjectiveSnapshot[] objectives = Array.Empty<POBQuestObjectiveSnapshot>();
            if (state == QuestState.Active || state == QuestState.Completed)
            {
                objectives = manager.GetConditionProgressCached(config.questId)
                    .Where(item => item.Item1 == null || !item.Item1.IsHidden)
                    .Select(item => new POBQuestObjectiveSnapshot(
                        POBQuestLocalization.ResolveObjectiveText(config.questId, item.Item1),
                        POBQuestLocalization.FormatProgress(item.Item2, item.Item3),
                        item.Item2,
                        item.Item3,
                        item.Item4))
                    .ToArray();
            }

            return new POBQuestSnapshot(
                config.questId,
                POBQuestLocalization.ResolveQuestTitle(config),
                state,
                config.lifecycle,
                objectives);
        }
    }

    /// <summary>
    /// Forwards quest signal and combat calls to public static methods on types found by
    /// assembly-qualified name. Each delegate is looked up on first use and then cached. While a
    /// method cannot be found its delegate stays null, the lookup is retried on every call, and the
    /// call does nothing.
    /// </summary>
    internal static class POBQuestSignalRuntimeFacade
    {
        /// <summary>
        /// Tried in order; the first name that Type.GetType resolves wins.
        /// </summary>
        private static readonly string[] InstallerTypeNames =
        {
            "DALROVO.POBQuestSignalInstaller, Game",
            "POB.POBQuestSignalInstaller, POB.Runtime"
        };

        private static readonly string[] CombatBridgeTypeNames =
        {
            "DALROVO.POBQuestCombatSignalBridge, Game",
            "POB.POBQuestCombatSignalBridge, POB.Runtime"
        };

        /// <summary>
        /// Only public static methods are matched.
        /// </summary>
        private const System.Reflection.BindingFlags StaticFlags = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public;

        /// <summary>
        /// Cached once found. A null result is not kept, so ??= tries again at the next resolution.
        /// </summary>
        private static Type installerType;
        private static Type combatBridgeType;
        private static Action initializeAction;
        private static Action disposeAction;
        private static Action<Player> bindPlayerRuntimeAction;
        private static Action<DALROVO.Utilities.Interfaces.DamageData> handleDeathAction;
        private static Action<string, int> notifyEntityKilledAction;
        private static Action<string, string, int> notifySkillEntityKilledAction;
        private static Func<string, int, bool> emitObjectiveAnyAction;

        /// <summary>
        /// Initialize and Dispose are parameterless static methods on the installer type.
        /// </summary>
        public static void InitializeSignals()
        {
            if (initializeAction == null)
            {
                initializeAction = ResolveInstallerAction("Initialize");
            }

            initializeAction?.Invoke();
        }

        public static void DisposeSignals()
        {
            if (disposeAction == null)
            {
                disposeAction = ResolveInstallerAction("Dispose");
            }

            disposeAction?.Invoke();
        }

        public static void BindPlayerRuntime(Player player)
        {
            if (bindPlayerRuntimeAction == null)
            {
                bindPlayerRuntimeAction = ResolveInstallerAction<Action<Player>>(
                    nameof(BindPlayerRuntime),
                    typeof(Player));
            }

            bindPlayerRuntimeAction?.Invoke(player);
        }

        /// <summary>
        /// Death and kill calls resolve against the combat bridge type rather than the installer.
        /// </summary>
        public static void HandleDeath(DALROVO.Utilities.Interfaces.DamageData data)
        {
            if (handleDeathAction == null)
            {
                handleDeathAction = ResolveCombatBridgeAction<Action<DALROVO.Utilities.Interfaces.DamageData>>(
                    nameof(HandleDeath),
                    typeof(DALROVO.Utilities.Interfaces.DamageData));
            }

            handleDeathAction?.Invoke(data);
        }

        /// <summary>
        /// The amount, 1 by default, is passed through unchanged; nothing is validated here.
        /// </summary>
        public static void NotifyEntityKilled(string entityId, int amount = 1)
        {
            if (notifyEntityKilledAction == null)
            {
                notifyEntityKilledAction = ResolveCombatBridgeAction<Action<string, int>>(
                    nameof(NotifyEntityKilled),
                    typeof(string),
                    typeof(int));
            }

            notifyEntityKilledAction?.Invoke(entityId, amount);
        }

        public static void NotifySkillEntityKilled(string skillId, string entityId, int amount = 1)
        {
            if (notifySkillEntityKilledAction == null)
            {
                notifySkillEntityKilledAction = ResolveCombatBridgeAction<Action<string, string, int>>(
                    nameof(NotifySkillEntityKilled),
                    typeof(string),
                    typeof(string),
                    typeof(int));
            }

            notifySkillEntityKilledAction?.Invoke(skillId, entityId, amount);
        }

        /// <summary>
        /// Returns false both when the target method cannot be found and when it returns false.
        /// </summary>
        public static bool EmitObjectiveAny(string eventName, int amount = 1)
        {
            if (emitObjectiveAnyAction == null)
            {
                emitObjectiveAnyAction = ResolveInstallerAction<Func<string, int, bool>>(
                    nameof(EmitObjectiveAny),
                    typeof(string),
                    typeof(int));
            }

            return emitObjectiveAnyAction?.Invoke(eventName, amount) == true;
        }

        private static Action ResolveInstallerAction(string methodName)
        {
            return ResolveInstallerAction<Action>(methodName, Type.EmptyTypes);
        }

        /// <summary>
        /// GetMethod finds the target only when its parameter types match these exactly.
        /// </summary>
        private static TDelegate ResolveInstallerAction<TDelegate>(string methodName, params Type[] parameterTypes)
            where TDelegate : class
        {
            installerType ??= ResolveType(InstallerTypeNames);
            return ResolveStaticDelegate<TDelegate>(installerType, methodName, parameterTypes);
        }

        private static TDelegate ResolveCombatBridgeAction<TDelegate>(string methodName, params Type[] parameterTypes)
            where TDelegate : class
        {
            combatBridgeType ??= ResolveType(CombatBridgeTypeNames);
            return ResolveStaticDelegate<TDelegate>(combatBridgeType, methodName, parameterTypes);
        }

        /// <summary>
        /// A null type or an unmatched method yields null. If a method is found but its signature
        /// does not fit TDelegate, CreateDelegate throws instead of returning null.
        /// </summary>
        private static TDelegate ResolveStaticDelegate<TDelegate>(Type type, string methodName, params Type[] parameterTypes)
            where TDelegate : class
        {
            System.Reflection.MethodInfo method = type?.GetMethod(methodName, StaticFlags, null, parameterTypes, null);
            return method == null ? null : Delegate.CreateDelegate(typeof(TDelegate), method) as TDelegate;
        }

        /// <summary>
        /// Type.GetType returns null for a name it cannot load, so every name is tried before this
        /// gives up with null.
        /// </summary>
        private static Type ResolveType(string[] typeNames)
        {
            foreach (string typeName in typeNames)
            {
                Type type = Type.GetType(typeName);
                if (type != null)
                {
                    return type;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// One visible objective row: display text, formatted progress, raw current and target counts,
    /// and whether the objective is done.
    /// </summary>
    public readonly struct POBQuestObjectiveSnapshot
    {
        public readonly string Text;
        public readonly string ProgressText;
        public readonly int Current;
        public readonly int Target;
        public readonly bool Completed;

        public POBQuestObjectiveSnapshot(string text, string progressText, int current, int target, bool completed)
        {
            Text = text;
            ProgressText = progressText;
            Current = current;
            Target = target;
            Completed = completed;
        }
    }
}
