namespace DALROVO.Utilities
{
    using System;
    using UnityEngine;
    using UnityEngine.InputSystem;

    /// <summary>
    /// Resolves the horizontal direction meaning of an attack input.
    /// Attack buttons can optionally face the current mouse target.
    /// </summary>
    public static class AttackFacingResolver
    {
        private const float MouseDeadZone    = 0.1f;
        private const string KeyboardMouseScheme = "Keyboard&Mouse";

        /// <summary>
        /// Converts a raw horizontal input into the attack facing direction.
        /// An active autopilot facing override takes precedence. Returns <paramref name="xInput"/>
        /// unchanged when mouse aim is disabled. Returns <paramref name="currentFacing"/> when the cursor is near
        /// the character's own position, preventing stale or jittery aim toward the character.
        /// </summary>
        public static int Resolve(int xInput, int currentFacing, Vector3 entityPosition)
        {
            // An override flagged active but holding direction 0 falls through to mouse or raw
            // input.
            if (POBInputManager.HasAutoPilotAttackFacingOverride)
            {
                var autopilotDirection = POBInputManager.AutoPilotAttackFacingDirection;
                if (autopilotDirection != 0)
                    return autopilotDirection;
            }

            float? mouseWorldX = null;
            string controlScheme = null;
            // With no input manager the scheme stays null, so the raw input is returned unchanged.
            if (PersistentSingleton<POBInputManager>.Instance)
            {
                controlScheme = PersistentSingleton<POBInputManager>.Instance.InputSetting.currentControlScheme;
                if (SupportsMouseFacing(controlScheme))
                {
                    var cam = Camera.main;
                    var mouse = Mouse.current;
                    if (cam && mouse != null)
                    {
                        var screenPos = mouse.position.ReadValue();
                        // Uses the camera's distance to the z = 0 plane, so the cursor maps onto
                        // that plane; a perspective camera would give a different x at other
                        // depths.
                        var dist = Mathf.Abs(cam.transform.position.z);
                        mouseWorldX  = cam.ScreenToWorldPoint(new Vector3(screenPos.x, screenPos.y, dist)).x;
                    }
                }
            }

            return ResolveFromWorldMouseX(
                xInput,
                currentFacing,
                entityPosition.x,
                SettingPanel.AttackFacesMouse,
                controlScheme,
                mouseWorldX);
        }

        /// <summary>
        /// True when both the player preference <see cref="SettingPanel.AttackFacesMouse"/> is on
        /// and the active input scheme supports cursor aiming (Keyboard, Mouse or Keyboard&amp;Mouse).
        /// Use this to guard callers that should skip facing-sync side-effects when mouse aim is disabled.
        /// </summary>
        public static bool IsMouseFacingEnabled()
        {
            if (!SettingPanel.AttackFacesMouse || !PersistentSingleton<POBInputManager>.Instance)
                return false;
            return SupportsMouseFacing(PersistentSingleton<POBInputManager>.Instance.InputSetting.currentControlScheme);
        }

        /// <summary>
        /// Pure helper for mouse-facing policy, kept separate from Unity input and camera.
        /// </summary>
        public static int ResolveFromWorldMouseX(
            int xInput,
            int currentFacing,
            float entityX,
            bool attackFacesMouseEnabled,
            string controlScheme,
            float? mouseWorldX,
            float deadZone = MouseDeadZone)
        {
            // Each check falls back to the raw input: setting off, scheme without a cursor, or no
            // cursor position read.
            if (!attackFacesMouseEnabled || !SupportsMouseFacing(controlScheme) || !mouseWorldX.HasValue)
                return xInput;

            var dx = mouseWorldX.Value - entityX;
            // Example with the default 0.1: entity at 2.0 and cursor at 2.05 keeps the current
            // facing; cursor at 1.8 gives -1.
            if (Mathf.Abs(dx) <= deadZone)
                return currentFacing;
            return dx > 0f ? 1 : -1;
        }

        private static bool SupportsMouseFacing(string controlScheme)
        {
            // Names must match exactly, including case.
            return string.Equals(controlScheme, "Keyboard", StringComparison.Ordinal)
                   || string.Equals(controlScheme, "Mouse", StringComparison.Ordinal)
                   || string.Equals(controlScheme, KeyboardMouseScheme, StringComparison.Ordinal);
        }
    }
}
