// Stand-in for Unity's Input System package (UnityEngine.InputSystem.Controls): the controls of a
// device. A control holds the value that code (the start, a test) writes through InputState.Change;
// the enabled actions bound to it then run their callbacks.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public abstract class InputControl
    {
        internal readonly List<InputControl> children = new List<InputControl>();
        public string name { get; internal set; }
        public string displayName { get; internal set; }
        public string shortDisplayName { get; internal set; }
        public InputControl parent { get; internal set; }
        public InputDevice device { get; internal set; }
        public string layout => GetType().Name.Replace("Control", "");
        public string path => parent == null ? "/" + name : parent.path + "/" + name;
        public InputControl this[string path] => TryGetChildControl(path) ?? throw new KeyNotFoundException(path);
        public abstract Type valueType { get; }
        public abstract object ReadValueAsObject();
        /// <summary>
        /// Gives 0 here for a control with no magnitude of its own, where Unity's InputControl
        /// gives -1.
        /// </summary>
        public virtual float EvaluateMagnitude() => 0f;
        public float magnitude => EvaluateMagnitude();
        /// <summary>Actuated past the default press point (0.5), as the Input System's IsPressed extension.</summary>
        public bool IsPressed(float buttonPressPoint = 0f) => EvaluateMagnitude() >= (buttonPressPoint > 0f ? buttonPressPoint : ButtonControl.DefaultPressPoint);

        /// <summary>The child at a relative path like "leftStick/up" (case-insensitive).</summary>
        public InputControl TryGetChildControl(string path)
        {
            InputControl c = this;
            // Matches plain names only, one level per part. Unity's TryGetChildControl also takes
            // wildcards and "<Layout>" parts, which find nothing here.
            foreach (var part in path.Split('/'))
            {
                if (part.Length == 0) continue;
                InputControl next = null;
                foreach (var child in c.children)
                    if (string.Equals(child.name, part, StringComparison.OrdinalIgnoreCase)) { next = child; break; }
                if (next == null) return null;
                c = next;
            }
            return c;
        }

        internal T Add<T>(T control, string name, string displayName, string shortDisplayName = null) where T : InputControl
        {
            control.name = name;
            control.displayName = displayName;
            control.shortDisplayName = shortDisplayName;
            control.parent = this;
            control.device = device;
            children.Add(control);
            return control;
        }

        /// <summary>A child was written; composite controls (vectors, sticks, the keyboard) follow it.</summary>
        internal virtual void ChildWritten(InputControl child) { }

        /// <summary>Tells the actions, then the parent, that this control's value changed.</summary>
        internal void Notify()
        {
            if (device != null) device.lastUpdateFrame = Time.frameCount;
            InputSystem.ControlChanged(this);
            parent?.ChildWritten(this);
        }

        public override string ToString() => layout + ":" + path;
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        protected TValue current;
        public override Type valueType => typeof(TValue);
        public virtual TValue ReadValue() => current;
        public TValue value => ReadValue();
        public override object ReadValueAsObject() => ReadValue();

        internal virtual void Write(TValue value)
        {
            current = value;
            Notify();
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        public override float EvaluateMagnitude() => Mathf.Abs(ReadValue());
    }

    public class ButtonControl : AxisControl
    {
        /// <summary>
        /// The press point is fixed at 0.5 here, both for isPressed and for the press frame.
        /// Unity's button uses its own pressPoint or the project's default press point.
        /// </summary>
        public const float DefaultPressPoint = 0.5f;
        private int pressFrame = -1;
        private bool wasPressed;

        public bool isPressed => ReadValue() >= DefaultPressPoint;
        public bool wasPressedThisFrame => pressFrame == Time.frameCount;

        internal override void Write(float value)
        {
            current = value;
            bool now = value >= DefaultPressPoint;
            if (now && !wasPressed) pressFrame = Time.frameCount;
            wasPressed = now;
            Notify();
        }
    }

    public class KeyControl : ButtonControl
    {
        public Key keyCode { get; internal set; }
    }

    /// <summary>A two-axis control whose value is made of its x and y children.</summary>
    public class Vector2Control : InputControl<Vector2>
    {
        public AxisControl x { get; }
        public AxisControl y { get; }

        public Vector2Control()
        {
            x = Add(new AxisControl(), "x", "X");
            y = Add(new AxisControl(), "y", "Y");
        }

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        public override float EvaluateMagnitude() => ReadValue().magnitude;
        protected bool writing;

        internal override void Write(Vector2 value)
        {
            writing = true;
            x.Write(value.x);
            y.Write(value.y);
            WriteParts(value);
            writing = false;
            Notify();
        }

        internal virtual void WriteParts(Vector2 value) { }

        internal override void ChildWritten(InputControl child)
        {
            if (writing) return;
            writing = true;
            FollowParts(child);
            writing = false;
            Notify();
        }

        internal virtual void FollowParts(InputControl child) { }
    }

    /// <summary>A stick or d-pad: a vector with up/down/left/right buttons that follow it.</summary>
    public class StickControl : Vector2Control
    {
        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        public StickControl()
        {
            up = Add(new ButtonControl(), "up", "Up");
            down = Add(new ButtonControl(), "down", "Down");
            left = Add(new ButtonControl(), "left", "Left");
            right = Add(new ButtonControl(), "right", "Right");
        }

        internal override void WriteParts(Vector2 value)
        {
            up.Write(Mathf.Max(0f, value.y)); down.Write(Mathf.Max(0f, -value.y));
            right.Write(Mathf.Max(0f, value.x)); left.Write(Mathf.Max(0f, -value.x));
        }

        internal override void FollowParts(InputControl child)
        {
            if (child == x || child == y) WriteParts(ReadValue());
            else { x.Write(right.ReadValue() - left.ReadValue()); y.Write(up.ReadValue() - down.ReadValue()); }
        }
    }

    public class DpadControl : StickControl { }
}
