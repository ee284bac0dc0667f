/*
 * Tracks the damage the player deals and takes, poise damage and ability triggers, and renders
 * them into two TMP text panels. Event handlers subscribed in Awake update running totals,
 * per-source SourceStat dictionaries and a queue of timed samples used for a sliding-window DPS.
 * Each change sets a dirty flag, and the text is rebuilt only while the object is active in the
 * hierarchy or when a refresh is forced. Outgoing sources are regrouped for display under forge
 * names or their owning equipped weapon before sorting. Save and load copy the state through a run
 * key and merge saved entries whose keys normalize to the same ID.
 */
using UnityEngine;
using TMPro;
using System.Text;
using System;
using System.Linq;
using System.Collections.Generic;
using DALROVO.POBUtilities;

using System.Collections;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.Utilities.Interfaces;

namespace DALROVO
{
    // 简化的伤害计数器，使用固定窗口（最近N秒）来计算DPS
    public class DamageCounter : MonoSingleton<DamageCounter>
    {
        /// <summary>
        /// counterText receives the damage summary and is filled from the first child TMP_Text in
        /// Awake if left unassigned. abilityText receives the trigger history; when it is null,
        /// triggers are still recorded but nothing is shown.
        /// </summary>
        [SerializeField] TMP_Text counterText;
        [SerializeField] TMP_Text abilityText;

        // 在 Inspector 中设置 DPS 使用的时间窗口（秒），默认 10 秒
        [Header("DPS 设置")]
        [SerializeField]
        [Tooltip("DPS 计算使用的时间窗口（秒）")]
        float dpsWindowSeconds = 10f;

        /// <summary>
        /// Outgoing hits are kept in arrival order, so Peek is always the oldest sample. _dpsSum
        /// must equal the sum of the queued damage, so every Enqueue and Dequeue has to adjust it
        /// as well.
        /// </summary>
        readonly Queue<DpsSample> _dpsSamples = new Queue<DpsSample>();
        float _dpsSum = 0f;
        float DamagePerSec
        {
            get
            {
                // With no samples there is nothing to prune or average, so the getter returns
                // before reading the clock.
                if (_dpsSamples.Count == 0)
                {
                    return 0f;
                }

                // Reading this property prunes the queue, so even a display read changes the
                // stored samples.
                float now = Time.time;
                PruneDpsSamples(now);

                // Pruning may have emptied the queue. A sum of zero or below (for example, only
                // zero-damage hits) also yields 0 instead of a division result.
                if (_dpsSamples.Count == 0 || _dpsSum <= 0f)
                {
                    return 0f;
                }

                float firstTime = _dpsSamples.Peek().time;
                // The divisor is the shorter of the configured window and the time since the
                // oldest kept sample, floored at 1 s. With a 10 s window and 300 damage spread
                // over the last 3 s, DPS is 300 / 3 = 100 rather than 300 / 10 = 30. A single
                // fresh sample counts as its damage over one second.
                float actual = Mathf.Max(1f, now - firstTime);
                float window = Mathf.Min(dpsWindowSeconds, actual);
                return _dpsSum / window;
            }
        }
        /// <summary>
        /// Drops samples strictly older than now minus the window and subtracts their damage from
        /// the running sum. With a 10 s window at now = 25, samples before t = 15 are removed, and
        /// one at exactly 15 is kept.
        /// </summary>
        void PruneDpsSamples(float now)
        {
            float threshold = now - dpsWindowSeconds;
            while (_dpsSamples.Count > 0 && _dpsSamples.Peek().time < threshold)
            {
                var old = _dpsSamples.Dequeue();
                _dpsSum -= old.damage;
            }
        }

        /// <summary>
        /// Totals are stored as floats but shown truncated to int in the summary lines.
        /// </summary>
        float totalDamage = 0f;
        float totalPoiseDamage = 0f;
        /// <summary>
        /// Per-run latches for the three special achievements. Once a latch is set, the threshold
        /// lookup and TryUnlock calls are skipped. ResetCounter clears them.
        /// </summary>
        bool _onePunchUnlocked;
        bool _runDamageDealtUnlocked;
        bool _runDamageTakenUnlocked;
        /// <summary>
        /// Static storage lets DamageText be read without a reference to the instance. The getter
        /// first rebuilds it through the instance if it is dirty.
        /// </summary>
        static string damageText = string.Empty;
        public static string DamageText
        {
            get
            {
                // When there is no instance, the last text that was built is returned unchanged.
                // The refresh here ignores panel visibility.
                MonoSingleton<DamageCounter>.Instance?.RefreshDamageTextForExternalRead();
                return damageText;
            }
            private set
            {
                damageText = value;
            }
        }

        /// <summary>
        /// Each read rebuilds the text from scratch and clears the shared builder and sort cache.
        /// </summary>
        public string DamageTextRaw => BuildRawText();

        /// <summary>
        /// Per-DamageType totals of outgoing damage. They are accumulated, saved and loaded, but
        /// not used when building the text here.
        /// </summary>
        Dictionary<DamageType, float> damageValues = new Dictionary<DamageType, float>();

        /// <summary>
        /// Outgoing per-source stats, keyed by the ID string from BuildSourceInfo.
        /// </summary>
        readonly Dictionary<string, SourceStat> _sourceStats = new Dictionary<string, SourceStat>();

