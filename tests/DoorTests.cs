using System;
using System.IO;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem.StatsSystem;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using static Tests.EntityTests;
using static Tests.PlayerTests;

namespace Tests
{
    public class DoorTests
    {
        [Fact]
        public void TheDoorSlidesOpenWhileSomethingIsInItsTriggerAndBackWhenItLeaves()
        {
            EngineLoop.Reset();
            var frame = new GameObject("Door");
            frame.SetActive(false);
            var panel = new GameObject("Panel").transform;
            panel.SetParent(frame.transform);
            var door = frame.AddComponent<AutoDoor>();
            void Set(string field, object value) => typeof(AutoDoor).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(door, value);
            Set("door", panel);
            Set("openOffset", Vector3.up * 2f);
            Set("duration", 0.5f);
            frame.SetActive(true);
            var visitor = new GameObject("Player").AddComponent<BoxCollider2D>();

            EngineLoop.Run(1f);
            Assert.Equal(0f, panel.localPosition.y);
            door.SendMessage("OnTriggerEnter2D", visitor);
            EngineLoop.Run(0.25f);
            Assert.InRange(panel.localPosition.y, 0.2f, 1.8f);
            door.SendMessage("OnTriggerExit2D", visitor);
            EngineLoop.Run(0.6f);
            Assert.Equal(0f, panel.localPosition.y, 4);
            door.SendMessage("OnTriggerEnter2D", visitor);
            EngineLoop.Run(0.6f);
            Assert.Equal(2f, panel.localPosition.y, 4);
        }

        // The scene around a room change: the managers the transition goes through, the room in the level config (loaded
        // from Resources), its prefab in the content catalog, and the scene manager with its loading cover.
        [Fact]
        public void ChangingRoomSpawnsTheRoomNamedInTheLevelConfigAndEntersIt()
        {
            Scene();
            CameraRig();
            PanelManagerWithHud();
            var player = Hero((StatType.Health, 100));
            Set(ScriptableObject.CreateInstance<SceneConfig>(), ("SceneFadeInDuration", 0f), ("SceneFadeOutDuration", 0f), ("CanvasFadeInDuration", 0f), ("CanvasFadeOutDuration", 0f), ("TransitionDuration", 0f)).InitializeCurrent();
            var levels = ConfigLoadSingleton<LevelConfig>.Current;
            levels.AllRooms.Add("B1");
            levels.RoomNameToType["B1"] = RoomType.BaseShip;
            Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", ScriptableObject.CreateInstance<Blit>()));
            var prefab = new GameObject("B1");
            prefab.SetActive(false);
            Set(prefab.AddComponent<Room>(), ("RoomConfig", Set(ScriptableObject.CreateInstance<RoomConfig>(), ("RoomType", RoomType.BaseShip))), ("Enter", new Vector2(3, 1)));
            AddressableCatalog.Add("B1", prefab);
            var host = new GameObject("Scene");
            host.SetActive(false);
            var cover = Child<Canvas>(host.transform, "Canvas");
            var scenes = Set(host.AddComponent<POBSceneManager>(), ("canvas", cover), ("loadingCanvas", Child<CanvasGroup>(host.transform, "Loading")),
                ("tipsText", Child<TextMeshProUGUI>(host.transform, "Tips")), ("anim", host.AddComponent<Animator>()));
            host.SetActive(true);
            var data = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);   // the base ship's room is saved as the hub position
            try
            {
                RoomTransitionOutcome? outcome = null;
                scenes.ChangeRoom(LevelType.BaseShip, "B1", roomTransitionCompleted: o => outcome = o);
                EngineLoop.Run(0.2f);
                Assert.Equal(RoomTransitionOutcome.Committed, outcome);
                Assert.False(cover.gameObject.activeSelf);
                Assert.Equal("B1", POBSceneManager.CurrentRoomName);
                Assert.True(POBSceneManager.CurrentRoom.gameObject.activeInHierarchy);
                Assert.Equal(3f, player.transform.position.x);
            }
            finally
            {
                levels.AllRooms.Remove("B1");
                levels.RoomNameToType.Remove("B1");
                Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", null));
                AddressableCatalog.Remove("B1");
                Quit();
                BattleTests.Leave();
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", data);
                Directory.Delete(folder, true);
            }
        }
    }
}
