using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Cinemachine;
using DALROVO;
using DALROVO.CoreSystem;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Resources = System.Collections.Generic.Dictionary<ResourceType, int>;

namespace Tests
{
    public class PanelTests
    {
        private static T Set<T>(T target, string name, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var field = type.GetField(name, flags) ?? type.GetField("<" + name + ">k__BackingField", flags);
                if (field == null) continue;
                field.SetValue(target, value);
                return target;
            }
            throw new MissingFieldException(name);
        }

        private static T Child<T>(Component parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return typeof(T) == typeof(Transform) ? (T)(Component)child.transform : child.AddComponent<T>();
        }

        // What the game's first scene holds around the panels: the event system, the camera rig, the
        // HUD and the panel manager with the parents and navigation bar its prefab wires to it. Panel
        // prefabs come from UIPanelConfig entries through Addressables, as the deferred load expects.
        private sealed class Scene : IDisposable
        {
            public readonly PanelManager Manager;
            public readonly List<GameState> States = new List<GameState>();
            private readonly List<PanelPrefabEntry> entries = new List<PanelPrefabEntry>();
            private readonly List<string> guids = new List<string>();

            public Scene()
            {
                EngineLoop.Reset();
                ScriptableObject.CreateInstance<ButtonUIConfig>().InitializeCurrent();
                new GameObject("EventSystem").AddComponent<EventSystem>();
                var rig = new GameObject("Cameras");
                rig.SetActive(false);
                var cameras = rig.AddComponent<CameraManager>();
                Child<CinemachineVirtualCamera>(cameras, "Main").AddCinemachineComponent<CinemachineFramingTransposer>();
                Child<CinemachineVirtualCamera>(cameras, "Static").AddCinemachineComponent<CinemachineFramingTransposer>();
                rig.SetActive(true);
                var hud = new GameObject("HUD", typeof(Canvas));
                hud.SetActive(false);
                var hudManager = hud.AddComponent<POBHUDManager>();
                Set(hudManager, "hudCanvasGroup", Child<CanvasGroup>(hudManager, "Bars"));
                Set(hudManager, "resourcesLayout", Child<CanvasGroup>(hudManager, "Resources"));
                Set(hudManager, "versionText", Child<TextMeshProUGUI>(hudManager, "Version"));
                hud.SetActive(true);
                var ui = new GameObject("UI", typeof(Canvas));
                ui.SetActive(false);
                Manager = ui.AddComponent<PanelManager>();
                Set(Manager, "screenTransform", Child<RectTransform>(Manager, "Screen"));
                Set(Manager, "overlayTransform", Child<RectTransform>(Manager, "Overlay"));
                Set(Manager, "navigatePanel", Child<Transform>(Manager, "Navigate").gameObject);
                Set(Manager, "helpInfoButton", Child<Transform>(Manager, "Help").gameObject);
                ui.SetActive(true);
                GameStateEvent.OnSetChangeGameState += Record;
            }

            private void Record(object sender, GameState state) => States.Add(state);

            public T Prefab<T>(POBPanelKey key, UIPanelParentType parent = UIPanelParentType.Screen) where T : BasePanel
            {
                var go = new GameObject(key.ToString());
                go.SetActive(false);
                var guid = Guid.NewGuid().ToString("N");
                guids.Add(guid);
                AddressableCatalog.Add(key.ToString(), go, guid);
                var entry = new PanelPrefabEntry();
                Set(Set(Set(entry, "PanelKey", key), "ParentType", parent), "PrefabReference", new AssetReferenceT<GameObject>(guid));
                entries.Add(entry);
                return Set(go.AddComponent<T>(), "PanelKey", key);
            }

            public void Load()
            {
                Set(ScriptableObject.CreateInstance<UIPanelConfig>(), "panelEntries", entries).InitializeCurrent();
                var task = Manager.LoadDeferredPanelsAsync();
                for (var i = 0; i < 10 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
                task.GetAwaiter().GetResult();
            }

            public T Panel<T>(POBPanelKey key) where T : BasePanel =>
                Manager.TryGetRegisteredPanel(key, out var panel) ? (T)panel : throw new KeyNotFoundException(key.ToString());

            public void Dispose()
            {
                GameStateEvent.OnSetChangeGameState -= Record;
                Manager.CloseAllPanel();
                ((IDictionary)typeof(PanelManager).GetField("registerPanels", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
                guids.ForEach(AddressableCatalog.Remove);
                typeof(ConfigInitSingleton<UIPanelConfig>).GetProperty("Current").SetValue(null, null);
                typeof(ConfigInitSingleton<ButtonUIConfig>).GetProperty("Current").SetValue(null, null);
                Time.timeScale = 1f;
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void ConfiguredPanelsRegisterHiddenAndTheConsoleOpensThemOnTheStack()
        {
            using var scene = new Scene();
            scene.Prefab<BasePanel>(POBPanelKey.PausePanel);
            scene.Prefab<BasePanel>(POBPanelKey.ScorePanel, UIPanelParentType.Overlay);
            Set(Set(scene.Prefab<BasePanel>(POBPanelKey.ConfirmPanel), "KeepTimeRunning", true), "CanPlayerClose", false);
            scene.Load();
            var manager = scene.Manager;
            var pause = scene.Panel<BasePanel>(POBPanelKey.PausePanel);
            var score = scene.Panel<BasePanel>(POBPanelKey.ScorePanel);
            var confirm = scene.Panel<BasePanel>(POBPanelKey.ConfirmPanel);
            Assert.False(pause.gameObject.activeInHierarchy);
            Assert.Equal("Overlay", score.transform.parent.name);

            Start.Program.Execute("pob-open-panel PausePanel");
            Assert.Same(pause, PanelManager.CurrentPanel);
            Assert.True(pause.gameObject.activeInHierarchy);
            Assert.Equal(0f, Time.timeScale);

            // A panel that keeps time running and may not be closed by the player goes on top.
            Assert.True(manager.OpenRegisteredPanel(POBPanelKey.ConfirmPanel));
            Assert.False(pause.GetComponent<CanvasGroup>().interactable);
            Assert.Equal(1f, Time.timeScale);
            manager.OpenPanel(pause);
            manager.PlayerClosePanel();
            Assert.False(manager.ClosePanel(POBPanelKey.PausePanel));
            Assert.Same(confirm, PanelManager.CurrentPanel);

            // The command closes the top panel, then opens the score panel by default.
            Start.Program.Execute("pob-open-panel");
            Assert.Same(score, PanelManager.CurrentPanel);
            Assert.Same(pause, manager.GetTopPanelExclude(score));
            Assert.True(manager.ClosePanel(POBPanelKey.ScorePanel));
            Assert.True(pause.GetComponent<CanvasGroup>().interactable);
            Assert.Equal(0f, Time.timeScale);
            manager.PlayerClosePanel();
            Assert.Null(PanelManager.CurrentPanel);
            EngineLoop.Run(1f);
            Assert.False(pause.gameObject.activeInHierarchy);
            Assert.Equal(new[] { GameState.UI, GameState.UI, GameState.UI, GameState.UI, GameState.UI, GameState.Gameplay }, scene.States);
        }
    }
}
