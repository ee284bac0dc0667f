/*
 * Hosts rhythm presentations for the scene: while enabled, it is registered as the presentation
 * service. Each Prepare call creates a Handle that owns one session's audio transport and timing
 * views, and adds it to the host's list. The list is kept sorted by priority and session id, and
 * that order is pushed into sibling order so views draw in a stable stack. Every frame, the host
 * recycles handles whose completion time has passed on the DSP clock. Recycling stops audio,
 * returns views to the pool and removes the handle, and disabling the host cancels every remaining
 * handle.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.AssetsSystem;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DALROVO.Rhythm.Presentation
{
    public sealed partial class RhythmPresentationHost : MonoBehaviour, IRhythmPresentationService
    {
        [SerializeField] private RectTransform combatHudRoot;
        [SerializeField] private RectTransform overlayRoot;
        [SerializeField] private Transform worldCanvasRoot;
        [SerializeField] private Canvas worldCanvas;
        [SerializeField] private GameObject defaultRhythmTimingViewPrefab;
        [SerializeField] private AudioSource rhythmAudioSource;
        [SerializeField, Min(0f)] private float resultDisplaySeconds = 0.6f;
        /// <summary>
        /// Live handles in draw order; Handle.Recycle removes its own entry through Remove.
        /// </summary>
        private readonly List<Handle> handles = new();

        private void OnEnable()
        {
            // The world-space canvas is pointed at the main camera each time the host is enabled.
            if (worldCanvas && CameraManager.Instance)
                worldCanvas.worldCamera = CameraManager.Instance.MainCamera;
            RhythmPresentationRegistry.Register(this);
        }

        private void OnDisable()
        {
            RhythmPresentationRegistry.Unregister(this);
            // Cancel ends in Recycle, which removes the handle from the list, so the loop shrinks
            // by one each pass.
            while (handles.Count > 0)
                handles[^1].Cancel(RhythmCancelReason.HostDisabled);
        }

        private void Update()
        {
            if (handles.Count == 0)
                return;
            double dspTime = AudioSettings.dspTime;
            // Walking backwards keeps indices valid while Recycle removes entries from the list.
            for (int i = handles.Count - 1; i >= 0; i--)
            {
                if (handles[i].ShouldRecycle(dspTime))
                    handles[i].Recycle();
            }
        }

        public IRhythmPresentationHandle Prepare(RhythmPresentationRequest request)
        {
            // The shared AudioSource is stopped so a new session does not start over sound left by
            // an earlier one.
            if (rhythmAudioSource)
                rhythmAudioSource.Stop();
            var handle = new Handle(this, request);
            handles.Add(handle);
            Reorder();
            return handle;
        }

        private void Remove(Handle handle)
        {
            handles.Remove(handle);
        }

        private void Reorder()
        {
            // Lower priority sorts first, and equal priorities fall back to session id, so
            // priorities 2 and 1 end as [1, 2].
            handles.Sort((left, right) =>
            {
                int priority = left.Priority.CompareTo(right.Priority);
                return priority == 0 ? left.SessionId.CompareTo(right.SessionId) : priority;
            });
            // Each handle moves its views to the end of their parent in list order, so the last
            // handle's views end up last and UGUI draws them on top.
            for (int i = 0; i < handles.Count; i++)
                handles[i].ApplyStableOrder();
        }

        private void ApplyHudPlacement(RectTransform rect, RhythmVisualConfig visual)
        {
            // The anchor is mapped into the safe area as a fraction of the screen: on a 1000 by
            // 500 screen with a safe area from x 50 to 950 and y 0 to 460, TopRight resolves to
            // (0.95, 0.92).
            Vector2 anchor = GetAnchor(visual.HudAnchor);
            Rect safeArea = Screen.safeArea;
            // Clamping to 1 avoids division by zero when the screen reports no size.
            float width = Mathf.Max(1f, Screen.width);
            float height = Mathf.Max(1f, Screen.height);
            var safeMin = new Vector2(safeArea.xMin / width, safeArea.yMin / height);
            var safeMax = new Vector2(safeArea.xMax / width, safeArea.yMax / height);
            var resolved = new Vector2(
                Mathf.Lerp(safeMin.x, safeMax.x, anchor.x),
                Mathf.Lerp(safeMin.y, safeMax.y, anchor.y));
            rect.anchorMin = resolved;
            rect.anchorMax = resolved;
            // Using the anchor as pivot measures HudOffset from the matching corner or edge of the
            // view.
            rect.pivot = anchor;
            rect.anchoredPosition = visual.HudOffset;
        }

        /// <summary>
        /// Unknown values fall back to the centre.
        /// </summary>
        private static Vector2 GetAnchor(RhythmHudAnchor anchor) => anchor switch
        {
            RhythmHudAnchor.TopLeft => new Vector2(0f, 1f),
            RhythmHudAnchor.Top => new Vector2(.5f, 1f),
            RhythmHudAnchor.TopRight => new Vector2(1f, 1f),
            RhythmHudAnchor.Left => new Vector2(0f, .5f),
            RhythmHudAnchor.Center => new Vector2(.5f, .5f),
            RhythmHudAnchor.Right => new Vector2(1f, .5f),
            RhythmHudAnchor.BottomLeft => new Vector2(0f, 0f),
            RhythmHudAnchor.Bottom => new Vector2(.5f, 0f),
            RhythmHudAnchor.BottomRight => new Vector2(1f, 0f),
            _ => new Vector2(.5f, .5f)
        };

        private sealed partial class Handle : IRhythmPresentationHandle
        {
            private readonly RhythmPresentationHost host;
            private readonly RhythmPresentationRequest request;
            private readonly RhythmAudioTransport audio;
            private readonly List<RhythmTimingView> views = new(2);
            /// <summary>
            /// Set by Cancel or Fail; once true, the handle never reports prepared and its own
            /// reason takes precedence over the audio's.
            /// </summary>
            private bool failed;
            private string failureReason;
            private bool completed;
            private bool recycled;
            /// <summary>
            /// DSP time after which Update recycles a completed handle.
            /// </summary>
            private double recycleAtDsp;

            public Handle(RhythmPresentationHost host, RhythmPresentationRequest request)
            {
                this.host = host;
                this.request = request;
                audio = new RhythmAudioTransport(host.rhythmAudioSource, request.Audio, request.Visual);
                CreateViews();
            }

            /// <summary>
            /// Ready only when no failure was recorded, the views are ready and every audio clip
            /// has loaded.
            /// </summary>
            public bool IsPrepared => !failed && viewsReady && audio.IsPrepared;
            public bool HasFailed => failed || audio.HasFailed;
            public string FailureReason => failed ? failureReason : audio.FailureReason;
            private bool viewsReady { get; set; }

            /// <summary>
            /// Playback control goes straight to the audio transport; the views follow only through
            /// UpdateSnapshot.
            /// </summary>
            public void Schedule(double dspStartTime) => audio.Schedule(dspStartTime);
            public void Pause(double dspTime) => audio.Pause(dspTime);
            public void Resume(double dspTime) => audio.Resume(dspTime);
            public void UpdateSnapshot(RhythmSessionSnapshot snapshot)
            {
                for (int i = 0; i < views.Count; i++)
                    views[i].ApplySnapshot(snapshot);
            }

            public void Cancel(RhythmCancelReason reason)
            {
                failed = true;
                // The enum name becomes the failure reason, such as HostDisabled when the host is
                // disabled.
                failureReason = reason.ToString();
                audio.Stop();
                Recycle();
            }

            public bool ShouldRecycle(double dspTime) => completed && dspTime >= recycleAtDsp;

            public void Recycle()
            {
                // Guards against a second recycle, since Cancel and Update can both reach here.
                if (recycled)
                    return;
                recycled = true;
                audio.Stop();
                ReleaseViews();
                host.Remove(this);
            }

            public void ApplyStableOrder()
            {
                // Called in sorted order, so later handles' views end up later among their
                // siblings.
                for (int i = 0; i < views.Count; i++)
                    views[i].transform.SetAsLastSibling();
            }

            private void Fail(string reason)
            {
                failed = true;
                failureReason = reason;
                // Views are released but the handle stays in the host's list and reports the
                // failure through HasFailed and FailureReason.
                ReleaseViews();
            }

            private void ReleaseViews()
            {
                for (int i = 0; i < views.Count; i++)
                {
                    // A view already destroyed with its parent is skipped rather than returned to
                    // the pool.
                    if (views[i])
                    {
                        // Reset before pooling so a reused view carries no request, owner or
                        // particle from this session.
                        views[i].ResetForPool();
                        AssetsManager.ReturnObjectToPool(views[i].gameObject, false, false);
                    }
                }
                views.Clear();
            }
        }
    }
}
