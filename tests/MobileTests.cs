/*
 * Tests the touch controls in three areas. VirtualJoystick turns pointer events into a clamped
 * vector and an eight-way direction. TouchButtons under a MobileInputController feed
 * POBInputManager to move, jump and dash a player. MobileLayoutPersistence and MobileLayoutService
 * save, clamp and reload a layout. The player tests build the first scene's managers and a
 * controls object that stays inactive until its stick and buttons are attached, then tick once,
 * switch to Gameplay and start the player's runtime, and Leave undoes all of this. The layout test
 * points GAME_DATA_PATH at a temporary folder and restores the old value afterwards.
 */
using System.IO;
using System.Linq;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.Mobile;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;
using static Tests.EntityTests;

namespace Tests
{
    /// <summary>
    /// The player tests call Leave in finally, so the game state and engine loop are reset even
    /// when an assert fails.
    /// </summary>
    public class MobileTests
    {
        // A 200x200 stick centred on the screen origin: a screen point is its local point.
        private static VirtualJoystick Stick()
        {
            // The RectTransform carries the size. At 200 by 200 the radius is 100, so a drag of 60
            // reads as 0.6.
            var go = new GameObject("Joystick", typeof(RectTransform));
            ((RectTransform)go.transform).sizeDelta = new Vector2(200f, 200f);
            return go.AddComponent<VirtualJoystick>();
        }

        /// <summary>
        /// Pointer data is made without an event system; only the pointer id and position are set.
        /// </summary>
        private static PointerEventData Pointer(int id, float x, float y) => new PointerEventData(null) { pointerId = id, position = new Vector2(x, y) };

        [Fact]
        public void TheStickReadsItsPointerOutsideTheDeadZoneAsAnEightWayDirection()
        {
            EngineLoop.Reset();
            var stick = Stick();

            // 10 out of a radius of 100 is inside the dead zone, so dragging starts but both
            // readings stay zero.
            stick.OnPointerDown(Pointer(1, 10f, 0f));
            Assert.True(stick.IsDragging);
            Assert.Equal(Vector2.zero, stick.InputValue);
            Assert.Equal(Vector2.zero, stick.StabilizedDirection);

            // A drag of 60 to the right gives 0.6 and a direction of straight right.
            stick.OnDrag(Pointer(1, 60f, 0f));
            Assert.Equal(0.6f, stick.InputValue.x, 4);
            Assert.Equal(new Vector2(1f, 0f), stick.StabilizedDirection);
            // (-150, -150) lies past the rim, so the input is clamped to length 1 and the
            // direction snaps to the down-left diagonal.
            stick.OnDrag(Pointer(1, -150f, -150f));
            Assert.Equal(1f, stick.InputValue.magnitude, 4);
            Assert.Equal(new Vector2(-1f, -1f), stick.StabilizedDirection);

            // Another finger neither steers nor releases the stick.
            stick.OnDrag(Pointer(2, 80f, 80f));
            // Pointer 2 never went down on the stick, so its drag and its release are both
            // ignored.
            stick.OnPointerUp(Pointer(2, 80f, 80f));
            Assert.Equal(new Vector2(-1f, -1f), stick.StabilizedDirection);
            stick.OnPointerUp(Pointer(1, 0f, 0f));
            Assert.False(stick.IsDragging);
            Assert.Equal(Vector2.zero, stick.InputValue);

            // A light down-left touch reads as left only.
            stick.OnPointerDown(Pointer(3, -30f, -30f));
            Assert.Equal(new Vector2(-1f, 0f), stick.StabilizedDirection);
        }

