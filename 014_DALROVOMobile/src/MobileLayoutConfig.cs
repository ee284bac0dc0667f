/*
 * Serializable data for one mobile layout profile. It holds the placement, scale and opacity of
 * each button and the joystick, along with global touch options.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DALROVO.Mobile
{
    [System.Serializable]
    public class MobileLayoutConfig
    {
        public long lastModified;
        public int layoutVersion;
        public string profileName = "Default";
        
        /// <summary>
        /// Entries are matched to controls by buttonID when applied, and entries that are null or
        /// have ID None are skipped.
        /// </summary>
        public List<ButtonLayoutData> buttons = new List<ButtonLayoutData>();
        public JoystickLayoutData joystick = new JoystickLayoutData();
        
        public bool hapticsEnabled = true;
        public bool reduceJuice = false;
        public bool joystickFloating = true;
        public float joystickDeadZone = 0.1f;
        public float homeGhostAlpha = 0.35f;
        
        /// <summary>
        /// When true, each control's x position is flipped to 1 minus x.
        /// </summary>
        public bool mirrorLayout = false;
    }

    [System.Serializable]
    public class ButtonLayoutData
    {
        public MobileButtonID buttonID;
        /// <summary>
        /// Each axis is a fraction of the parent rect and is clamped to 0..1 when applied.
        /// </summary>
        public Vector2 normalizedPosition;
        /// <summary>
        /// Values below 0.25 are raised to 0.25 when applied.
        /// </summary>
        public float scale = 1.0f;
        public float opacity = 1.0f;
    }

    [System.Serializable]
    public class JoystickLayoutData
    {
        public Vector2 normalizedPosition;
        public float scale = 1.0f;
        public float opacity = 1.0f;
    }
}