        /// <summary>
        /// Scratch list reused by DamageTaken and BuildRawText, so each caller must clear it before
        /// filling it.
        /// </summary>
        readonly List<SourceStat> _sortedCache = new List<SourceStat>();
        /// <summary>
        /// One builder is shared by UpdateText and BuildRawText. Each clears it first, so its
        /// contents last only until the next build.
        /// </summary>
        readonly StringBuilder sb = new StringBuilder(16);
        /// <summary>
        /// Trigger entries run oldest first and are capped at MaxTriggerHistoryEntries by evicting
        /// from the front.
        /// </summary>
        readonly List<TriggerDisplayEntry> triggerHistoryQueue = new List<TriggerDisplayEntry>();
        /// <summary>
        /// Both flags start true so the first refresh builds both panels.
        /// </summary>
        bool damageTextDirty = true;
        bool triggerHistoryTextDirty = true;
        /// <summary>
        /// Repeats of the same trigger name within this many unscaled seconds of the last merge
        /// fold into one entry. Only the newest VisibleTriggerHistoryEntries are rendered.
        /// </summary>
        const float TriggerMergeWindowSeconds = 0.5f;
        const int MaxTriggerHistoryEntries = 100;
        const int VisibleTriggerHistoryEntries = 8;

        // Damage Taken Tracking
        public float TotalDamageTaken { get; private set; }
        /// <summary>
        /// Incoming damage keyed by DamageType, maintained the same way as damageValues.
        /// </summary>
        Dictionary<DamageType, float> damageTakenValues = new Dictionary<DamageType, float>();
        /// <summary>
        /// Incoming per-source stats. The key may be an enemy core's ID rather than the raw damage
        /// source (see UpdateDamage).
        /// </summary>
        readonly Dictionary<string, SourceStat> _incomingSourceStats = new Dictionary<string, SourceStat>();

        /// <summary>
        /// The forced refresh builds the initial text before the panel is hidden. Subscribing here
        /// rather than in OnEnable keeps the counters running while the panel is off, and OnDestroy
        /// removes each subscription.
        /// </summary>
        protected override void Awake()
        {
            base.Awake();
            if (!counterText)
            {
                counterText = GetComponentInChildren<TMP_Text>();
            }
            RefreshTextIfVisible(force: true);
            // The panel starts hidden, and HandleCounter toggles it.
            gameObject.SetActive(false);
            POBInputManager.OnDps += HandleCounter;
            DamageReceiver.OnDamage += UpdateDamage;
            PoiseDamageReceiver.OnPoiseDamage += UpdatePoiseDamage;
            AbilityHandler.OnTriggerAbility += HandleTriggerAbility;
            BaseEvent<RestartGameEvent>.Register(ResetCounter);
            BaseEvent<SaveGameEvent>.Register(Save);
            BaseEvent<LoadGameEvent>.Register(Load);
            POBAnalytics.ClearTimeline();
        }

        /// <summary>
        /// Changes made while hidden only set dirty flags, so showing the panel brings the text up
        /// to date.
        /// </summary>
        void OnEnable()
        {
            RefreshTextIfVisible(force: true);
        }

