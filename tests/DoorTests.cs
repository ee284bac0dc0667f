/*
 * Covers AutoDoor sliding its panel toward an offset while something is inside its trigger, and
 * POBSceneManager changing rooms. RoomChange sets up the player, the managers, zero-length fades
 * and a catalog entry for a room prefab, then returns the scene manager. LeaveRoomChange undoes
 * those shared entries and is paired with it in finally blocks, here and in other tests.
 */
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
            // The door starts inactive so its private fields, set through reflection, are in place
            // when it wakes.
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

            // A full second with nothing inside leaves the panel shut at its start position.
            EngineLoop.Run(1f);
            Assert.Equal(0f, panel.localPosition.y);
            // Trigger callbacks are sent directly with SendMessage rather than through collisions.
            door.SendMessage("OnTriggerEnter2D", visitor);
            EngineLoop.Run(0.25f);
            // A quarter second is half the 0.5 second duration, so the panel is caught between 0
            // and the offset's 2, not snapped to either end.
            Assert.InRange(panel.localPosition.y, 0.2f, 1.8f);
            door.SendMessage("OnTriggerExit2D", visitor);
            EngineLoop.Run(0.6f);
            // 0.6 seconds outlasts the duration, so the panel is back at 0 to four decimals;
            // entering again carries it the full offset, up to 2.
            Assert.Equal(0f, panel.localPosition.y, 4);
            door.SendMessage("OnTriggerEnter2D", visitor);
            EngineLoop.Run(0.6f);
            Assert.Equal(2f, panel.localPosition.y, 4);
        }

        // The scene around a room change: the managers the transition goes through, the player, the room in the level
        // config (loaded from Resources), its prefab in the content catalog, and the scene manager with its loading cover.
        internal static POBSceneManager RoomChange(GameObject prefab, RoomType type)
        {
            CameraRig();
            PanelManagerWithHud();
            Hero((StatType.Health, 100));
            new GameObject("Effects").AddComponent<EffectManager>();   // a room's vision: the default, one setting of nothing
            Set(ScriptableObject.CreateInstance<EffectsConfig>(), ("DefaultConfig", Set(ScriptableObject.CreateInstance<RoomVisionConfig>(), ("RoomVisionSettings", new[] { new RoomVisionSettings() })))).InitializeCurrent();
            // Every fade and transition lasts zero seconds, so a room change completes within the
            // tests' short engine runs.
            Set(ScriptableObject.CreateInstance<SceneConfig>(), ("SceneFadeInDuration", 0f), ("SceneFadeOutDuration", 0f), ("CanvasFadeInDuration", 0f), ("CanvasFadeOutDuration", 0f), ("TransitionDuration", 0f)).InitializeCurrent();
            ConfigLoadSingleton<LevelConfig>.Current.AllRooms.Add(prefab.name);
            ConfigLoadSingleton<LevelConfig>.Current.RoomNameToType[prefab.name] = type;
            Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", ScriptableObject.CreateInstance<Blit>()));
            AddressableCatalog.Add(prefab.name, prefab);
            var host = new GameObject("Scene");
            // Inactive until its canvas, loading cover, tips text and animator are assigned, so
            // they are in place when the scene manager starts.
            host.SetActive(false);
            var scenes = Set(host.AddComponent<POBSceneManager>(), ("canvas", Child<Canvas>(host.transform, "Canvas")), ("loadingCanvas", Child<CanvasGroup>(host.transform, "Loading")),
                ("tipsText", Child<TextMeshProUGUI>(host.transform, "Tips")), ("anim", host.AddComponent<Animator>()));
            host.SetActive(true);
            return scenes;
        }

        // Puts back the shared configs and catalog that RoomChange filled, and leaves the room.
        internal static void LeaveRoomChange(string room)
        {
            ConfigLoadSingleton<LevelConfig>.Current.AllRooms.Remove(room);
            ConfigLoadSingleton<LevelConfig>.Current.RoomNameToType.Remove(room);
            Set(ConfigLoadSingleton<LoadAssets>.Current, ("TransitionFeature", null));
            // EffectsConfig's current instance is cleared through its singleton property, undoing
            // the InitializeCurrent in RoomChange.
            typeof(ConfigInitSingleton<EffectsConfig>).GetProperty("Current").SetValue(null, null);
            AddressableCatalog.Remove(room);
            Quit();
            BattleTests.Leave();
        }

        [Fact]
        public void ChangingRoomSpawnsTheRoomNamedInTheLevelConfigAndEntersIt()
        {
            Scene();
            var prefab = new GameObject("B1");
            prefab.SetActive(false);
            // The room's Enter point, (3, 1), is where the player lands on arrival, as the x check
            // below shows.
            Set(prefab.AddComponent<Room>(), ("RoomConfig", Set(ScriptableObject.CreateInstance<RoomConfig>(), ("RoomType", RoomType.BaseShip))), ("Enter", new Vector2(3, 1)));
            var scenes = RoomChange(prefab, RoomType.BaseShip);
            var data = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = Directory.CreateTempSubdirectory().FullName;
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);   // the base ship's room is saved as the hub position
            try
            {
                RoomTransitionOutcome? outcome = null;
                // The callback captures the outcome so the test can see the transition committed.
                scenes.ChangeRoom(LevelType.BaseShip, "B1", roomTransitionCompleted: o => outcome = o);
                EngineLoop.Run(0.2f);
                Assert.Equal(RoomTransitionOutcome.Committed, outcome);
                // After a committed change, the scene manager's own canvas is hidden.
                Assert.False(scenes.transform.Find("Canvas").gameObject.activeSelf);
                Assert.Equal("B1", POBSceneManager.CurrentRoomName);
                Assert.True(POBSceneManager.CurrentRoom.gameObject.activeInHierarchy);
                Assert.Equal(3f, Player.Instance.transform.position.x);
            }
            finally
            {
                LeaveRoomChange("B1");
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", data);
                Directory.Delete(folder, true);
            }
        }
    }
}
