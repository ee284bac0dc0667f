/*
 * Tests how WorldShiftTransitionController switches between overworld and underworld sprites.
 * Participant adds a child carrying a SpriteRenderer and a WorldShiftParticipant of one layer.
 * Each test puts one of each under a root, with a controller whose profile lasts 1 s, and records
 * the started and completed events by layer. A shift advances either by the controller's own Tick
 * or by EngineLoop frames. Cleanup destroys the root, ticks once so the destroy takes effect, and
 * clears the static stencil state.
 */
using System.Collections.Generic;
using System.Reflection;
using TelnoLio.WorldShift;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldShiftTests
    {
        private static SpriteRenderer Participant(Transform root, WorldShiftLayer layer)
        {
            var body = new GameObject(layer.ToString());
            body.transform.SetParent(root);
            var sprite = body.AddComponent<SpriteRenderer>();
            body.AddComponent<WorldShiftParticipant>().Layer = layer;
            return sprite;
        }

        [Fact]
        public void AShiftShowsBothWorldsWhileItSweepsThenOnlyTheTargetWorld()
        {
            EngineLoop.Reset();
            // The stencil runtime state is static, so it is cleared before the test as well as
            // after.
            WorldShiftStencilRuntimeState.ClearForTests();
            var root = new GameObject("World");
            var over = Participant(root.transform, WorldShiftLayer.Overworld);
            var under = Participant(root.transform, WorldShiftLayer.Underworld);
            var controller = root.AddComponent<WorldShiftTransitionController>();
            var profile = ScriptableObject.CreateInstance<WorldShiftTransitionProfile>();
            profile.Duration = 1f;
            // With the stencil renderer feature as backend, a shift publishes its target in
            // WorldShiftStencilRuntimeState.
            profile.RenderBackend = WorldShiftRenderBackend.StencilRendererFeature;
            controller.Profile = profile;
            var events = new List<string>();
            controller.TransitionStarted += layer => events.Add("start " + layer);
            controller.TransitionCompleted += layer => events.Add("done " + layer);
            try
            {
                EngineLoop.Tick();
                // Before any shift the controller shows only the Overworld participant.
                Assert.True(over.enabled && !under.enabled);

                controller.PlayTo(WorldShiftLayer.Underworld);
                // While a shift plays, both worlds are drawn.
                Assert.True(over.enabled && under.enabled);
                Assert.True(WorldShiftStencilRuntimeState.TryGetActiveState(out var state) && state.TargetLayer == WorldShiftLayer.Underworld);
                controller.Tick(0.5f);
                // Halfway through, CurrentLayer still names the starting world; it changes only
                // when a shift completes.
                Assert.Equal(WorldShiftLayer.Overworld, controller.CurrentLayer);

                // Toggling mid-shift turns the wave back toward the world it came from.
                controller.Toggle();
                // The turned-back shift raises "start Overworld" and finishes within this 1 s
                // tick. That leaves only the overworld drawn and no active stencil state.
                controller.Tick(1f);
                Assert.False(controller.IsPlaying);
                Assert.True(over.enabled && !under.enabled);
                Assert.False(WorldShiftStencilRuntimeState.TryGetActiveState(out _));

                // Each frame advances it by its delta time.
                controller.PlayTo(WorldShiftLayer.Underworld);
                EngineLoop.Run(0.5f);
                // 0.5 s of frames leaves the 1 s shift playing; another second completes it.
                Assert.True(controller.IsPlaying);
                EngineLoop.Run(1f);
                Assert.Equal(WorldShiftLayer.Underworld, controller.CurrentLayer);
                Assert.True(under.enabled && !over.enabled);
                // Asking for the layer already shown, with nothing playing, raises no event, so
                // the list ends at "done Underworld".
                controller.PlayTo(WorldShiftLayer.Underworld);
                Assert.Equal(new[] { "start Underworld", "start Overworld", "done Overworld", "start Underworld", "done Underworld" }, events);
            }
            finally
            {
                // Object is UnityEngine.Object here. The tick after Destroy lets the destruction
                // happen before the stencil state is cleared.
                Object.Destroy(root);
                EngineLoop.Tick();
                WorldShiftStencilRuntimeState.ClearForTests();
            }
        }

        // A controller set to play on start whose object is inactive when the first scene loads plays
        // its shift once the object is activated.
        [Fact]
        public void AControllerInactiveAtTheFirstSceneLoadPlaysOnStartOnceActivated()
        {
            EngineLoop.Reset();
            WorldShiftStencilRuntimeState.ClearForTests();
            var root = new GameObject("World");
            // The root is inactive when the load hook runs, so the controller has not started yet.
            root.SetActive(false);
            Participant(root.transform, WorldShiftLayer.Overworld);
            Participant(root.transform, WorldShiftLayer.Underworld);
            var controller = root.AddComponent<WorldShiftTransitionController>();
            var profile = ScriptableObject.CreateInstance<WorldShiftTransitionProfile>();
            profile.Duration = 1f;
            controller.Profile = profile;
            controller.PlayOnStart = true;
            var events = new List<string>();
            controller.TransitionStarted += layer => events.Add("start " + layer);
            controller.TransitionCompleted += layer => events.Add("done " + layer);
            try
            {
                // The load hook that Unity runs after the first scene has loaded.
                typeof(WorldShiftTransitionController).GetMethod("ResetAllControllersForPlayMode", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                // Activating the root afterwards still starts the play-on-start shift; 2 s covers
                // the 1 s duration.
                root.SetActive(true);
                EngineLoop.Run(2f);
                // Exactly one shift runs, from the starting Overworld to Underworld.
                Assert.Equal(new[] { "start Underworld", "done Underworld" }, events);
                Assert.Equal(WorldShiftLayer.Underworld, controller.CurrentLayer);
            }
            finally
            {
                Object.Destroy(root);
                EngineLoop.Tick();
                WorldShiftStencilRuntimeState.ClearForTests();
            }
        }
    }
}