        void OnDestroy()
        {
            DamageReceiver.OnDamage -= UpdateDamage;
            PoiseDamageReceiver.OnPoiseDamage -= UpdatePoiseDamage;
            AbilityHandler.OnTriggerAbility -= HandleTriggerAbility;
            BaseEvent<RestartGameEvent>.Unregister(ResetCounter);
            POBInputManager.OnDps -= HandleCounter;
            BaseEvent<SaveGameEvent>.Unregister(Save);
            BaseEvent<LoadGameEvent>.Unregister(Load);
        }
        /// <summary>
        /// Each hit is routed once. A hit whose target is the player counts only as damage taken
        /// and returns early, even if the player was also the source. Otherwise it counts as dealt
        /// only when the player is the source. Hits between other entities are ignored.
        /// </summary>
        void UpdateDamage(Core core, DamageData data)
        {
            if (data.TargetCore == PersistentSingleton<Player>.Instance.Core)
            {
                // This total and the per-type totals are updated before the source ID check, so a
                // hit with no resolvable ID still counts here but adds no source entry.
                TotalDamageTaken += data.DamageAmount;

                // When the target has no Stats component, 0 is reported for current and max
                // health.
                var targetStats = data.TargetCore.GetCoreComponent<Stats>();
                POBRunAnalyticsTracker.RecordPlayerDamageTaken(
                    data,
                    targetStats?.Health.CurrentValue ?? 0f,
                    targetStats?.Health.MaxValue ?? 0f);

                // TryUnlock is attempted only once the run total reaches the threshold, and the
                // latch is set only when it succeeds, so a failed unlock is retried on later hits.
                if (!_runDamageTakenUnlocked
                    && POBAchievements.TryGetThreshold(SpecialAchievementType.RunDamageTaken, out float runDamageTakenThreshold)
                    && TotalDamageTaken >= runDamageTakenThreshold
                    && POBAchievements.TryUnlock(SpecialAchievementType.RunDamageTaken))
                {
                    _runDamageTakenUnlocked = true; // 进程内已解锁，跳过后续检查
                }

                if (damageTakenValues.TryGetValue(data.DamageType, out float damageValue))
                {
                    damageTakenValues[data.DamageType] = damageValue + data.DamageAmount;
                }
                else
                {
                    damageTakenValues.Add(data.DamageType, data.DamageAmount);
                }

                // Track Source
                object sourceObj = data.Source;

                // Burn 等效果技能无 EntityData，会打出 null ID。
                // 如果存在 SourceCore 且是敌人（非玩家），用敌人本身作为来源，获得名称/图标。
                if (data.SourceCore != null && !data.SourceCore.IsPlayer && data.SourceCore.EntityData != null)
                {
                    // The enemy core replaces the raw source so effects without their own
                    // EntityData are attributed to that enemy.
                    sourceObj = data.SourceCore;
                }

                var (idString, reLocalizer) = DALROVO.POBUtilities.StringUtilities.BuildSourceInfo(sourceObj);
                if (string.IsNullOrEmpty(idString)) return;

                // The first hit from a source creates its entry, and later hits accumulate into
                // the same object.
                if (!_incomingSourceStats.TryGetValue(idString, out SourceStat stat))
                {
                    stat = _incomingSourceStats[idString] = new SourceStat
                    {
                        SourceName = idString,
                        ReLocalizer = reLocalizer,
                    }; // ID 是 string
                }
                stat.Add(data.DamageType, data.DamageAmount);
                MarkDamageTextDirty();
                return;
            }

            // From here on, an outgoing hit with no resolvable ID is dropped entirely. It does not
            // reach totalDamage, the per-type totals or the DPS samples.
            if (data.SourceCore == PersistentSingleton<Player>.Instance.Core)
            {
                var (idString, reLocalizer) = DALROVO.POBUtilities.StringUtilities.BuildSourceInfo(data.Source);
                if (string.IsNullOrEmpty(idString)) return;

                if (!_sourceStats.TryGetValue(idString, out SourceStat stat))
                {
                    stat = _sourceStats[idString] = new SourceStat
                    {
                        SourceName = idString,
                        ReLocalizer = reLocalizer,
                    }; // ID 是 string
                }
                stat.Add(data.DamageType, data.DamageAmount);
                totalDamage += data.DamageAmount;

                // OnePunch compares a single hit with strict greater-than, while the run totals
                // use greater-or-equal.
                if (!_onePunchUnlocked
                    && POBAchievements.TryGetThreshold(SpecialAchievementType.OnePunch, out float onePunchThreshold)
                    && data.DamageAmount > onePunchThreshold
                    && POBAchievements.TryUnlock(SpecialAchievementType.OnePunch))
                {
                    _onePunchUnlocked = true; // 进程内已解锁，跳过后续检查
                }

                if (!_runDamageDealtUnlocked
                    && POBAchievements.TryGetThreshold(SpecialAchievementType.RunDamageDealt, out float runDamageDealtThreshold)
                    && totalDamage >= runDamageDealtThreshold
                    && POBAchievements.TryUnlock(SpecialAchievementType.RunDamageDealt))
                {
                    _runDamageDealtUnlocked = true; // 进程内已解锁，跳过后续检查
                }

                if (damageValues.TryGetValue(data.DamageType, out float damageValue))
                {
                    damageValues[data.DamageType] = damageValue + data.DamageAmount;
                }
                else
                {
                    damageValues.Add(data.DamageType, data.DamageAmount);
                }
                // The sample is queued and added to the sum together so the invariant on _dpsSum
                // holds. Pruning right away keeps the queue bounded even when DPS is never read.
                float now = Time.time;
                _dpsSamples.Enqueue(new DpsSample { time = now, damage = data.DamageAmount });
                _dpsSum += data.DamageAmount;

                // 清理过期样本
                PruneDpsSamples(now);
                MarkDamageTextDirty();
            }
        }
        /// <summary>
        /// Only events whose core argument is the player are counted. Poise damage has no
        /// per-source breakdown.
        /// </summary>
        void UpdatePoiseDamage(Core core, PoiseDamageData data)
        {
            if (!core.IsPlayer) return;

            totalPoiseDamage += data.PoiseDamageAmount;
            MarkDamageTextDirty();
        }

        /// <summary>
        /// Marking dirty redraws immediately when the panel is visible. Otherwise the rebuild waits
        /// for OnEnable, HandleCounter or an external read.
        /// </summary>
        void MarkDamageTextDirty()
        {
            damageTextDirty = true;
            RefreshTextIfVisible();
        }

        void MarkTriggerHistoryTextDirty()
        {
            triggerHistoryTextDirty = true;
            RefreshTextIfVisible();
        }

        /// <summary>
        /// force skips the visibility check. It is used in Awake, on enable, on toggle, after reset
        /// and after load, so text built while hidden is never left stale.
        /// </summary>
        void RefreshTextIfVisible(bool force = false)
        {
            if (!force && !gameObject.activeInHierarchy)
            {
                return;
            }

            if (damageTextDirty)
            {
                UpdateText();
            }

            if (triggerHistoryTextDirty)
            {
                UpdateTriggerHistoryText();
            }
        }

        /// <summary>
        /// Only the damage text is rebuilt here. The trigger history stays dirty until the panel is
        /// visible.
        /// </summary>
        void RefreshDamageTextForExternalRead()
        {
            if (damageTextDirty)
            {
                UpdateText();
            }
        }

        /// <summary>
        /// DamageDeal and DamageTaken append in that order into the cleared shared builder. The
        /// result goes to the static DamageText and, if present, to counterText.
        /// </summary>
        void UpdateText()
        {
            sb.Clear();
            DamageDeal();
            DamageTaken();
            string latestDamageText = sb.ToString();
            DamageText = latestDamageText;
            damageTextDirty = false;
            if (counterText)
            {
                counterText.text = latestDamageText;
            }
        }

