using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Path constants for input system and configuration.
    /// Includes Input Action path/device bindings and related configuration paths.
    /// </summary>
    public static class POBPath
    {
        /// <summary>
        /// Configuration paths for editor tools and resources.
        /// </summary>
        public static readonly string EditorSavePath = $@"{Application.dataPath}/Editor/SaveFile/EditorFile.es3";
        /// <summary>
        /// Not readonly, unlike EditorSavePath, so it can be reassigned at runtime.
        /// </summary>
        public static string ResourceWindowPath = $@"{Application.persistentDataPath}/Editor/ResourceWindowFile.es3";
        
        /// <summary>
        /// Input device control scheme names.
        /// </summary>
        public const string InputKeyboard = "Keyboard";
        public const string InputMouse = "Mouse";
        public const string InputGamepad = "Gamepad";
        /// <summary>
        /// Checked as a control scheme name alongside the generic ones; the asset must use these
        /// exact strings.
        /// </summary>
        public const string PS4Gamepad = "DualShock4GamepadHID";

        /// <summary>
        /// Action and modifier names used when constructing rebind paths.
        /// Use POBInputManager.currentScheme to retrieve the active device.
        /// </summary>
        public const string ActionPause = "Pause";
        /// <summary>
        /// Composite names must match the Input System's registered composite names to build rebind
        /// paths.
        /// </summary>
        public const string CompositeOneModifier = "OneModifier";
        public const string CompositeTwoModifiers = "TwoModifiers";
    }
 }
