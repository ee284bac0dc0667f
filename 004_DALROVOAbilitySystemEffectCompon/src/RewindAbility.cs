/*
 * Records the owner's position, health, sprite and scale at a fixed interval into a bounded queue.
 * On trigger it plays the stored positions back in reverse on a realtime DOTween sequence, while
 * the target is frozen, chosen world time domains are slowed and dodge may be granted. A looping
 * tween on the owner's gameplay clock drives RecordState, which drops the oldest sample, adds a
 * new one and moves a shadow clone to the oldest sample, which is where a rewind would land. Room
 * entry and air platform events wipe the history and refill it with copies of the current state
 * once transient presentation is not suppressed; rewinding is refused until one real sample
 * follows. Recording is stopped while a rewind runs and is restarted by the cleanup path.
 */
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Pool;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class RewindAbility : EffectComponent<RewindAbilityData>
    {
        /// <summary>
        /// The oldest sample is at the front, so Peek returns the state a full rewind ends on; the
        /// count is kept at HistorySize or below.
        /// </summary>
        private Queue<RewindState> stateHistory = new();
        private Stats stats;
        private DamageReceiver damageReceiver;
        /// <summary>
        /// Reuses RewindState objects; its capacity and max size are fixed from HistorySize when
        /// OnAdd runs.
        /// </summary>
        private ObjectPool<RewindState> statePool;
        private const float MinRecordInterval = 0.001f;
        /// <summary>
        /// Floored at MinRecordInterval so HistorySize never divides by zero and the record tween
        /// never has zero length.
        /// </summary>
        private float RecordIntervalSeconds => Mathf.Max(MinRecordInterval, data.RecordInterval);
        private float RewindDurationSeconds => Mathf.Max(0f, data.RewindDuration);
        /// <summary>
        /// Samples needed to span the rewind window plus the current one: duration 1 and interval
        /// 0.25 give ceil(4) + 1 = 5. A zero or negative duration gives 1, which leaves no rewind
        /// path.
        /// </summary>
        private int HistorySize => Mathf.CeilToInt(RewindDurationSeconds / RecordIntervalSeconds) + 1;
        /// <summary>
        /// True once the window is full; only then does the shadow tween smoothly and show recorded
        /// sprites.
        /// </summary>
        private bool IsHistoryReady => stateHistory.Count >= HistorySize;
        /// <summary>
        /// Two samples are the minimum for one movement segment.
        /// </summary>
        private bool HasRewindPath => stateHistory.Count > 1;
        private Tween recordTween;
        private Tween afterImageTween;
        private Tween shadowTween;
        private Sequence rewindSequence;
        /// <summary>
        /// These objects are used only for their identity: each modifier is keyed by its token, so
        /// clearing it removes only this ability's dodge, slow or freeze.
        /// </summary>
        private readonly object rewindDodgeToken = new();
        private readonly object rewindSlowToken = new();
        private readonly object rewindOwnerFreezeToken = new();
        /// <summary>
        /// Domains slowed by data.TimeScale during a rewind; the target itself is frozen separately
        /// through its local time scale.
        /// </summary>
        private static readonly TimeDomain[] RewindSlowDomains =
        {
            TimeDomain.Enemy,
            TimeDomain.Projectile,
            TimeDomain.Environment
        };
        /// <summary>
        /// Core frozen by ApplyOwnerFreeze, kept so the freeze is cleared on that same core even
        /// when the rewind target is not the owner.
        /// </summary>
        private Core rewindTarget;
        private bool isRewinding;
        /// <summary>
        /// Read by the sequence's OnKill handler: true while a rewind runs, so a kill from
        /// elsewhere restarts recording; OnRemove and OnComplete clear it first.
        /// </summary>
        private bool restartRecordingAfterRewindKill;

        // 残影
        private GameObject shadowClone;
        private SpriteRenderer shadowSR;
        /// <summary>
        /// Local copy of the global suppression flag, updated by the suppression event and cleared
        /// when a pending room reset completes.
        /// </summary>
        private bool suppressShadowPresentation;
        /// <summary>
        /// Set when a room or platform reset has cleared history but could not yet refill it
        /// because presentation is suppressed.
        /// </summary>
        private bool pendingRoomShadowReset;
        /// <summary>
        /// Set after a room reset fills history with identical copies; ExecuteEffect refuses to
        /// rewind until RecordState adds one real sample.
        /// </summary>
        private bool awaitingRoomResetLiveSample;
        /// <summary>
        /// Sprite shown while history is not full; taken from data.DefaultSprite or from the
        /// spawned prefab's renderer.
        /// </summary>
        private Sprite defaultSprite;

        public override void OnAdd()
        {
            base.OnAdd();
            stats = core.GetCoreComponent<Stats>();
            damageReceiver = core.GetCoreComponent<DamageReceiver>();
            // The pool must exist before StartRecording, whose first RecordState draws from it.
            statePool = new ObjectPool<RewindState>(
                createFunc: () => new RewindState(),
                actionOnGet: null,
                actionOnRelease: null,
                actionOnDestroy: null,
                collectionCheck: false,
                defaultCapacity: HistorySize,
                maxSize: HistorySize
            );

            // The flags are set before StartRecording so its immediate RecordState takes the
            // normal recording branch and the shadow follows the current suppression state.
            suppressShadowPresentation = POBAssetsUtilities.IsTransientEntityPresentationSuppressed;
            pendingRoomShadowReset = false;
            awaitingRoomResetLiveSample = false;
            POBAssetsUtilities.TransientEntityPresentationSuppressionChanged += HandleTransientEntityPresentationSuppressionChanged;
            StartRecording();
            POBSceneManager.OnAfterEnterRoom += HandleResetShadow;
            AirPlatformEvents.Active += HandleResetShadow;
        }

        public override void OnRemove()
        {
            base.OnRemove();

            // Cleared before the kill so the OnKill handler cleans up without restarting
            // recording.
            restartRecordingAfterRewindKill = false;
            pendingRoomShadowReset = false;
            awaitingRoomResetLiveSample = false;
            // Kill(false) skips OnComplete, so health is not restored; OnKill runs cleanup if a
            // rewind was in progress.
            rewindSequence?.Kill(false);
            // Also covers the case where no rewind was active; with isRewinding already false it
            // leaves the game state alone.
            CleanupRewindRuntime(restartRecording: false, restoreGameState: true);
            StopRecording();
            ClearHistory();
            ReleaseShadowClone();
            POBAssetsUtilities.TransientEntityPresentationSuppressionChanged -= HandleTransientEntityPresentationSuppressionChanged;
            POBSceneManager.OnAfterEnterRoom -= HandleResetShadow;
            AirPlatformEvents.Active -= HandleResetShadow;
        }

        public override void ExecuteEffect(Core target)
        {
            base.ExecuteEffect(target);
            // A null target falls back to the ability owner.
            Core replayTarget = target ? target : core;
            // Refused with fewer than two samples, while a room reset is pending or history still
            // holds only its copies, or during another rewind.
            if (!replayTarget || !replayTarget.Root || !HasRewindPath || pendingRoomShadowReset || awaitingRoomResetLiveSample || isRewinding)
            {
                return;
            }

            // Recording stops so the history and the shadow stay fixed during playback; cleanup
            // restarts it.
            StopRecording();
            RewindMovement(replayTarget);
        }
        private void RewindMovement(Core targetCore)
        {
            if (!targetCore || !targetCore.Root || stateHistory.Count == 0 || isRewinding)
            {
                return;
            }

            // The game stays in Wait for the whole rewind; CleanupRewindRuntime returns it to
            // Gameplay only if it is still Wait.
            GameStateEvent.RaiseChangeGameStateEvent(this, GameState.Wait);
            isRewinding = true;
            restartRecordingAfterRewindKill = true;
            ApplyOwnerFreeze(targetCore);
            ApplyRewindSlow(data.TimeScale);

            if (data.Dodge)
            {
                damageReceiver?.SetOwnedDodge(rewindDodgeToken, true);
            }
            else
            {
                damageReceiver?.ClearOwnedDodge(rewindDodgeToken);
            }

            // Captured before playback for the PreserveIfHigher health mode.
            float healthBeforeRewind = stats.Health.CurrentValue;
            List<Vector3> rewindPath = new();
            // Copied so the loop reads a snapshot of the queue.
            List<RewindState> rewindStates = new(stateHistory);
            float earliestHealth = stateHistory.Peek().Health;
            float maxHealthInWindow = earliestHealth;

            // Inserting at index 0 reverses the order, so rewindPath runs from newest to oldest:
            // samples A, B, C (oldest first) give C, B, A. The same pass finds the highest health
            // in the window.
            foreach (RewindState state in rewindStates)
            {
                rewindPath.Insert(0, state.Position);
                maxHealthInWindow = Mathf.Max(maxHealthInWindow, state.Health);
            }

            // SetUpdate(true) runs the sequence on unscaled time, so the domain slow and the
            // target freeze do not slow the playback itself.
            rewindSequence = DOTween.Sequence().SetUpdate(true);
            // RewindSpeed is the total playback time, split evenly across segments: 5 samples give
            // 4 segments, and RewindSpeed 1 gives 0.25 s each, whatever the recording rate.
            int segmentCount = Mathf.Max(rewindPath.Count - 1, 1);
            float segmentDuration = data.RewindSpeed / segmentCount;
            // The loop starts at 1 because index 0, the newest sample, is not a destination; each
            // tween moves to the next older position, and the last ends on the oldest.
            for (int i = 1; i < rewindPath.Count; i++)
            {
                rewindSequence.Append(
                    GameplayClockBinding
                        .Move(targetCore.Root.transform, rewindPath[i], segmentDuration, GameplayClock.Realtime)
                        .SetEase(Ease.Linear)
                        .SetUpdate(true)
                );
            }

            // Afterimages spawn at the owner's core, not at the replay target.
            if (data.SpawnAfterImages)
            {
                afterImageTween = StartAfterImageSequence(data.AfterImageInterval);
            }

            // On a normal finish the history is discarded, since the target is now at the oldest
            // sample, and recording restarts from there.
            rewindSequence.OnComplete(() =>
            {
                ClearHistory();
                // Example: health before rewind 30, earliest 50, window max 80 gives 50 in any
                // other mode, 50 with PreserveIfHigher and 80 with MaxInWindow. Health before 60
                // with earliest 50 gives 60 with PreserveIfHigher. Every result is capped at max
                // health.
                if (data.RewindHealth)
                {
                    float restoredHealth = earliestHealth;
                    switch (data.HealthMode)
                    {
                        case HealthRewindMode.PreserveIfHigher:
                            restoredHealth = Mathf.Max(healthBeforeRewind, earliestHealth);
                            break;
                        case HealthRewindMode.MaxInWindow:
                            restoredHealth = maxHealthInWindow;
                            break;
                    }
                    stats.Health.SetCurrent(Mathf.Min(restoredHealth, stats.Health.MaxValue));
                }
                // Cleared before cleanup; if the sequence is killed after completing, isRewinding
                // is already false, so OnKill does nothing.
                restartRecordingAfterRewindKill = false;
                CleanupRewindRuntime(restartRecording: true, restoreGameState: true);
            });

            // Handles a kill mid-rewind, such as from OnRemove: cleanup releases the freeze, slow
            // and dodge, and restarts recording only if the flag is still set.
            rewindSequence.OnKill(() =>
            {
                if (isRewinding)
                {
                    CleanupRewindRuntime(restartRecordingAfterRewindKill, true);
                }
            });

            rewindSequence.Play();
        }

        private void ApplyOwnerFreeze(Core targetCore)
        {
            rewindTarget = targetCore;
            rewindTarget.SetLocalTimeScaleModifier(rewindOwnerFreezeToken, 0f);
        }

        private void ClearOwnerFreeze()
        {
            if (rewindTarget)
            {
                rewindTarget.ClearLocalTimeScaleModifier(rewindOwnerFreezeToken);
            }
            rewindTarget = null;
        }

        /// <summary>
        /// Undoes everything RewindMovement applied and may run more than once. wasRewinding is
        /// read before the reset, so the game returns to Gameplay only on the first call after a
        /// rewind, and only if the state is still Wait.
        /// </summary>
        private void CleanupRewindRuntime(bool restartRecording, bool restoreGameState)
        {
            bool wasRewinding = isRewinding;
            afterImageTween?.Kill();
            afterImageTween = null;
            ClearOwnerFreeze();
            ClearRewindSlow();
            damageReceiver?.ClearOwnedDodge(rewindDodgeToken);
            isRewinding = false;
            rewindSequence = null;
            restartRecordingAfterRewindKill = false;
            if (restartRecording)
            {
                StartRecording();
            }
            if (restoreGameState && wasRewinding && GameManager.CurrentGameState == GameState.Wait)
            {
                GameStateEvent.RaiseChangeGameStateEvent(this, GameState.Gameplay);
            }
        }

        /// <summary>
        /// Does nothing without a time system. One token is used for every domain, so
        /// ClearRewindSlow removes these modifiers together.
        /// </summary>
        private void ApplyRewindSlow(float speed)
        {
            if (!POBTimeSystem.Instance)
            {
                return;
            }

            foreach (TimeDomain domain in RewindSlowDomains)
            {
                POBTimeSystem.Instance.SetDomainSpeedModifier(rewindSlowToken, domain, speed);
            }
        }

        private void ClearRewindSlow()
        {
            if (!POBTimeSystem.Instance)
            {
                return;
            }

            foreach (TimeDomain domain in RewindSlowDomains)
            {
                POBTimeSystem.Instance.ClearDomainSpeedModifier(rewindSlowToken, domain);
            }
        }

        /// <summary>
        /// Spawns one afterimage at once and then one per interval, looping forever on unscaled
        /// time until CleanupRewindRuntime kills it.
        /// </summary>
        private Tween StartAfterImageSequence(float interval)
        {
            return DOTween.Sequence()
                          .AppendCallback(() =>
                          {
                              POBAssetsUtilities.SpawnEntityAfterImage(core);
                          })
                          .AppendInterval(interval)
                          .SetLoops(-1)
                          .SetUpdate(true);
        }

        /// <summary>
        /// Puts the shadow on the oldest sample. It tweens there only when history is full and
        /// snapping is not forced; until the window fills it shows defaultSprite instead of the
        /// recorded sprite.
        /// </summary>
        private void UpdateShadowClonePosition(bool forceSnap = false)
        {
            if (!shadowClone)
            {
                return;
            }

            if (stateHistory.Count > 0)
            {
                RewindState recentState = stateHistory.Peek();
                bool isHistoryReady = IsHistoryReady;
                MoveShadowClone(recentState.Position, recentState.Scale, isHistoryReady && !forceSnap);
                if (isHistoryReady)
                {
                    shadowSR.sprite = recentState.Sprite;
                }
                else
                {
                    shadowSR.sprite = defaultSprite;
                }
            }
            else
            {
                // With no history the shadow snaps onto the owner and keeps its current scale.
                MoveShadowClone(core.Root.transform.position, shadowClone.transform.localScale, smooth: false);
                shadowSR.sprite = defaultSprite;
            }
        }

        private void MoveShadowClone(Vector3 position, Vector3 scale, bool smooth)
        {
            // When smoothing, the previous tween is completed first so the clone starts from that
            // tween's endpoint; when snapping it is simply killed.
            StopShadowTween(complete: smooth);

            if (!smooth)
            {
                shadowClone.transform.position = position;
                shadowClone.transform.localScale = scale;
                return;
            }

            Vector3 startPosition = shadowClone.transform.position;
            shadowClone.transform.localScale = scale;
            // Lasts one record interval on the same clock as the record tween, so each glide spans
            // one sampling step.
            shadowTween = GameplayClockBinding
                .Float(0f, 1f, RecordIntervalSeconds, value =>
                {
                    // Guards against the clone being released mid-tween.
                    if (!shadowClone)
                    {
                        return;
                    }
                    shadowClone.transform.position = Vector3.LerpUnclamped(startPosition, position, value);
                }, GameplayClock.For(core))
                .SetEase(Ease.Linear);
        }

        private void StopShadowTween(bool complete)
        {
            shadowTween?.Kill(complete);
            shadowTween = null;
        }

        /// <summary>
        /// 清空历史记录并释放对象池
        /// </summary>
        private void ClearHistory()
        {
            while (stateHistory.Count > 0)
            {
                RewindState state = stateHistory.Dequeue();
                statePool.Release(state);
            }

            // Clear also drops the pooled instances, so after a reset the pool starts empty and
            // new states are created as needed.
            statePool.Clear();
        }

        /// <summary>
        /// Sprite order: data.DefaultSprite, then the cached defaultSprite, then the shadow
        /// prefab's child renderer sprite, else null.
        /// </summary>
        private Sprite GetRoomResetShadowSprite()
        {
            if (data.DefaultSprite)
            {
                return data.DefaultSprite;
            }
            if (defaultSprite)
            {
                return defaultSprite;
            }
            if (!data.ShadowPrefab)
            {
                return null;
            }

            SpriteRenderer spriteRenderer = data.ShadowPrefab.GetComponentInChildren<SpriteRenderer>();
            return spriteRenderer ? spriteRenderer.sprite : null;
        }

        private void EnqueueCurrentState()
        {
            EnqueueCurrentState(POBAssetsUtilities.GetAppropriateSprite(core));
        }

        /// <summary>
        /// Does not trim the queue; callers keep it within HistorySize. Position comes from the
        /// root transform, scale from the core's own transform.
        /// </summary>
        private void EnqueueCurrentState(Sprite sprite)
        {
            RewindState state = statePool.Get();
            state.Initialize(core.Root.transform.position, stats.Health.CurrentValue, sprite, core.transform.localScale);
            stateHistory.Enqueue(state);
        }

        /// <summary>
        /// Runs only once suppression has lifted. Filling all HistorySize slots with the current
        /// state makes history count as ready, so the shadow sits on the owner with the reset
        /// sprite instead of sliding in from an old position.
        /// </summary>
        private void CompletePendingRoomShadowReset()
        {
            if (!pendingRoomShadowReset || POBAssetsUtilities.IsTransientEntityPresentationSuppressed)
            {
                return;
            }

            suppressShadowPresentation = false;
            pendingRoomShadowReset = false;
            ClearHistory();

            Sprite roomResetSprite = GetRoomResetShadowSprite();
            for (int i = 0; i < HistorySize; i++)
            {
                EnqueueCurrentState(roomResetSprite);
            }

            awaitingRoomResetLiveSample = true;
            RefreshShadowClonePresentation();
        }

        /// <summary>
        /// Returns true only when a new clone was spawned, which tells the caller to snap it. A
        /// clone that is no longer active in the hierarchy is forgotten and replaced.
        /// </summary>
        private bool CreateShadowClone()
        {
            if (suppressShadowPresentation || POBAssetsUtilities.IsTransientEntityPresentationSuppressed)
            {
                return false;
            }

            if (shadowClone && !shadowClone.activeInHierarchy)
            {
                shadowClone = null;
                shadowSR = null;
            }

            if (shadowClone)
            {
                return false;
            }

            // Spawned at the origin; RefreshShadowClonePresentation snaps it into place right
            // after.
            shadowClone = AssetsManager.Spawn<GameObject>(data.ShadowPrefab, Vector3.zero, PoolType.AfterImage);
            shadowSR = shadowClone.GetComponentInChildren<SpriteRenderer>();
            defaultSprite = data.DefaultSprite ? data.DefaultSprite : shadowSR.sprite;
            return true;
        }

        private void ReleaseShadowClone()
        {
            StopShadowTween(complete: false);
            if (shadowClone)
            {
                AssetsManager.ReturnObjectToPool(shadowClone, false);
            }
            shadowClone = null;
            shadowSR = null;
        }

        private void RefreshShadowClonePresentation()
        {
            if (suppressShadowPresentation || POBAssetsUtilities.IsTransientEntityPresentationSuppressed)
            {
                return;
            }

            bool createdClone = CreateShadowClone();
            UpdateShadowClonePosition(forceSnap: createdClone);
        }
        /// <summary>
        /// Suppression releases the clone at once; lifting it either finishes a deferred room reset
        /// or redraws the shadow.
        /// </summary>
        private void HandleTransientEntityPresentationSuppressionChanged(bool suppressed)
        {
            suppressShadowPresentation = suppressed;
            if (suppressed)
            {
                ReleaseShadowClone();
                return;
            }

            if (pendingRoomShadowReset)
            {
                CompletePendingRoomShadowReset();
                return;
            }

            RefreshShadowClonePresentation();
        }

        /// <summary>
        /// Adapter for the room-entry event; its arguments are not used.
        /// </summary>
        private void HandleResetShadow(LevelType arg1, RoomConfig arg2, int arg3, string arg4)
        {
            HandleResetShadow();
        }

        /// <summary>
        /// Shared by room entry and air platform activation. History is wiped at once; refilling
        /// waits until suppression lifts, through the suppression handler or the next RecordState.
        /// </summary>
        private void HandleResetShadow()
        {
            ReleaseShadowClone();
            ClearHistory();
            pendingRoomShadowReset = true;
            awaitingRoomResetLiveSample = false;

            if (!POBAssetsUtilities.IsTransientEntityPresentationSuppressed)
            {
                CompletePendingRoomShadowReset();
            }
        }

        #region Record&Library

        /// <summary>
        /// Kills any running record tween first so only one loop drives RecordState. One sample is
        /// taken at once, then one at the end of each loop of a tween that serves only as a timer
        /// on the owner's gameplay clock.
        /// </summary>
        private void StartRecording()
        {
            recordTween?.Kill(false);

            RecordState();
            recordTween = GameplayClockBinding
                .Float(0f, 1f, RecordIntervalSeconds, value => { }, GameplayClock.For(core))
                .SetLoops(-1)
                .OnStepComplete(RecordState);
        }

        private void StopRecording()
        {
            recordTween?.Kill();
            recordTween = null;
            // Completing the shadow tween lands the clone on its target.
            StopShadowTween(complete: true);
        }

        /// <summary>
        /// While a room reset is pending, no sample is recorded; the reset is completed instead
        /// once suppression has lifted.
        /// </summary>
        private void RecordState()
        {
            if (pendingRoomShadowReset)
            {
                if (!POBAssetsUtilities.IsTransientEntityPresentationSuppressed)
                {
                    CompletePendingRoomShadowReset();
                }
                return;
            }

            // Removes the oldest sample before adding one, so once full the count stays at
            // HistorySize.
            if (stateHistory.Count >= HistorySize)
            {
                RewindState oldState = stateHistory.Dequeue();
                statePool.Release(oldState);
            }

            EnqueueCurrentState();
            // The first real sample after a room reset allows rewinding again.
            if (awaitingRoomResetLiveSample)
            {
                awaitingRoomResetLiveSample = false;
            }

            RefreshShadowClonePresentation();
        }
        #endregion
    }
}
