/*
 * Defines the settings and input contracts for mobile touch controls, and two static resolvers
 * through which other code reaches whichever implementation is present. The layout resolver
 * forwards each call to one registered service; with none registered, its getters return fixed
 * defaults and its setters do nothing, so callers need no null checks. The input resolver prefers
 * an explicitly registered controller and otherwise searches known types by reflection for a
 * static Instance each time Current is read. It also tracks the latest touch timestamp, which only
 * moves forward and is cleared when the subsystem is registered.
 */
using UnityEngine;

namespace DALROVO
{
    public enum MobileLayoutPreset
    {
        Default = 0,
        Compact = 1,
        Large = 2,
        OneHandedRight = 3,
        OneHandedLeft = 4
    }

    /// <summary>
    /// Immutable copy of layout settings, so holders cannot alter a service's state through it.
    /// </summary>
    public readonly struct MobileLayoutSettingsSnapshot
    {
        /// <summary>
        /// Built on each access: scale 1, opacity 1, Default preset, haptics on, floating joystick,
        /// juice not reduced, dead zone 0.1, ghost alpha 0.35, mirroring off. The resolver's
        /// per-value fallbacks repeat these numbers, so a change here must be made there as well.
        /// </summary>
        public static MobileLayoutSettingsSnapshot Default =>
            new(1f, 1f, MobileLayoutPreset.Default, true, true, false, 0.1f, 0.35f, false);

        public MobileLayoutSettingsSnapshot(
            float controlScale,
            float controlOpacity,
            MobileLayoutPreset preset,
            bool hapticsEnabled,
            bool joystickFloating,
            bool reduceJuice,
            float joystickDeadZone,
            float homeGhostAlpha,
            bool mirrorLayout)
        {
            ControlScale = controlScale;
            ControlOpacity = controlOpacity;
            Preset = preset;
            HapticsEnabled = hapticsEnabled;
            JoystickFloating = joystickFloating;
            ReduceJuice = reduceJuice;
            JoystickDeadZone = joystickDeadZone;
            HomeGhostAlpha = homeGhostAlpha;
            MirrorLayout = mirrorLayout;
        }

        public readonly float ControlScale;
        public readonly float ControlOpacity;
        public readonly MobileLayoutPreset Preset;
        public readonly bool HapticsEnabled;
        public readonly bool JoystickFloating;
        public readonly bool ReduceJuice;
        public readonly float JoystickDeadZone;
        public readonly float HomeGhostAlpha;
        public readonly bool MirrorLayout;
    }

    public interface IMobileLayoutService
    {
        MobileLayoutSettingsSnapshot GetSettings();
        void ApplyControlScale(float scale);
        void ApplyControlOpacity(float opacity);
        void ApplyPreset(MobileLayoutPreset preset);
        void ResetToDefault();
        void SetHaptics(bool enabled);
        void TriggerHaptic(float strength, float duration);
        void StopHaptics();
        bool GetJoystickFloating();
        void SetJoystickFloating(bool floating);
        bool GetReduceJuice();
        void SetReduceJuice(bool enabled);
        float GetJoystickDeadZone();
        void SetJoystickDeadZone(float deadZone);
        float GetHomeGhostAlpha();
        void SetHomeGhostAlpha(float alpha);
    }

    public static class MobileLayoutServiceResolver
    {
        /// <summary>
        /// A single slot, so a second Register replaces the first service rather than adding to it.
        /// </summary>
        private static IMobileLayoutService registeredService;

        public static bool HasService => registeredService != null;

        public static MobileLayoutSettingsSnapshot GetSettings()
        {
            // With no service this yields Default, so callers always receive a usable snapshot.
            return registeredService?.GetSettings() ?? MobileLayoutSettingsSnapshot.Default;
        }

        public static void Register(IMobileLayoutService service)
        {
            // A null argument is ignored, so it cannot clear the current service; only Unregister
            // does that.
            if (service == null)
            {
                return;
            }

            registeredService = service;
        }

        public static void Unregister(IMobileLayoutService service)
        {
            // The reference check means a service unregistering late, after a newer one
            // registered, leaves the newer one in place.
            if (ReferenceEquals(registeredService, service))
            {
                registeredService = null;
            }
        }

        public static void ResetToDefault()
        {
            // Like every forwarding method below, this does nothing when no service is registered.
            registeredService?.ResetToDefault();
        }

        public static void SetHaptics(bool enabled)
        {
            registeredService?.SetHaptics(enabled);
        }

        public static void TriggerHaptic(float strength, float duration)
        {
            registeredService?.TriggerHaptic(strength, duration);
        }

        public static void StopHaptics()
        {
            registeredService?.StopHaptics();
        }

        public static void ApplyControlScale(float scale)
        {
            registeredService?.ApplyControlScale(scale);
        }

        public static void ApplyControlOpacity(float opacity)
        {
            registeredService?.ApplyControlOpacity(opacity);
        }