        /// <summary>
        /// The flag is cleared even when abilityText is missing, so history text is not rebuilt on
        /// every refresh.
        /// </summary>
        void UpdateTriggerHistoryText()
        {
            if (abilityText)
            {
                abilityText.text = BuildTriggerHistoryText(triggerHistoryQueue);
            }

            triggerHistoryTextDirty = false;
        }
        /// <summary>
        /// Writes the outgoing section: totals and DPS, then the single largest hit, then the top
        /// five display rows with each row's share of totalDamage. For example, 250 of 1000 gives
        /// 25%. Rows dropped during projection are not shown, so the shown percentages can add up
        /// to less than 100.
        /// </summary>
        void DamageDeal()
        {
            sb.AppendLine($"<b>TotalDMG</b>: {(int)totalDamage}");
            sb.AppendLine($"<b>TotalPoise</b>: {(int)totalPoiseDamage}");
            sb.AppendLine($"<b>DPS</b>: {DamagePerSec:0}");
            List<OutgoingDisplayStat> displayStats = ProjectOutgoingDisplayStats(
                _sourceStats,
                Player.Instance?.Inventory?.WeaponInventory?.CurrentStatus);
            // Sorted by total, descending, with an ordinal tie-break on DisplayId so rows with
            // equal totals keep a fixed order between rebuilds.
            displayStats.Sort((a, b) =>
            {
                int result = b.TotalDamage.CompareTo(a.TotalDamage);
                return result != 0 ? result : string.CompareOrdinal(a.DisplayId, b.DisplayId);
            });
            if (displayStats.Count > 0)
            {
                // The max hit is scanned over all projected rows, not just the five shown. Strict
                // greater-than keeps the earlier row when two rows tie.
                OutgoingDisplayStat maxHit = displayStats[0];
                for (int i = 1; i < displayStats.Count; i++)
                {
                    if (displayStats[i].MaxSingleDamage > maxHit.MaxSingleDamage)
                    {
                        maxHit = displayStats[i];
                    }
                }
                sb.AppendLine($"<b>MaxHit</b> {maxHit.DisplayName} {maxHit.MaxSingleDamage:0}");
            }
            int displayCount = Mathf.Min(5, displayStats.Count);
            for (int i = 0; i < displayCount; i++)
            {
                var stat = displayStats[i];
                // Guarding against a zero total avoids a division result of NaN or infinity before
                // any damage is recorded.
                int percent = totalDamage > 0 ? Mathf.RoundToInt((stat.TotalDamage / totalDamage) * 100) : 0;
                sb.AppendLine($"{stat.DisplayName}  <b>{stat.TotalDamage}</b>  <i>({percent}%)</i>");
            }
        }

        /// <summary>
        /// Writes the incoming section from the raw incoming stats, with no weapon projection,
        /// using LocalName and showing the top three. The sort has no tie-break, so sources with
        /// equal totals can swap places between rebuilds.
        /// </summary>
        void DamageTaken()
        {
            sb.AppendLine("────");
            sb.AppendLine($"<b>TotalTaken</b>: {(int)TotalDamageTaken}");

            // 同一帧更新中复用排序缓存，避免重复分配
            _sortedCache.Clear();
            _sortedCache.AddRange(_incomingSourceStats.Values);
            _sortedCache.Sort((a, b) => b.TotalDamage.CompareTo(a.TotalDamage));

            if (_sortedCache.Count > 0)
            {
                var (maxId, maxVal) = GetMaxHitInfo(_sortedCache, useLocalName: true);
                sb.AppendLine($"<b>MaxHit</b> {maxId} {maxVal:0}");
            }

            int count = Mathf.Min(3, _sortedCache.Count);
            for (int i = 0; i < count; i++)
            {
                var stat = _sortedCache[i];
                int percent = TotalDamageTaken > 0 ? Mathf.RoundToInt((stat.TotalDamage / TotalDamageTaken) * 100) : 0;
                sb.AppendLine($"{stat.LocalName}  <b>{stat.TotalDamage}</b>  <i>({percent}%)</i>");
            }
        }

        /// <summary>
        /// Builds an unformatted report using IDs instead of localized names and listing every
        /// source, not only the top entries. MaxHit lines appear only when a positive single hit
        /// exists. It overwrites the shared builder and sort cache.
        /// </summary>
        string BuildRawText()
        {
            sb.Clear();
            sb.AppendLine($"TotalDMG:{(int)totalDamage}");
            sb.AppendLine($"TotalTaken:{(int)TotalDamageTaken}");

            // Max Hit
            var (maxId, maxVal) = GetMaxHitInfo(_sourceStats.Values);
            if (maxVal > 0) sb.AppendLine($"MaxHit:{maxId}: {maxVal:0}");

            var (maxIdTaken, maxValTaken) = GetMaxHitInfo(_incomingSourceStats.Values);
            if (maxValTaken > 0) sb.AppendLine($"MaxHitTaken:{maxIdTaken}: {maxValTaken:0}");

            sb.AppendLine("Damage Sources");
            _sortedCache.Clear();
            _sortedCache.AddRange(_sourceStats.Values);
            _sortedCache.Sort((a, b) => b.TotalDamage.CompareTo(a.TotalDamage));

            foreach (var stat in _sortedCache)
            {
                sb.AppendLine($"{stat.ID}:{stat.TotalDamage}");
            }

            sb.AppendLine("Incoming Sources");
            _sortedCache.Clear();
            _sortedCache.AddRange(_incomingSourceStats.Values);
            _sortedCache.Sort((a, b) => b.TotalDamage.CompareTo(a.TotalDamage));

            foreach (var stat in _sortedCache)
            {
                sb.AppendLine($"{stat.ID}:{stat.TotalDamage}");
            }

            return sb.ToString();
        }

