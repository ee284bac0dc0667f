using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Cinemachine;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using Xunit;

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

        private static GameObject Child(GameObject parent, string name, params Type[] components)
        {
            var child = new GameObject(name, components);
            child.transform.SetParent(parent.transform, false);
            return child;
        }

        // What the game's first scene holds around the panels: the event system, the camera rig, the
        // HUD, and the panel manager with the parents and navigation bar its prefab wires to it.
        private static PanelManager Scene()
        {
            EngineLoop.Reset();
            ScriptableObject.CreateInstance<ButtonUIConfig>().InitializeCurrent();
            new GameObject("EventSystem").AddComponent<EventSystem>();
            var rig = new GameObject("Cameras");
            rig.SetActive(false);
            rig.AddComponent<CameraManager>();
            Child(rig, "Main", typeof(CinemachineVirtualCamera)).GetComponent<CinemachineVirtualCamera>().AddCinemachineComponent<CinemachineFramingTransposer>();
            Child(rig, "Static", typeof(CinemachineVirtualCamera)).GetComponent<CinemachineVirtualCamera>().AddCinemachineComponent<CinemachineFramingTransposer>();
            rig.SetActive(true);
            var hud = new GameObject("HUD", typeof(Canvas));
            hud.SetActive(false);
            var hudManager = hud.AddComponent<POBHUDManager>();
            Set(hudManager, "hudCanvasGroup", Child(hud, "Bars", typeof(CanvasGroup)).GetComponent<CanvasGroup>());
            Set(hudManager, "resourcesLayout", Child(hud, "Resources", typeof(CanvasGroup)).GetComponent<CanvasGroup>());
            Set(hudManager, "versionText", Child(hud, "Version", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>());
            hud.SetActive(true);
            var ui = new GameObject("UI", typeof(Canvas));
            ui.SetActive(false);
            var manager = ui.AddComponent<PanelManager>();
            Set(manager, "screenTransform", Child(ui, "Screen", typeof(RectTransform)).GetComponent<RectTransform>());
            Set(manager, "overlayTransform", Child(ui, "Overlay", typeof(RectTransform)).GetComponent<RectTransform>());
            Set(manager, "navigatePanel", Child(ui, "Navigate"));
            Set(manager, "helpInfoButton", Child(ui, "Help"));
            ui.SetActive(true);
            return manager;
        }

        private static T Prefab<T>(POBPanelKey key, UIPanelParentType parent, List<PanelPrefabEntry> entries) where T : BasePanel
        {
            var go = new GameObject(key.ToString());
            go.SetActive(false);
            var panel = Set(go.AddComponent<T>(), "PanelKey", key);
            var guid = Guid.NewGuid().ToString("N");
            AddressableCatalog.Add(key.ToString(), go, guid);
            var entry = new PanelPrefabEntry();
            Set(Set(Set(entry, "PanelKey", key), "ParentType", parent), "PrefabReference", new AssetReferenceT<GameObject>(guid));
            entries.Add(entry);
            return panel;
        }

        private static void Load(PanelManager manager)
        {
            var task = manager.LoadDeferredPanelsAsync();
            for (var i = 0; i < 10 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
            task.GetAwaiter().GetResult();
        }

        [Fact]
        public void Scratch()
        {
            var manager = Scene();
            var entries = new List<PanelPrefabEntry>();
            Prefab<BasePanel>(POBPanelKey.PausePanel, UIPanelParentType.Screen, entries);
            Prefab<BasePanel>(POBPanelKey.ScorePanel, UIPanelParentType.Overlay, entries);
            Set(ScriptableObject.CreateInstance<UIPanelConfig>(), "panelEntries", entries).InitializeCurrent();
            Load(manager);
            Assert.True(manager.TryGetRegisteredPanel(POBPanelKey.PausePanel, out var pause));
            Start.Program.Execute("pob-open-panel PausePanel");
            Assert.Same(pause, PanelManager.CurrentPanel);
            Start.Program.Execute("pob-open-panel");
            Assert.Equal(POBPanelKey.ScorePanel, PanelManager.CurrentPanel.PanelKey);
        }
    }
}
