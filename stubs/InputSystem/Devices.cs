// Stand-in for Unity's Input System package (UnityEngine.InputSystem): the devices that the game reads
// (keyboard, mouse, gamepad) and the InputSystem's device list. No device exists until code adds one
// (InputSystem.AddDevice); values arrive only through InputState.Change.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputDeviceChange { Added, Removed, Disconnected, Reconnected, Enabled, Disabled, UsageChanged, ConfigurationChanged, SoftReset, HardReset }

    public class InputDevice : InputControl
    {
        private static int nextId = 1;
        private readonly List<InputControl> controls = new List<InputControl>();
        public int deviceId { get; internal set; }
        public bool added { get; internal set; }
        public bool enabled { get; internal set; } = true;
        internal int lastUpdateFrame = -1;
        /// <summary>Whether code set any of its controls during this frame.</summary>
        public bool wasUpdatedThisFrame => lastUpdateFrame == Time.frameCount;
        public ReadOnlyArray<InputControl> allControls => new ReadOnlyArray<InputControl>(controls.ToArray());
        public override Type valueType => typeof(byte[]);
        public override object ReadValueAsObject() => null;

        protected InputDevice()
        {
            device = this;
            name = GetType().Name;
            displayName = name;
            // Ids are handed out at construction here, so a device that is never added still has
            // one. Unity assigns the id when the device is added.
            deviceId = nextId++;
        }

        /// <summary>Called once the device's controls exist: lists them all, depth first.</summary>
        protected void Collect()
        {
            void Walk(InputControl c) { foreach (var child in c.children) { child.device = this; controls.Add(child); Walk(child); } }
            Walk(this);
        }

        public virtual void MakeCurrent() { }
    }

    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, AltGr = RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta,
        LeftWindows = LeftMeta, RightWindows = RightMeta, LeftApple = LeftMeta, RightApple = RightMeta, LeftCommand = LeftMeta, RightCommand = RightMeta,
        ContextMenu, Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, OEM1, OEM2, OEM3, OEM4, OEM5, IMESelected
    }

    public class Keyboard : InputDevice
    {
        public static Keyboard current { get; private set; }
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();
        public AnyKeyControl anyKey { get; }
        public KeyControl this[Key key] => keys.TryGetValue(key, out var k) ? k : throw new ArgumentOutOfRangeException(nameof(key));
        public ReadOnlyArray<KeyControl> allKeys => new ReadOnlyArray<KeyControl>(new List<KeyControl>(keys.Values).ToArray());

        public Keyboard()
        {
            anyKey = Add(new AnyKeyControl(), "anyKey", "Any Key");
            foreach (Key key in Enum.GetValues(typeof(Key)))
            {
                if (key == Key.None || keys.ContainsKey(key)) continue;
                string keyName = key.ToString();
                // Display names are built from the enum name here, so LeftShift becomes "Left
                // Shift" and Digit1 becomes "1". Unity takes a key's display name from the
                // system's keyboard layout.
                string controlName = keyName.StartsWith("Digit") ? keyName.Substring(5) : char.ToLowerInvariant(keyName[0]) + keyName.Substring(1);
                keys[key] = Add(new KeyControl { keyCode = key }, controlName, Humanize(keyName.StartsWith("Digit") ? keyName.Substring(5) : keyName));
            }
            Collect();
        }

        internal static string Humanize(string name)
        {
            var sb = new StringBuilder();
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1])) sb.Append(' ');
                sb.Append(i == 0 ? char.ToUpperInvariant(c) : c);
            }
            return sb.ToString();
        }

        internal bool AnyKeyDown() { foreach (var k in keys.Values) if (k.isPressed) return true; return false; }

        internal override void ChildWritten(InputControl child)
        {
            if (child is KeyControl && anyKey.isPressed != AnyKeyDown()) anyKey.Write(AnyKeyDown() ? 1f : 0f);
        }

        public KeyControl aKey => keys[Key.A];
        public KeyControl dKey => keys[Key.D];
        public KeyControl rKey => keys[Key.R];
        public KeyControl sKey => keys[Key.S];
        public KeyControl wKey => keys[Key.W];
        public KeyControl digit1Key => keys[Key.Digit1];
        public KeyControl digit2Key => keys[Key.Digit2];
        public KeyControl digit3Key => keys[Key.Digit3];
        public KeyControl digit4Key => keys[Key.Digit4];
        public KeyControl digit5Key => keys[Key.Digit5];
        public KeyControl digit6Key => keys[Key.Digit6];
        public KeyControl numpad1Key => keys[Key.Numpad1];
        public KeyControl numpad2Key => keys[Key.Numpad2];
        public KeyControl numpad3Key => keys[Key.Numpad3];
        public KeyControl numpad4Key => keys[Key.Numpad4];
        public KeyControl numpad5Key => keys[Key.Numpad5];
        public KeyControl numpad6Key => keys[Key.Numpad6];
        public KeyControl f8Key => keys[Key.F8];
        public KeyControl f9Key => keys[Key.F9];
        public KeyControl upArrowKey => keys[Key.UpArrow];
        public KeyControl downArrowKey => keys[Key.DownArrow];
        public KeyControl leftArrowKey => keys[Key.LeftArrow];
        public KeyControl rightArrowKey => keys[Key.RightArrow];

        public override void MakeCurrent() => current = this;
    }

    public class AnyKeyControl : ButtonControl { }

    public class Pointer : InputDevice
    {
        public static Pointer current { get; internal set; }
        public Vector2Control position { get; }
        public Vector2Control delta { get; }
        public ButtonControl press { get; }

        public Pointer()
        {
            position = Add(new Vector2Control(), "position", "Position");
            delta = Add(new Vector2Control(), "delta", "Delta");
            press = Add(new ButtonControl(), "press", "Press");
        }

        public override void MakeCurrent() => current = this;
    }

    public class Mouse : Pointer
    {
        public static new Mouse current { get; private set; }
        public Vector2Control scroll { get; }
        public ButtonControl leftButton { get; }
        public ButtonControl rightButton { get; }
        public ButtonControl middleButton { get; }

        public Mouse()
        {
            scroll = Add(new Vector2Control(), "scroll", "Scroll");
            leftButton = Add(new ButtonControl(), "leftButton", "Left Button", "LMB");
            rightButton = Add(new ButtonControl(), "rightButton", "Right Button", "RMB");
            middleButton = Add(new ButtonControl(), "middleButton", "Middle Button", "MMB");
            Collect();
        }

        internal override void ChildWritten(InputControl child)
        {
            if (child == leftButton) press.Write(leftButton.ReadValue());
        }

        public override void MakeCurrent() { base.MakeCurrent(); current = this; }
    }

    public class Gamepad : InputDevice
    {
        private static readonly List<Gamepad> gamepads = new List<Gamepad>();
        public static Gamepad current { get; private set; }
        public static ReadOnlyArray<Gamepad> all => new ReadOnlyArray<Gamepad>(gamepads.ToArray());

        public ButtonControl buttonSouth { get; }
        public ButtonControl buttonEast { get; }
        public ButtonControl buttonWest { get; }
        public ButtonControl buttonNorth { get; }
        public ButtonControl leftShoulder { get; }
        public ButtonControl rightShoulder { get; }
        public ButtonControl leftTrigger { get; }
        public ButtonControl rightTrigger { get; }
        public ButtonControl startButton { get; }
        public ButtonControl selectButton { get; }
        public ButtonControl leftStickButton { get; }
        public ButtonControl rightStickButton { get; }
        public StickControl leftStick { get; }
        public StickControl rightStick { get; }
        public DpadControl dpad { get; }

        /// <summary>The rumble speeds last set; nothing is felt here.</summary>
        public float lowFrequencyMotorSpeed { get; private set; }
        public float highFrequencyMotorSpeed { get; private set; }

        public Gamepad()
        {
            buttonSouth = Add(new ButtonControl(), "buttonSouth", "Button South", "A");
            buttonEast = Add(new ButtonControl(), "buttonEast", "Button East", "B");
            buttonWest = Add(new ButtonControl(), "buttonWest", "Button West", "X");
            buttonNorth = Add(new ButtonControl(), "buttonNorth", "Button North", "Y");
            leftShoulder = Add(new ButtonControl(), "leftShoulder", "Left Shoulder", "LB");
            rightShoulder = Add(new ButtonControl(), "rightShoulder", "Right Shoulder", "RB");
            leftTrigger = Add(new ButtonControl(), "leftTrigger", "Left Trigger", "LT");
            rightTrigger = Add(new ButtonControl(), "rightTrigger", "Right Trigger", "RT");
            startButton = Add(new ButtonControl(), "start", "Start");
            selectButton = Add(new ButtonControl(), "select", "Select");
            leftStickButton = Add(new ButtonControl(), "leftStickPress", "Left Stick Press", "LSB");
            rightStickButton = Add(new ButtonControl(), "rightStickPress", "Right Stick Press", "RSB");
            leftStick = Add(new StickControl(), "leftStick", "Left Stick", "LS");
            rightStick = Add(new StickControl(), "rightStick", "Right Stick", "RS");
            dpad = Add(new DpadControl(), "dpad", "D-Pad");
            Collect();
        }

        public void SetMotorSpeeds(float lowFrequency, float highFrequency) { lowFrequencyMotorSpeed = lowFrequency; highFrequencyMotorSpeed = highFrequency; }

        public override void MakeCurrent() => current = this;
        internal void Register() { if (!gamepads.Contains(this)) gamepads.Add(this); }
    }

    public static partial class InputSystem
    {
        private static readonly List<InputDevice> deviceList = new List<InputDevice>();
        public static ReadOnlyArray<InputDevice> devices => new ReadOnlyArray<InputDevice>(deviceList.ToArray());
        public static event Action<InputDevice, InputDeviceChange> onDeviceChange;

        /// <summary>Adds a device, makes it current and reports it to onDeviceChange, as when one is plugged in.</summary>
        public static TDevice AddDevice<TDevice>(string name = null) where TDevice : InputDevice, new()
        {
            var device = new TDevice();
            if (name != null) device.name = name;
            AddDevice(device);
            return device;
        }

        public static void AddDevice(InputDevice device)
        {
            // A null or already added device is ignored here, where Unity's AddDevice throws for
            // both.
            if (device == null || device.added) return;
            deviceList.Add(device);
            device.added = true;
            (device as Gamepad)?.Register();
            // In this stub a device becomes current only when it is added, and writing its
            // controls never changes that. Unity also makes a device current when it sends input.
            device.MakeCurrent();
            onDeviceChange?.Invoke(device, InputDeviceChange.Added);
        }

        public static TDevice GetDevice<TDevice>() where TDevice : InputDevice
        {
            TDevice result = null;
            foreach (var d in deviceList) if (d is TDevice t) result = t; // the most recently added, as Unity
            return result;
        }

        public static InputDevice GetDevice(string nameOrLayout)
        {
            foreach (var d in deviceList) if (string.Equals(d.name, nameOrLayout, StringComparison.OrdinalIgnoreCase) || IsLayout(d, nameOrLayout)) return d;
            return null;
        }

        /// <summary>Whether a device or control is of a layout or one derived from it (a control's layout is its type's name less "Control").</summary>
        internal static bool IsLayout(InputControl control, string layout)
        {
            for (var t = control.GetType(); t != null && t != typeof(InputControl); t = t.BaseType)
                if (string.Equals(t.Name, layout, StringComparison.OrdinalIgnoreCase) || string.Equals(t.Name, layout + "Control", StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }
}
