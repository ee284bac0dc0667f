using System.Reflection;
using DALROVO;
using UnityEngine;
using Xunit;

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
    }
}