        /// <summary>
        /// A null core passes the check, so a trigger with no core is treated as the player's. The
        /// wall-clock time is used only for the shown timestamp. Unscaled game time drives merging,
        /// so merging still works when the time scale is slowed or zero.
        /// </summary>
        void HandleTriggerAbility(Core core, object abilitySource)
        {
            if (core && !core.IsPlayer) return;
            string displayName = ResolveTriggerDisplayName(
                abilitySource,
                Player.Instance?.Inventory?.WeaponInventory?.CurrentStatus);
            if (string.IsNullOrEmpty(displayName)) return;

            RecordTriggerHistoryEntry(
                triggerHistoryQueue,
                displayName,
                DateTime.Now,
                Time.unscaledTime);

            MarkTriggerHistoryTextDirty();
        }

        /// <summary>
        /// Clears every counter, per-source table, DPS sample, achievement latch and the trigger
        /// history. The history panel is blanked directly, so its dirty flag is cleared. The damage
        /// text is forced to rebuild even when hidden, so DamageText reflects the reset.
        /// </summary>
        void ResetCounter()
        {
            totalDamage = totalPoiseDamage = 0;
            _onePunchUnlocked = _runDamageDealtUnlocked = _runDamageTakenUnlocked = false;
            damageValues.Clear();
            _sourceStats.Clear();
            _sortedCache.Clear();
            triggerHistoryQueue.Clear();
            if (abilityText)
            {
                abilityText.text = string.Empty;
            }
            triggerHistoryTextDirty = false;

            // Reset Damage Taken
            TotalDamageTaken = 0;
            damageTakenValues.Clear();
            _incomingSourceStats.Clear();

            _dpsSamples.Clear();
            _dpsSum = 0f;

            damageTextDirty = true;
            RefreshTextIfVisible(force: true);
            POBAnalytics.ClearTimeline();
        }

        /// <summary>
        /// 重置训练场专用统计（逻辑与 RestartGameEvent 相同），供训练场「清空统计」等入口调用。
        /// </summary>
        public void ResetTrainingStats() => ResetCounter();
        (string, float) GetMaxHitInfo(IEnumerable<SourceStat> stats, bool useLocalName = false)
        {
            // The search starts at 0 with strict greater-than, so stats whose largest hit is zero
            // or less are never chosen. Ties keep the first in enumeration order. An empty or
            // all-zero input returns ("", 0).
            SourceStat maxStat = null;
            float maxVal = 0;

            foreach (var stat in stats)
            {
                if (stat.MaxSingleDamage > maxVal)
                {
                    maxStat = stat;
                    maxVal = stat.MaxSingleDamage;
                }
            }

            if (maxStat != null)
            {
                return (useLocalName ? maxStat.LocalName : maxStat.ID, maxStat.MaxSingleDamage);
            }
            return ("", 0);
        }

        /// <summary>
        /// A forge-specific name is tried first. Otherwise the same resolution used for damage rows
        /// applies, so trigger names match the labels in the damage panel. A null result means the
        /// trigger is not recorded.
        /// </summary>
        static string ResolveTriggerDisplayName(
            object source,
            IReadOnlyDictionary<WeaponType, WeaponStatus> weaponStatuses)
        {
            SourceStat traceStat = BuildTriggerSourceStat(source);
            if (traceStat == null) return null;

            if (TryResolveForgeTriggerDisplayName(traceStat.ID, weaponStatuses, out string equippedForgeDisplayName))
            {
                return equippedForgeDisplayName;
            }

            return ResolveOutgoingDisplayTarget(traceStat, weaponStatuses)?.DisplayName;
        }

        /// <summary>
        /// Merges into the newest entry when possible. Otherwise the oldest entry is evicted once
        /// 100 are stored, and a new entry with count 1 is appended. Blank names and a null list
        /// are ignored.
        /// </summary>
        static void RecordTriggerHistoryEntry(
            IList triggerEntries,
            string displayName,
            DateTime timestamp,
            float nowRealtime)
        {
            if (triggerEntries == null || string.IsNullOrWhiteSpace(displayName)) return;
            if (TryMergeIntoLatestTrigger(triggerEntries, displayName, nowRealtime)) return;

            if (triggerEntries.Count >= MaxTriggerHistoryEntries)
            {
                triggerEntries.RemoveAt(0);
            }

            triggerEntries.Add(new TriggerDisplayEntry
            {
                FirstTimestamp = timestamp,
                DisplayName = displayName,
                Count = 1,
                LastMergedRealtime = nowRealtime
            });
        }

