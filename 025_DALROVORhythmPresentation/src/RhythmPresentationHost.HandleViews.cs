/*
 * The view side of a presentation handle. It builds timing views from the request's visual config,
 * pushes the final grade to them and schedules their recycling. CreateViews calls SpawnView once
 * for each display target, and each view that spawns is configured with the request and added to
 * views. Any spawn failure goes through Fail and leaves viewsReady false. Complete marks the
 * handle completed, shows the result on the views and through audio, and sets recycleAtDsp.
 */
using DALROVO.AssetsSystem;
using UnityEngine;

namespace DALROVO.Rhythm.Presentation
{
    public sealed partial class RhythmPresentationHost
    {
        private sealed partial class Handle
        {
            /// <summary>
            /// A request without a visual config sorts as priority 0.
            /// </summary>
            public int Priority => request.Visual?.Priority ?? 0;
            public long SessionId => request.SessionId;

            /// <summary>
            /// Shows the grade on every view, plays its sound and keeps the views up for
            /// resultDisplaySeconds on the DSP clock before Update recycles them.
            /// </summary>
            public void Complete(RhythmResult result)
            {
                // A recycled handle or a null result changes nothing: completed and recycleAtDsp
                // stay as they were.
                if (recycled || result == null)
                    return;
                completed = true;
                for (int i = 0; i < views.Count; i++)
                    views[i].ShowResult(result);
                // With no visual config, or no audio on the grade's style, audio.Complete is
                // passed null.
                audio.Complete(request.Visual?.GetResultStyle(result.Grade)?.Audio);
                // The deadline is on the DSP clock. For example, dspTime 10.0 with
                // resultDisplaySeconds 1.5 gives 11.5.
                recycleAtDsp = AudioSettings.dspTime + host.resultDisplaySeconds;
            }

            /// <summary>
            /// No visual means no views; otherwise one view per display target (HUD, world or
            /// both) from the host's prefab. A missing prefab, root or view component fails the
            /// handle.
            /// </summary>
            private void CreateViews()
            {
                RhythmVisualConfig visual = request.Visual;
                if (visual == null || !visual.EnableVisual)
                {
                    // A disabled or absent visual counts as ready with an empty views list.
                    viewsReady = true;
                    return;
                }

                // A HUD view is made for every display mode other than WorldSpace.
                if (visual.DisplayMode != RhythmDisplayMode.WorldSpace)
                {
                    // The Overlay layer parents to overlayRoot; every other layer parents to
                    // combatHudRoot.
                    RectTransform hudRoot = visual.HudLayer == RhythmHudLayer.Overlay ? host.overlayRoot : host.combatHudRoot;
                    RhythmTimingView view = SpawnView(hudRoot, false);
                    // SpawnView has already called Fail, so returning leaves viewsReady false.
                    if (!view)
                        return;
                    host.ApplyHudPlacement(view.transform as RectTransform, visual);
                }

                // A world view is made for every mode other than HUD. If this spawn fails after
                // the HUD view succeeded, the HUD view stays in views.
                if (visual.DisplayMode != RhythmDisplayMode.HUD && !SpawnView(host.worldCanvasRoot, true))
                    return;

                viewsReady = true;
            }

            private RhythmTimingView SpawnView(Transform parent, bool worldSpace)
            {
                // Unity's ! operator is true for null and for destroyed objects alike.
                if (!host.defaultRhythmTimingViewPrefab || !parent)
                {
                    Fail(worldSpace ? "world view root or prefab missing" : "HUD view root or prefab missing");
                    return null;
                }

                GameObject instance = AssetsManager.Spawn(host.defaultRhythmTimingViewPrefab, parent);
                RhythmTimingView view = instance ? instance.GetComponent<RhythmTimingView>() : null;
                if (!view)
                {
                    // An instance that lacks the component goes back to the pool before the handle
                    // fails.
                    if (instance)
                        AssetsManager.ReturnObjectToPool(instance, false, false);
                    Fail("view prefab has no RhythmTimingView");
                    return null;
                }

                // The view is configured before it is listed, so views holds only configured
                // views.
                view.Configure(request, worldSpace);
                views.Add(view);
                return view;
            }
        }
    }
}