        public static void ApplyPreset(MobileLayoutPreset preset)
        {
            registeredService?.ApplyPreset(preset);
        }

        public static bool GetJoystickFloating()
        {
            // Falls back to true, matching JoystickFloating in the Default snapshot.
            return registeredService?.GetJoystickFloating() ?? true;
        }

        public static void SetJoystickFloating(bool floating)
        {
            registeredService?.SetJoystickFloating(floating);
        }

        public static bool GetReduceJuice()
        {
            return registeredService?.GetReduceJuice() ?? false;
        }

        public static void SetReduceJuice(bool enabled)
        {
            registeredService?.SetReduceJuice(enabled);
        }

        public static float GetJoystickDeadZone()
        {
            // Falls back to 0.1, the same dead zone as the Default snapshot.
            return registeredService?.GetJoystickDeadZone() ?? 0.1f;
        }

        public static void SetJoystickDeadZone(float deadZone)
        {
            registeredService?.SetJoystickDeadZone(deadZone);
        }

        public static float GetHomeGhostAlpha()
        {
            // Falls back to 0.35, the same ghost alpha as the Default snapshot.
            return registeredService?.GetHomeGhostAlpha() ?? 0.35f;
        }

        public static void SetHomeGhostAlpha(float alpha)
        {
            registeredService?.SetHomeGhostAlpha(alpha);
        }
    }

    public interface IMobileInputController
    {
        bool InteractHeld { get; }
        bool JumpHeld { get; }
        bool AttackHeld { get; }
        bool SecondaryAttackHeld { get; }
        bool DashHeld { get; }
        bool SkillHeld { get; }
        bool UltimateHeld { get; }
        bool IsJoystickDragging { get; }
        Vector2 MoveInput { get; }
        float Horizontal { get; }
        float Vertical { get; }
        bool UseInteractInput();
        bool UsePauseInput();
        bool UseInventoryInput();
        bool UseJumpInput();
        bool UseAttackInput();
        bool UseSecondaryAttackInput();
        bool UseDashInput();
        bool UseSkillInput();
        bool UseUltimateInput();
    }

    public static class MobileInputControllerResolver
    {
        /// <summary>
        /// Assembly-qualified names, tried in this order; the first type whose static Instance is a
        /// non-null controller is used.
        /// </summary>
        private static readonly string[] ControllerTypeNames =
        {
            "DALROVO.Mobile.MobileInputController, Game",
            "POB.Mobile.MobileInputController, POB.Runtime"
        };

        private static IMobileInputController registeredController;
        /// <summary>
        /// Starts at negative infinity so that the first reported time, whatever its value, is
        /// accepted as newer.
        /// </summary>
        private static float lastTouchInputTime = float.NegativeInfinity;

        /// <summary>
        /// No cache: while nothing is registered, each read repeats the reflection lookup, and the
        /// result may be null.
        /// </summary>
        public static IMobileInputController Current => registeredController ?? ResolveInstance();
        public static float LastTouchInputTime => lastTouchInputTime;

        /// <summary>
        /// Clears static state before the first scene loads, so nothing carries over between play
        /// sessions when statics survive.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            registeredController = null;
            lastTouchInputTime = float.NegativeInfinity;
        }

        public static void Register(IMobileInputController controller)
        {
            if (controller == null)
            {
                return;
            }

            registeredController = controller;
        }

        public static void Unregister(IMobileInputController controller)
        {
            if (ReferenceEquals(registeredController, controller))
            {
                registeredController = null;
            }
        }

        /// <summary>
        /// Keeps the largest time seen: reporting 5.0 and then 3.0 leaves 5.0, an equal time
        /// changes nothing, and NaN fails the comparison and is ignored.
        /// </summary>
        public static void NotifyTouchInput(float inputTime)
        {
            if (inputTime > lastTouchInputTime)
            {
                lastTouchInputTime = inputTime;
            }
        }

        /// <summary>
        /// Resets only the timestamp and leaves any registered controller in place.
        /// </summary>
        internal static void ResetPresentationStateForTests()
        {
            lastTouchInputTime = float.NegativeInfinity;
        }

        private static IMobileInputController ResolveInstance()
        {
            for (var i = 0; i < ControllerTypeNames.Length; i++)
            {
                // Type.GetType returns null when the type or its assembly cannot be found, and the
                // null-conditional chain then moves on to the next name.
                var type = System.Type.GetType(ControllerTypeNames[i]);
                // Requires a public static property named Instance; a value that does not
                // implement the interface becomes null through as, and the search continues.
                var instance = type?
                    .GetProperty("Instance", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)?
                    .GetValue(null) as IMobileInputController;
                if (instance != null)
                {
                    return instance;
                }
            }

            // Reached when no name resolves to an instance, so Current returns null and its
            // callers must handle that.
            return null;
        }
    }
}