        /// <summary>
        /// Only the newest entry can absorb a repeat. The window is measured from the last merge,
        /// not the first occurrence. For example, the same name at 10.0, 10.4 and 10.8 s merges
        /// into x3, while a gap of 0.6 s starts a new entry. FirstTimestamp keeps the time of the
        /// first occurrence.
        /// </summary>
        static bool TryMergeIntoLatestTrigger(IList triggerEntries, string displayName, float nowRealtime)
        {
            if (triggerEntries == null || triggerEntries.Count == 0) return false;
            if (!(triggerEntries[triggerEntries.Count - 1] is TriggerDisplayEntry latest)) return false;
            if (!string.Equals(latest.DisplayName, displayName, StringComparison.Ordinal)) return false;
            if (nowRealtime - latest.LastMergedRealtime > TriggerMergeWindowSeconds) return false;

            latest.Count++;
            latest.LastMergedRealtime = nowRealtime;
            return true;
        }

        /// <summary>
        /// Renders at most the newest eight entries, oldest first, separated by newlines. Items of
        /// any other type in the list are skipped.
        /// </summary>
        static string BuildTriggerHistoryText(IList triggerEntries)
        {
            if (triggerEntries == null || triggerEntries.Count == 0) return string.Empty;

            StringBuilder historyBuilder = new StringBuilder();
            int startIndex = Math.Max(0, triggerEntries.Count - VisibleTriggerHistoryEntries);
            for (int i = startIndex; i < triggerEntries.Count; i++)
            {
                if (!(triggerEntries[i] is TriggerDisplayEntry entry)) continue;
                if (historyBuilder.Length > 0)
                {
                    historyBuilder.Append('\n');
                }

                historyBuilder.Append(FormatTriggerHistoryEntry(entry));
            }

            return historyBuilder.ToString();
        }

        /// <summary>
        /// Produces "[HH:mm:ss] Name" for a single trigger and appends " xN" when repeats were
        /// merged.
        /// </summary>
        static string FormatTriggerHistoryEntry(TriggerDisplayEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.DisplayName)) return string.Empty;

            string timestamp = entry.FirstTimestamp.ToString("HH:mm:ss");
            if (entry.Count <= 1)
            {
                return $"[{timestamp}] {entry.DisplayName}";
            }

