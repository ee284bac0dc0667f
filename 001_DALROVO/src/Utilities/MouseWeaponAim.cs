using System;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DALROVO.Utilities
{
    /// <summary>Player-only horizontal weapon aim driven by the mouse pointer.</summary>
    public static class MouseWeaponAim
    {
        /// <summary>Platform capability gate.</summary>
        public static bool IsAvailable { get; private set; }

        /// <summary>Player preference for mouse aiming.</summary>
        public static bool Enabled { get; private set; }

        /// <summary>Raised when availability or preference changes.</summary>
        public static event Action Changed;

        /// <summary>
        /// Runs before the first scene loads, so static state from an earlier play session is
        /// dropped even without a domain reload; clearing Changed also detaches the old
        /// subscribers.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSession()
        {
            IsAvailable = false;
            Enabled = false;
            Changed = null;
        }

        public static void SetPreview(bool enabled)
        {
            IsAvailable = enabled;
            Enabled = false;
            Changed?.Invoke();
        }

        public static void SetEnabled(bool enabled)
        {
            Enabled = IsAvailable && enabled;
            Changed?.Invoke();
        }

        /// <summary>Admission = capability × preference × player × control × !autoPilot.</summary>
        public static bool CanAim(bool available, bool enabled, bool isPlayer, string scheme, bool autoPilot)
        {
            return available && enabled && isPlayer && !autoPilot
                && (scheme == "Keyboard" || scheme == "Mouse" || scheme == "Keyboard&Mouse");
        }

        /// <summary>2D pointer → world aim point on the actor's z plane.</summary>
        public static Vector2? GetAimPoint(Core core)
        {
            POBInputManager input = POBInputManager.Instance;
            if (!input || !core || !CanAim(IsAvailable, Enabled, core.IsPlayer, input.currentScheme, POBInputManager.HasAutoPilotFrame))
                return null;
            // Gamepad input newer than the last keyboard or mouse intent suppresses aiming, so a
            // resting pointer cannot override the stick.
            if (POBInputManager.LastGamepadInputTime > POBInputManager.LastKeyboardMouseIntentTime)
                return null;

            Camera camera = Camera.main;
            Mouse mouse = Mouse.current;
            if (!camera || mouse == null || !Application.isFocused)
                return null;

            Vector2 point = mouse.position.ReadValue();
            if (!camera.pixelRect.Contains(point))
                return null;
            // The plane faces along z through the actor, so the hit lies at the actor's depth;
            // Raycast fails for rays parallel to or pointing away from it.
            Plane plane = new Plane(Vector3.forward, core.transform.position);
            Ray ray = camera.ScreenPointToRay(point);
            if (!plane.Raycast(ray, out float distance))
                return null;
            return ray.GetPoint(distance);
        }

        /// <summary>
        /// Angle from origin to point, offset by the authored local direction's angle
        /// mirrored by facing. Fails when the point is too close to the origin.
        /// </summary>
        public static bool TryResolveAngle(Vector2 origin, Vector2 point, Vector2 localDirection, out float angle, out int facing)
        {
            Vector2 delta = point - origin;
            angle = 0f;
            // Facing is set before the distance check, so it is valid even on failure; x of zero
            // counts as right.
            facing = delta.x >= 0f ? 1 : -1;
            // Points within 0.1 units of the origin give no stable angle.
            if (delta.sqrMagnitude <= 0.01f)
                return false;
            // Example: delta (-1, 1) gives 135 degrees, and facing -1 subtracts the local
            // direction's angle instead of adding it.
            angle = Mathf.Atan2(delta.y, delta.x) * 57.29578f
                + VectorUtilities.AngleFromVector2(localDirection, 0) * facing;
            return true;
        }
    }
}