        // The player's class as the assets data holds it, the managers of the first scene, the player, and the touch
        // controls as their canvas holds them: the stick and the named buttons under the controller.
        private Player PlayerWithTouchControls(out VirtualJoystick stick, out TouchButton[] buttons, params string[] names)
        {
            // Scene and Quit come from EntityTests through the static using.
            Scene();
            PlayerTests.HeroClass();
            PlayerTests.PanelManagerWithHud();
            new GameObject("Game").AddComponent<GameManager>();
            new GameObject("Input").AddComponent<POBInputManager>();
            // The hero has Health 100, MovementVectorPercent 1 and Poise 10.
            var player = PlayerTests.Hero((StatType.Health, 100), (StatType.MovementVectorPercent, 1), (StatType.Poise, 10));
            var controls = new GameObject("MobileControls");
            // The controls stay inactive while the stick and buttons are attached, so the
            // controller is only enabled once its children exist.
            controls.SetActive(false);
            stick = Stick();
            stick.transform.SetParent(controls.transform);
            buttons = names.Select(name => PlayerTests.Child<TouchButton>(controls.transform, name)).ToArray();
            controls.AddComponent<MobileInputController>();
            controls.SetActive(true);
            // This tick runs pending start-up work before the state changes to Gameplay.
            EngineLoop.Tick();
            GameStateEvent.RaiseChangeGameStateEvent(this, GameState.Gameplay);
            player.ActivateGameplayRuntime();
            return player;
        }

        private void Leave()
        {
            // Returning to None, quitting and resetting undo what PlayerWithTouchControls set up.
            GameStateEvent.RaiseChangeGameStateEvent(this, GameState.None);
            Quit();
            EngineLoop.Reset();
        }

        [Fact]
        public void AStickDragAndAHeldJumpButtonMoveAndJumpThePlayer()
        {
            var movement = PlayerWithTouchControls(out var stick, out var buttons, "JumpButton").Core.GetCoreComponent<Movement>();
            try
            {
                // (70, 10) points mostly right, so the normalised input is (1, 0) while the raw
                // mobile input is the stick's analogue value.
                stick.OnPointerDown(Pointer(1, 70f, 10f));
                EngineLoop.Run(0.1f);
                Assert.Equal((1, 0, stick.InputValue), (POBInputManager.NormInputX, POBInputManager.NormInputY, POBInputManager.MobileRawMoveInput));
                Assert.True(movement.CurrentVelocity.x > 0f);

                // Pointer id 2 keeps the jump finger apart from the stick's finger.
                buttons[0].OnPointerDown(Pointer(2, 0f, 0f));
                EngineLoop.Run(0.1f);
                Assert.True(movement.CurrentVelocity.y > 0f);

                stick.OnPointerUp(Pointer(1, 0f, 0f));
                buttons[0].OnPointerUp(Pointer(2, 0f, 0f));
                // After both releases, one tick clears the horizontal input and the raw stick
                // value.
                EngineLoop.Tick();
                Assert.Equal((0, Vector2.zero), (POBInputManager.NormInputX, POBInputManager.MobileRawMoveInput));
            }
            finally
            {
                Leave();
            }
        }

        [Fact]
        public void TheStickHeldRightDashesForwardAndThePlayerFallsAgainAfterTheDashAndAfterAJumpIntoACeiling()
        {
            var movement = PlayerWithTouchControls(out var stick, out var buttons, "JumpButton", "DashButton").Core.GetCoreComponent<Movement>();
            // The ceiling sits on the Platform layer, and its underside is at y 2.5: a box 1 high
            // centred at 3.
            var ceiling = new GameObject("Ceiling") { layer = LayerMask.NameToLayer("Platform") };
            ceiling.transform.position = new Vector3(0f, 3f, 0f);
            ceiling.AddComponent<BoxCollider2D>().size = new Vector2(8f, 1f);
            try
            {
                // Held into the ceiling, the jump stops under it; let go, the player falls.
                buttons[0].OnPointerDown(Pointer(2, 0f, 0f));
                EngineLoop.Run(0.5f);
                // Half a second of holding jump reaches the ceiling, where the upward velocity is
                // zeroed.
                Assert.Equal(0f, movement.CurrentVelocity.y);
                buttons[0].OnPointerUp(Pointer(2, 0f, 0f));
                EngineLoop.Run(0.2f);
                Assert.True(movement.CurrentVelocity.y < 0f);

                // Held right, a tapped dash goes forward at the dash's speed (not a back-dash's 20); after it the player falls.
                stick.OnPointerDown(Pointer(1, 70f, 10f));
                EngineLoop.Run(0.1f);
                buttons[1].OnPointerDown(Pointer(3, 0f, 0f));
                buttons[1].OnPointerUp(Pointer(3, 0f, 0f));
                EngineLoop.Tick();
                // The first tick after the tap already moves at 30 to the right, with the player
                // facing 1.
                Assert.Equal((30f, 1), (movement.CurrentVelocity.x, movement.FacingDirection));
                EngineLoop.Run(0.5f);
                Assert.True(movement.CurrentVelocity.y < 0f);
            }
            finally
            {
                Leave();
            }
        }

