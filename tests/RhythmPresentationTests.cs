using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.AssetsSystem;
using DALROVO.Rhythm;
using DALROVO.Rhythm.Presentation;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The host that timing triggers find through the registry: one view per session, held up after the result, then pooled.
    public class RhythmPresentationTests
    {
        [Fact]
        public void SessionsGetTheirViewsUntilTheResultHasShownAndFailOrCancelWithAReason()
        {
            EngineLoop.Reset();
            new GameObject("Assets").AddComponent<AssetsManager>();
            var prefab = new GameObject("TimingView");
            prefab.SetActive(false);
            prefab.AddComponent<RectTransform>();
            prefab.AddComponent<RhythmTimingView>();
            var root = new GameObject("Rhythm");
            root.SetActive(false);
            var host = root.AddComponent<RhythmPresentationHost>();
            var hud = new GameObject("CombatHud").AddComponent<RectTransform>();
            hud.transform.SetParent(root.transform, false);
            Set(Set(host, "combatHudRoot", hud), "defaultRhythmTimingViewPrefab", prefab);
            root.SetActive(true);
            IRhythmPresentationHandle Prepare(RhythmDisplayMode mode) => RhythmPresentationRegistry.Service.Prepare(new RhythmPresentationRequest(
                1, null, null, InputTriggerToken.NorthButton, 2f, 0.05f, 0.12f, null, Set(new RhythmVisualConfig(), "<DisplayMode>k__BackingField", mode)));
            int Views() => hud.GetComponentsInChildren<RhythmTimingView>().Length;

            Assert.Same(host, RhythmPresentationRegistry.Service);
            var shown = Prepare(RhythmDisplayMode.HUD);
            Assert.True(shown.IsPrepared);
            Assert.Equal(1, Views());

            // A world view with no world root fails the session and gives back its HUD view too.
            var both = Prepare(RhythmDisplayMode.Both);
            Assert.True(both.HasFailed);
            Assert.Equal("world view root or prefab missing", both.FailureReason);
            Assert.Equal(1, Views());

            shown.Complete(new RhythmResult(RhythmGrade.Perfect, 0d, null, null));
            EngineLoop.Run(0.4f);
            Assert.Equal(1, Views());
            EngineLoop.Run(0.4f);
            Assert.Equal(0, Views());

            // Turning the host off cancels what is still open and leaves the registry.
            var open = Prepare(RhythmDisplayMode.HUD);
            root.SetActive(false);
            Assert.Equal("HostDisabled", open.FailureReason);
            Assert.Null(RhythmPresentationRegistry.Service);
            EngineLoop.Reset();
        }
    }
}