            return $"[{timestamp}] {entry.DisplayName} x{entry.Count}";
        }

        /// <summary>
        /// A string is used as its own ID, an INameLocalizable supplies GetId, and anything else
        /// yields null.
        /// </summary>
        static string GetID(object source)
        {
            return source switch
            {
                string str => str,
                INameLocalizable namelocalizable => namelocalizable.GetId(),
                _ => null,
            };
        }

        /// <summary>
        /// Resolves each source to a display row and groups the rows by DisplayId. The first row is
        /// inserted as is, and later ones add their total, keep the larger max hit and append their
        /// source IDs. For example, an extra ability with 200 owned by a weapon with 300 becomes
        /// one weapon row of 500. The merged objects are the new rows, so the SourceStat inputs are
        /// not modified.
        /// </summary>
        static List<OutgoingDisplayStat> ProjectOutgoingDisplayStats(
            IReadOnlyDictionary<string, SourceStat> sourceStats,
            IReadOnlyDictionary<WeaponType, WeaponStatus> weaponStatuses)
        {
            Dictionary<string, OutgoingDisplayStat> projected = new Dictionary<string, OutgoingDisplayStat>();
            if (sourceStats == null) return new List<OutgoingDisplayStat>();

            foreach (SourceStat sourceStat in sourceStats.Values)
            {
                OutgoingDisplayStat target = ResolveOutgoingDisplayTarget(sourceStat, weaponStatuses);
                if (target == null) continue;

                if (!projected.TryGetValue(target.DisplayId, out OutgoingDisplayStat existing))
                {
                    projected.Add(target.DisplayId, target);
                    continue;
                }

                existing.TotalDamage += target.TotalDamage;
                existing.MaxSingleDamage = Mathf.Max(existing.MaxSingleDamage, target.MaxSingleDamage);
                existing.DebugSourceIds.AddRange(target.DebugSourceIds);
            }

            return projected.Values.ToList();
        }

        /// <summary>
        /// A non-blank string is used directly as the ID. Any other source goes through
        /// BuildSourceInfo. Both give TotalDamage and MaxSingleDamage of 1 so the positive-damage
        /// check in ResolveOutgoingDisplayTarget accepts them.
        /// </summary>
        static SourceStat BuildTriggerSourceStat(object source)
        {
            if (source == null) return null;

            if (source is string rawString && !string.IsNullOrWhiteSpace(rawString))
            {
                return new SourceStat
                {
                    SourceName = rawString,
                    TotalDamage = 1f,
                    MaxSingleDamage = 1f
                };
            }

            var (idString, reLocalizer) = DALROVO.POBUtilities.StringUtilities.BuildSourceInfo(source);
            if (string.IsNullOrWhiteSpace(idString)) return null;

            return new SourceStat
            {
                SourceName = idString,
                ReLocalizer = reLocalizer,
                TotalDamage = 1f,
                MaxSingleDamage = 1f
            };
        }

        /// <summary>
        /// Forwards forge name resolution to MatchHistorySourceDisplayUtility.
        /// </summary>
        static bool TryResolveForgeTriggerDisplayName(
            string sourceId,
            IReadOnlyDictionary<WeaponType, WeaponStatus> weaponStatuses,
            out string displayName)
        {
            return MatchHistorySourceDisplayUtility.TryResolveForgeDisplayName(
                sourceId,
                weaponStatuses,
                out displayName);
        }

        /// <summary>
        /// Forwards to MatchHistorySourceDisplayUtility with the zero-based index unchanged.
        /// </summary>
        static string GetForgeDisplayLabel(int zeroBasedIndex)
        {
            return MatchHistorySourceDisplayUtility.GetForgeDisplayLabel(zeroBasedIndex);
        }

        /// <summary>
        /// Forwards Roman numeral formatting to MatchHistorySourceDisplayUtility.
        /// </summary>
        static string ToRomanNumeral(int value)
        {
            return MatchHistorySourceDisplayUtility.ToRomanNumeral(value);
        }

        /// <summary>
        /// Chooses the row a source is shown under. A resolvable forge keeps its own ID with the
        /// forge name, and a blank forge name drops the row. Otherwise a source owned by exactly
        /// one equipped weapon, other than the weapon itself, is shown under that weapon's ID and
        /// name. Shared ownership drops the row. The weapon's own hits and unowned sources fall
        /// back to ResolveDisplayName. Zero-damage stats return null.
        /// </summary>
        static OutgoingDisplayStat ResolveOutgoingDisplayTarget(
            SourceStat stat,
            IReadOnlyDictionary<WeaponType, WeaponStatus> weaponStatuses)
        {
            if (stat == null || stat.TotalDamage <= 0f) return null;

            if (MatchHistorySourceDisplayUtility.TryResolveForgeDisplayName(
                    stat.ID,
                    weaponStatuses,
                    out string forgeDisplayName))
            {
                if (string.IsNullOrWhiteSpace(forgeDisplayName)) return null;

                return new OutgoingDisplayStat
                {
                    DisplayId = stat.ID,
                    DisplayName = forgeDisplayName,
                    TotalDamage = stat.TotalDamage,
                    MaxSingleDamage = stat.MaxSingleDamage,
                    DebugSourceIds = { stat.ID },
                };
            }

            WeaponStatus owner = FindUniqueOwningWeapon(stat.ID, weaponStatuses, out bool ambiguousOwner);
            if (ambiguousOwner) return null;

            if (owner?.WeaponData != null && !string.Equals(owner.WeaponData.ID, stat.ID, StringComparison.Ordinal))
            {
                return new OutgoingDisplayStat
                {
                    DisplayId = owner.WeaponData.ID,
                    DisplayName = GetWeaponDisplayNameOrId(owner),
                    TotalDamage = stat.TotalDamage,
                    MaxSingleDamage = stat.MaxSingleDamage,
                    DebugSourceIds = { stat.ID },
                };
            }

            string displayName = MatchHistorySourceDisplayUtility.ResolveDisplayName(stat);
            if (string.IsNullOrWhiteSpace(displayName)) return null;

            return new OutgoingDisplayStat
            {
                DisplayId = stat.ID,
                DisplayName = displayName,
                TotalDamage = stat.TotalDamage,
                MaxSingleDamage = stat.MaxSingleDamage,
                DebugSourceIds = { stat.ID },
            };
        }

        /// <summary>
        /// Returns the single equipped weapon that owns the ID. It stops as soon as a second owner
        /// appears, reporting that as ambiguous. With no owner, or a blank ID or null map, it
        /// returns null and ambiguous is false.
        /// </summary>
        static WeaponStatus FindUniqueOwningWeapon(
            string sourceId,
            IReadOnlyDictionary<WeaponType, WeaponStatus> weaponStatuses,
            out bool ambiguous)
        {
            ambiguous = false;
            if (string.IsNullOrWhiteSpace(sourceId) || weaponStatuses == null) return null;

            WeaponStatus firstOwner = null;
            foreach (WeaponStatus status in weaponStatuses.Values)
            {
                if (!IsWeaponOwnedSource(status, sourceId)) continue;
                if (firstOwner != null)
                {
                    ambiguous = true;
                    return null;
                }

                firstOwner = status;
            }

            return firstOwner;
        }

        /// <summary>
        /// A source belongs to a weapon when its ID matches the weapon itself, one of its applied
        /// forges or one of its extra abilities, compared ordinally. Null entries are skipped.
        /// </summary>
        static bool IsWeaponOwnedSource(WeaponStatus status, string sourceId)
        {
            if (status == null) return false;
            if (status.WeaponData != null && string.Equals(status.WeaponData.ID, sourceId, StringComparison.Ordinal))
            {
                return true;
            }

            if (status.AppliedForges != null)
            {
                foreach (WeaponForgeDataSO forge in status.AppliedForges)
                {
                    if (forge != null && string.Equals(forge.ID, sourceId, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            if (status.ExtraAbilities != null)
            {
                foreach (POBItemDataSO ability in status.ExtraAbilities)
                {
                    if (ability != null && string.Equals(ability.ID, sourceId, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        static string GetWeaponDisplayNameOrId(WeaponStatus owner)
        {
            return MatchHistorySourceDisplayUtility.GetWeaponDisplayNameOrId(owner);
        }

        /// <summary>
        /// Toggles on activeSelf. Updates made while hidden were deferred, so showing the panel
        /// forces a rebuild of both texts.
        /// </summary>
        void HandleCounter()
        {
            var isOn = !gameObject.activeSelf;
            gameObject.SetActive(isOn);
            if (isOn)
            {
                RefreshTextIfVisible(force: true);
            }
        }

        #region Save/Load
        /// <summary>
        /// Snapshot of the run's counters, per-source tables and analytics timeline, stored under
        /// SaveKey.
        /// </summary>
        [Serializable]
        public class DamageCounterData
        {
            public float totalDamage;
            public float totalPoiseDamage;
            public float totalDamageTaken;
            public Dictionary<DamageType, float> damageValues = new Dictionary<DamageType, float>();
            public Dictionary<string, SourceStat> sourceStats = new Dictionary<string, SourceStat>();
            public Dictionary<DamageType, float> damageTakenValues = new Dictionary<DamageType, float>();
            public Dictionary<string, SourceStat> incomingSourceStats = new Dictionary<string, SourceStat>();
            public POBAnalyticsTimelineEntry[] timelineEvents = new POBAnalyticsTimelineEntry[0];
        }

        /// <summary>
        /// The dictionaries are new copies, but the SourceStat objects in them are the same
        /// instances the live counter keeps updating.
        /// </summary>
        public DamageCounterData SaveData()
        {
            var data = new DamageCounterData
            {
                totalDamage = totalDamage,
                totalPoiseDamage = totalPoiseDamage,
                damageValues = new Dictionary<DamageType, float>(damageValues),
                sourceStats = new Dictionary<string, SourceStat>(_sourceStats),
                totalDamageTaken = TotalDamageTaken,
                damageTakenValues = new Dictionary<DamageType, float>(damageTakenValues),
                incomingSourceStats = new Dictionary<string, SourceStat>(_incomingSourceStats),
                timelineEvents = POBAnalytics.GetTimelineSnapshot()
            };
            return data;
        }

        /// <summary>
        /// Replaces the counters and tables from saved data and restores the analytics timeline.
        /// DPS samples, trigger history and achievement latches are left as they are.
        /// </summary>
        public void LoadData(DamageCounterData data)
        {
            totalDamage = data.totalDamage;
            totalPoiseDamage = data.totalPoiseDamage;

            damageValues.Clear();
            foreach (var kvp in data.damageValues)
            {
                damageValues[kvp.Key] = kvp.Value;
            }

            // 历史数据可能存在中英文 ID 混存，需归一化再按 ID 累加
            _sourceStats.Clear();
            foreach (var kvp in data.sourceStats)
            {
                // A key that GetId cannot map is kept as is. Saved keys that normalize to the same
                // ID are merged instead of overwriting each other.
                string canonicalId = DALROVO.POBUtilities.StringUtilities.GetId(kvp.Key) ?? kvp.Key;
                if (_sourceStats.TryGetValue(canonicalId, out SourceStat existing))
                {
                    MergeSourceStat(existing, kvp.Value);
                }
                else
                {
                    // The loaded object becomes the live entry, with its SourceName rewritten to
                    // the normalized ID.
                    kvp.Value.SourceName = canonicalId;
                    _sourceStats[canonicalId] = kvp.Value;
                }
            }

            TotalDamageTaken = data.totalDamageTaken;
            damageTakenValues.Clear();
            foreach (var kvp in data.damageTakenValues)
            {
                damageTakenValues[kvp.Key] = kvp.Value;
            }

            _incomingSourceStats.Clear();
            foreach (var kvp in data.incomingSourceStats)
            {
                string canonicalId = DALROVO.POBUtilities.StringUtilities.GetId(kvp.Key) ?? kvp.Key;
                if (_incomingSourceStats.TryGetValue(canonicalId, out SourceStat existing))
                {
                    MergeSourceStat(existing, kvp.Value);
                }
                else
                {
                    kvp.Value.SourceName = canonicalId;
                    _incomingSourceStats[canonicalId] = kvp.Value;
                }
            }

            POBAnalytics.RestoreTimelineSnapshot(data.timelineEvents);
            damageTextDirty = true;
            RefreshTextIfVisible(force: true);
        }

        /// <summary>
        /// Adds totals, keeps the larger single hit and sums per-type amounts. For example, totals
        /// 100 and 50 with max hits 40 and 45 give 150 and 45.
        /// </summary>
        static void MergeSourceStat(SourceStat target, SourceStat from)
        {
            target.TotalDamage += from.TotalDamage;
            if (from.MaxSingleDamage > target.MaxSingleDamage)
                target.MaxSingleDamage = from.MaxSingleDamage;
            foreach (var kvp in from.ByType)
            {
                if (target.ByType.TryGetValue(kvp.Key, out float existing))
                    target.ByType[kvp.Key] = existing + kvp.Value;
                else
                    target.ByType[kvp.Key] = kvp.Value;
            }
        }

        /// <summary>
        /// Run-key name under which DamageCounterData is stored.
        /// </summary>
        private static string SaveKey => "DamageCounterData";
        /// <summary>
        /// Runs on SaveGameEvent.
        /// </summary>
        void Save()
        {
            SaveUtilities.AddRunKey(SaveKey, SaveData());
        }

        /// <summary>
        /// A run with no saved key loads a fresh empty DamageCounterData, which clears the counters
        /// and tables.
        /// </summary>
        internal void ReloadFromRunKey()
        {
            var saveData = SaveUtilities.LoadRunKey(SaveKey, new DamageCounterData());
            LoadData(saveData);
        }

        /// <summary>
        /// Runs on LoadGameEvent.
        /// </summary>
        void Load()
        {
            ReloadFromRunKey();
        }
        #endregion

        /// <summary>
        /// One outgoing hit: its Time.time timestamp and its damage.
        /// </summary>
        struct DpsSample
        {
            public float time;
            public float damage;
        }
    }
}