        [Fact]
        public void AKeyboardJumpHeldBesideTheTouchControlsJumpsToFullHeight()
        {
            var player = PlayerWithTouchControls(out _, out _, "JumpButton");
            // An existing keyboard is reused or one is added, so InputState.Change has a device to
            // press.
            var keyboard = Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
            // The player input's jump action, as the scene hands it to the manager.
            var jump = new InputAction("Jump", binding: "<Keyboard>/space");
            // Both performed and canceled go to the manager, so it sees the press as well as the
            // release.
            jump.performed += POBInputManager.Instance.OnJumpInput;
            jump.canceled += POBInputManager.Instance.OnJumpInput;
            jump.Enable();
            try
            {
                InputState.Change(keyboard[Key.Space], 1f);
                var top = 0f;
                // The rise is followed over 90 ticks, keeping the highest y.
                for (var i = 0; i < 90; i++, EngineLoop.Tick())
                    top = Mathf.Max(top, player.transform.position.y);
                // 15 up against a gravity of 9.81: 11.5.
                Assert.True(top > 11f, $"{top}");
            }
            finally
            {
                // The key is released before the action is disabled, so the next test does not
                // start with space held.
                InputState.Change(keyboard[Key.Space], 0f);
                jump.Disable();
                Leave();
            }
        }

        [Fact]
        public void ASavedLayoutComesBackNormalisedAndReachesALiveStick()
        {
            var previous = System.Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            // A fresh folder for each run keeps layouts saved by earlier runs out of this one.
            var folder = Path.Combine(Path.GetTempPath(), "layout-test-" + System.Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            System.Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            try
            {
                EngineLoop.Reset();
                var stick = Stick();
                // A dead zone of 0.9 and a scale of 5 are past their limits, and loading returns
                // them clamped to MaxJoystickDeadZone and MaxControlScale.
                var config = new MobileLayoutConfig { joystickDeadZone = 0.9f, joystickFloating = false, profileName = "Left hand" };
                config.joystick.scale = 5f;
                MobileLayoutPersistence.SaveLayout(config);

                var loaded = MobileLayoutPersistence.LoadLayout();
                Assert.Equal("Left hand", loaded.profileName);
                Assert.Equal(MobileLayoutPersistence.MaxJoystickDeadZone, loaded.joystickDeadZone);
                Assert.Equal(MobileLayoutPersistence.MaxControlScale, loaded.joystick.scale);
                Assert.False(loaded.joystickFloating);
                // The stick made before the save has floating turned off, so a loaded layout
                // reaches a stick that already exists.
                Assert.False(stick.FloatingEnabled);
                // 35 out of a radius of 100 lies inside the clamped dead zone, so the input stays
                // zero.
                stick.OnPointerDown(Pointer(1, 35f, 0f));
                Assert.Equal(Vector2.zero, stick.InputValue);

                // The settings menu goes through the service: a preset and a dead zone survive a reload.
                var service = MobileLayoutService.Instance;
                service.ApplyPreset(MobileLayoutPreset.Large);
                service.SetJoystickDeadZone(0.25f);
                // Reloading from disk must keep what the service saved.
                MobileLayoutPersistence.LoadLayout();
                var settings = service.GetSettings();
                Assert.Equal(MobileLayoutPreset.Large, settings.Preset);
                // The Large preset's control scale is 1.15.
                Assert.Equal(1.15f, settings.ControlScale, 3);
                Assert.Equal(0.25f, settings.JoystickDeadZone);

                MobileLayoutPersistence.DeleteSavedLayout();
                // With the saved file gone, loading falls back to the Default profile.
                Assert.Equal("Default", MobileLayoutPersistence.LoadLayout().profileName);
            }
            finally
            {
                // The variable is restored and the folder deleted, so other tests use the normal
                // data path.
                System.Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                Directory.Delete(folder, true);
                EngineLoop.Reset();
            }
        }
    }
}
