/*
 * Shows a progress indicator for each input sequence trigger, keyed by trigger id, driven by
 * sequence progress events. HandleSequenceProgress routes each event. The first step event spawns
 * HUD and/or world-space indicator UIs from prefabs; later step and completion events forward
 * progress to them, and reset or removal events send them back to the pool. Returned UIs are not
 * dropped from activeIndicators at once: their ids go into pendingRemoval, which the next Update
 * flushes before it walks the dictionary. Update also expires entries whose timeout has passed,
 * drains timeout bars, and keeps world-space indicators above their target.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.AssetsSystem;
using UnityEngine;

namespace DALROVO
{
    public class SequenceIndicatorManager : MonoSingleton<SequenceIndicatorManager>
    {
        /// <summary>
        /// Holds one entry per TriggerId. IndicatorEntry is a struct, so any change made to a copy
        /// must be written back with the indexer, as the handlers do.
        /// </summary>
        private readonly Dictionary<int, IndicatorEntry> activeIndicators = new();
        /// <summary>
        /// Holds ids whose UIs have already gone back to the pool but whose entries stay in
        /// activeIndicators until the next Update. The handlers check this set so that the same UIs
        /// are not returned twice.
        /// </summary>
        private readonly HashSet<int> pendingRemoval = new();
        /// <summary>
        /// Keeps register and unregister paired, so repeated enable or disable calls never
        /// double-subscribe.
        /// </summary>
        private bool isEventRegistered;

        [Tooltip("屏幕 HUD 模式下的指示器父节点")] [SerializeField]
        private Transform hudParent;

        [Tooltip("WorldSpace 指示器相对玩家头顶的偏移")] [SerializeField]
        private Vector3 worldSpaceOffset = new(0f, 1.5f, 0f);

        [Tooltip("HUD 指示器预制体")] [SerializeField]
        private SequenceIndicatorUI hudIndicatorPrefab;

        [Tooltip("WorldSpace 指示器预制体（挂在 WorldSpace Canvas 下）")] [SerializeField]
        private SequenceIndicatorUI worldIndicatorPrefab;

        private void OnEnable()
        {
            if (isEventRegistered)
                return;

            BaseEvent<OnSequenceProgressEvent, SequenceProgressData>.Register(HandleSequenceProgress);
            isEventRegistered = true;
        }

        private void OnDisable()
        {
            if (!isEventRegistered)
                return;

            BaseEvent<OnSequenceProgressEvent, SequenceProgressData>.Unregister(HandleSequenceProgress);
            isEventRegistered = false;
        }

        private void Update()
        {
            // The flush runs before the loop below, because that loop adds to pendingRemoval while
            // it enumerates activeIndicators.
            if (pendingRemoval.Count > 0)
            {
                foreach (var triggerId in pendingRemoval)
                    activeIndicators.Remove(triggerId);
                pendingRemoval.Clear();
            }

            foreach (var kvp in activeIndicators)
            {
                var entry = kvp.Value;

                // 超时检测
                if (entry.HasTimeout && Time.unscaledTime >= entry.TimeoutEndTime)
                {
                    ReturnIndicators(entry);
                    // Removing from the dictionary here would modify it mid-enumeration and throw,
                    // so the id is queued for the next frame's flush.
                    pendingRemoval.Add(kvp.Key);
                    continue;
                }

                if (entry.HudUI && entry.HudUI.gameObject.activeSelf)
                    entry.HudUI.UpdateTimeout();

                // WorldSpace 跟随
                if (entry.WorldUI && entry.WorldUI.gameObject.activeSelf)
                {
                    entry.WorldUI.UpdateTimeout();
                    if (entry.FollowTarget)
                        entry.WorldUI.transform.position = entry.FollowTarget.position + worldSpaceOffset;
                }
            }
        }

        private void HandleSequenceProgress(SequenceProgressData data)
        {
            switch (data.Type)
            {
                case SequenceProgressType.StepCompleted:
                    HandleStepCompleted(data);
                    break;
                case SequenceProgressType.Completed:
                    HandleCompleted(data);
                    break;
                case SequenceProgressType.Reset:
                    HandleReset(data);
                    break;
                case SequenceProgressType.Removed:
                    HandleRemoved(data);
                    break;
            }
        }

        private void HandleStepCompleted(SequenceProgressData data)
        {
            // 中断后重入：清除残留
            if (pendingRemoval.Remove(data.TriggerId))
                activeIndicators.Remove(data.TriggerId);

            // If the id was pending removal, it was just dropped above, so a step that arrives
            // after a reset in the same frame gets fresh UIs. It does not reuse the ones already
            // in the pool.
            if (!activeIndicators.TryGetValue(data.TriggerId, out var entry))
                entry = CreateIndicators(data);

            // A duration of zero or less means this step never expires in Update.
            entry.HasTimeout = data.TimeoutDuration > 0f;
            entry.TimeoutEndTime = data.TimeoutEndTime;
            activeIndicators[data.TriggerId] = entry;

            UpdateIndicators(entry, data);
        }

        private void HandleCompleted(SequenceProgressData data)
        {
            // A completion with no live entry is ignored; entries are only created by step events.
            if (!activeIndicators.TryGetValue(data.TriggerId, out var entry))
                return;

            UpdateIndicators(entry, data);

            // 不在此处移除 — 等待 CompleteFade 回调
            entry.HasTimeout = false;
            // Turning the timeout off stops Update from returning the UIs partway through the
            // fade.
            activeIndicators[data.TriggerId] = entry;

            var triggerId = data.TriggerId;
            // The entry is looked up again when the fade ends, because it may have been cleared by
            // then.
            void OnFadeComplete()
            {
                if (activeIndicators.TryGetValue(triggerId, out var e))
                {
                    ReturnIndicators(e);
                    pendingRemoval.Add(triggerId);
                }
            }

            // Only one callback is registered. When both UIs exist, the HUD fade alone decides
            // when both are returned.
            if (entry.HudUI)
                entry.HudUI.SetFadeCompleteCallback(OnFadeComplete);
            else if (entry.WorldUI)
                entry.WorldUI.SetFadeCompleteCallback(OnFadeComplete);
            else
                pendingRemoval.Add(triggerId);
        }

        private void HandleReset(SequenceProgressData data)
        {
            // Skips ids that are already pending, so their UIs are never returned to the pool
            // twice.
            if (pendingRemoval.Contains(data.TriggerId) || !activeIndicators.TryGetValue(data.TriggerId, out var entry))
                return;

            ReturnIndicators(entry);
            pendingRemoval.Add(data.TriggerId);
        }

        private void HandleRemoved(SequenceProgressData data)
        {
            if (pendingRemoval.Contains(data.TriggerId) || !activeIndicators.TryGetValue(data.TriggerId, out var entry))
                return;

            ReturnIndicators(entry);
            pendingRemoval.Add(data.TriggerId);
        }

        private IndicatorEntry CreateIndicators(SequenceProgressData data)
        {
            var entry = new IndicatorEntry
            {
                Mode = data.Config.DisplayMode,
                FollowTarget = data.CoreTransform
            };

            // Both sets both flags, so one entry can hold two UIs.
            var needsHud = data.Config.DisplayMode is SequenceDisplayMode.Hud or SequenceDisplayMode.Both;
            var needsWorld = data.Config.DisplayMode is SequenceDisplayMode.WorldSpace or SequenceDisplayMode.Both;

            // A missing prefab, parent or target skips that UI silently, so an entry may hold
            // neither.
            if (needsHud && hudIndicatorPrefab && hudParent)
            {
                entry.HudUI = AssetsManager.Spawn(hudIndicatorPrefab, hudParent);
                entry.HudUI.SetSequence(data.FullSequence, data.Config);
            }

            if (needsWorld && worldIndicatorPrefab && data.CoreTransform)
            {
                // Parented to the core transform and then placed at the offset. Update keeps
                // reapplying this position while the entry lives.
                entry.WorldUI = AssetsManager.Spawn(worldIndicatorPrefab, data.CoreTransform);
                entry.WorldUI.transform.position = data.CoreTransform.position + worldSpaceOffset;
                entry.WorldUI.SetSequence(data.FullSequence, data.Config);
            }

            return entry;
        }

        /// <summary>
        /// Each UI ignores this call once it is no longer active.
        /// </summary>
        private static void UpdateIndicators(IndicatorEntry entry, SequenceProgressData data)
        {
            if (entry.HudUI)
                entry.HudUI.UpdateProgress(data.CurrentIndex, data.Type, data.TimeoutEndTime, data.TimeoutDuration);
            if (entry.WorldUI)
                entry.WorldUI.UpdateProgress(data.CurrentIndex, data.Type, data.TimeoutEndTime, data.TimeoutDuration);
        }

        private static void ReturnIndicators(IndicatorEntry entry)
        {
            if (entry.HudUI)
            {
                entry.HudUI.ResetForPool();
                AssetsManager.ReturnObjectToPool(entry.HudUI.gameObject, false, false);
            }

            if (entry.WorldUI)
            {
                entry.WorldUI.ResetForPool();
                AssetsManager.ReturnObjectToPool(entry.WorldUI.gameObject, false, false);
            }
        }

        /// <summary>
        /// Returns every UI and empties both collections at once. Because it changes
        /// activeIndicators directly, it must not run inside Update's loop.
        /// </summary>
        public void ClearAll()
        {
            foreach (var kvp in activeIndicators)
                ReturnIndicators(kvp.Value);

            activeIndicators.Clear();
            pendingRemoval.Clear();
        }

        /// <summary>
        /// A value type, so reading it from the dictionary yields a copy.
        /// </summary>
        private struct IndicatorEntry
        {
            public SequenceIndicatorUI HudUI;
            public SequenceIndicatorUI WorldUI;
            public Transform FollowTarget;
            public SequenceDisplayMode Mode;
            public float TimeoutEndTime;
            public bool HasTimeout;
        }
    }
}
