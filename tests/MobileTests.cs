using System.IO;
using DALROVO;
using DALROVO.Mobile;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace Tests
{
    public class MobileTests
    {
        // A 200x200 stick centred on the screen origin: a screen point is its local point.
        private static VirtualJoystick Stick()
        {
            var go = new GameObject("Joystick", typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = new Vector2(200f, 200f);
            return go.AddComponent<VirtualJoystick>();
        }

        private static PointerEventData Pointer(int id, float x, float y) => new PointerEventData(null) { pointerId = id, position = new Vector2(x, y) };

        [Fact]
        public void TheStickReadsItsPointerOutsideTheDeadZoneAsAnEightWayDirection()
        {
            EngineLoop.Reset();
            var stick = Stick();

            stick.OnPointerDown(Pointer(1, 10f, 0f));
            Assert.True(stick.IsDragging);
            Assert.Equal(Vector2.zero, stick.InputValue);
            Assert.Equal(Vector2.zero, stick.StabilizedDirection);

            stick.OnDrag(Pointer(1, 60f, 0f));
            Assert.Equal(0.6f, stick.InputValue.x, 4);
            Assert.Equal(new Vector2(1f, 0f), stick.StabilizedDirection);
            stick.OnDrag(Pointer(1, -150f, -150f));
            Assert.Equal(1f, stick.InputValue.magnitude, 4);
            Assert.Equal(new Vector2(-1f, -1f), stick.StabilizedDirection);

            // Another finger neither steers nor releases the stick.
            stick.OnDrag(Pointer(2, 80f, 80f));
            stick.OnPointerUp(Pointer(2, 80f, 80f));
            Assert.Equal(new Vector2(-1f, -1f), stick.StabilizedDirection);
            stick.OnPointerUp(Pointer(1, 0f, 0f));
            Assert.False(stick.IsDragging);
            Assert.Equal(Vector2.zero, stick.InputValue);

            // A light down-left touch reads as left only.
            stick.OnPointerDown(Pointer(3, -30f, -30f));
            Assert.Equal(new Vector2(-1f, 0f), stick.StabilizedDirection);
        }

        [Fact]
        public void ASavedLayoutComesBackNormalisedAndReachesALiveStick()
        {
            var previous = System.Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = Path.Combine(Path.GetTempPath(), "layout-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            try
            {
                EngineLoop.Reset();
                var stick = Stick();
                var config = new MobileLayoutConfig { joystickDeadZone = 0.9f, joystickFloating = false, profileName = "Left hand" };
                config.joystick.scale = 5f;
                MobileLayoutPersistence.SaveLayout(config);

                var loaded = MobileLayoutPersistence.LoadLayout();
                Assert.Equal("Left hand", loaded.profileName);
                Assert.Equal(MobileLayoutPersistence.MaxJoystickDeadZone, loaded.joystickDeadZone);
                Assert.Equal(MobileLayoutPersistence.MaxControlScale, loaded.joystick.scale);
                Assert.False(loaded.joystickFloating);
                Assert.False(stick.FloatingEnabled);
                stick.OnPointerDown(Pointer(1, 35f, 0f));
                Assert.Equal(Vector2.zero, stick.InputValue);

                // The settings menu goes through the service: a preset and a dead zone survive a reload.
                var service = MobileLayoutService.Instance;
                service.ApplyPreset(MobileLayoutPreset.Large);
                service.SetJoystickDeadZone(0.25f);
                MobileLayoutPersistence.LoadLayout();
                var settings = service.GetSettings();
                Assert.Equal(MobileLayoutPreset.Large, settings.Preset);
                Assert.Equal(1.15f, settings.ControlScale, 3);
                Assert.Equal(0.25f, settings.JoystickDeadZone);

                MobileLayoutPersistence.DeleteSavedLayout();
                Assert.Equal("Default", MobileLayoutPersistence.LoadLayout().profileName);
            }
            finally
            {
                System.Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                Directory.Delete(folder, true);
                EngineLoop.Reset();
            }
        }
    }
}
