// Stand-in for Unity's Input System package (UnityEngine.InputSystem): actions, their maps and assets,
// bindings with overrides, and the callbacks. An enabled action resolves its bindings' paths against the
// devices that exist, and runs started/performed/canceled as the Input System's default interaction does
// when a bound control changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value, Button, PassThrough }
    public enum InputActionPhase { Disabled, Waiting, Started, Performed, Canceled }

    public struct InputBinding : IEquatable<InputBinding>
    {
        public const char Separator = ';';
        public InputBinding(string path, string action = null, string groups = null, string processors = null, string interactions = null, string name = null)
        {
            this.path = path; this.action = action; this.groups = groups; this.processors = processors; this.interactions = interactions; this.name = name;
            overridePath = null; isComposite = false; isPartOfComposite = false;
            m_Id = StableId(action + "/" + path + "/" + name).ToString();
        }

        // Assets here are built by code each run; a binding's id comes from what it binds, so that saved
        // overrides find their binding again, as the ids stored in an asset do.
        internal static Guid StableId(string seed)
        {
            using var md5 = System.Security.Cryptography.MD5.Create();
            return new Guid(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(seed ?? "")));
        }

        private string m_Id;
        public Guid id { get => Guid.TryParse(m_Id, out var g) ? g : Guid.Empty; set => m_Id = value.ToString(); }
        public string name { get; set; }
        public string path { get; set; }
        public string overridePath { get; set; }
        public string effectivePath => overridePath ?? path;
        public string groups { get; set; }
        public string action { get; set; }
        public string interactions { get; set; }
        public string processors { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }

        public bool Equals(InputBinding other) => m_Id == other.m_Id && path == other.path && overridePath == other.overridePath && name == other.name;
        public override bool Equals(object obj) => obj is InputBinding b && Equals(b);
        public override int GetHashCode() => (m_Id ?? "").GetHashCode();
        public static bool operator ==(InputBinding a, InputBinding b) => a.Equals(b);
        public static bool operator !=(InputBinding a, InputBinding b) => !a.Equals(b);
        public override string ToString() => (action != null ? action + ":" : "") + effectivePath + (groups != null ? "[" + groups + "]" : "");

    }

    public class InputAction : ICloneable, IDisposable
    {
        public struct CallbackContext
        {
            internal InputAction m_Action;
            internal InputControl m_Control;
            internal InputActionPhase m_Phase;
            internal double m_Time, m_StartTime;
            public InputAction action => m_Action;
            public InputControl control => m_Control;
            public InputActionPhase phase => m_Phase;
            public bool started => m_Phase == InputActionPhase.Started;
            public bool performed => m_Phase == InputActionPhase.Performed;
            public bool canceled => m_Phase == InputActionPhase.Canceled;
            public double time => m_Time;
            public double startTime => m_StartTime;
            public double duration => m_Time - m_StartTime;
            public Type valueType => m_Action?.valueObject?.GetType();
            public object interaction => null;
            public TValue ReadValue<TValue>() where TValue : struct => m_Action != null ? m_Action.ReadValue<TValue>() : default;
            public object ReadValueAsObject() => m_Action?.valueObject;
            public override string ToString() => $"{{ action={m_Action} phase={m_Phase} time={m_Time} control={m_Control} }}";
        }

        internal readonly List<InputBinding> bindingList = new List<InputBinding>();
        internal InputActionMap map;
        private object value;
        private InputControl active;
        private double startTime;
        private int performFrame = -1;

        public InputAction(string name = null, InputActionType type = default, string binding = null, string interactions = null, string processors = null, string expectedControlType = null)
        {
            this.name = name;
            this.type = type;
            this.expectedControlType = expectedControlType;
            id = Guid.NewGuid();
            // Interactions and processors given here are only stored on the binding; nothing
            // applies them to the action's value or phases, unlike the Input System.
            if (binding != null) bindingList.Add(new InputBinding(binding, name, interactions: interactions, processors: processors));
        }

        public string name { get; }
        public Guid id { get; }
        public InputActionType type { get; }
        public string expectedControlType { get; set; }
        public InputActionMap actionMap => map;
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(bindingList.ToArray());
        public ReadOnlyArray<InputControl> controls => new ReadOnlyArray<InputControl>(Resolve().SelectMany(r => r.controls).Distinct().ToArray());
        public InputActionPhase phase { get; private set; } = InputActionPhase.Disabled;
        public bool enabled => phase != InputActionPhase.Disabled;
        public bool inProgress => phase == InputActionPhase.Started || phase == InputActionPhase.Performed;
        public bool triggered => performFrame == Time.frameCount;
        internal object valueObject => value;

        public event Action<CallbackContext> started;
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> canceled;

        public void Enable()
        {
            if (enabled) return;
            // Controls that are already actuated when the action is enabled are not read here,
            // whereas the Input System runs an initial state check for Value actions and can fire
            // started and performed at once.
            phase = InputActionPhase.Waiting;
            InputSystem.Register(this);
        }

        public void Disable()
        {
            if (!enabled) return;
            if (inProgress) Fire(InputActionPhase.Canceled, active);
            value = null; active = null;
            phase = InputActionPhase.Disabled;
            InputSystem.Unregister(this);
        }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            // Mismatched types are converted here (a float as an x-only Vector2, a Vector2 as its
            // length) or give default, where the Input System throws InvalidOperationException.
            if (value is TValue t) return t;
            if (value is float f && typeof(TValue) == typeof(Vector2)) return (TValue)(object)new Vector2(f, 0f);
            if (value is Vector2 v && typeof(TValue) == typeof(float)) return (TValue)(object)v.magnitude;
            return default;
        }

        public object ReadValueAsObject() => value;
        public void Dispose() => Disable();
        public bool IsPressed() => enabled && Magnitude() >= ButtonControl.DefaultPressPoint;
        public object Clone() { var a = new InputAction(name, type, null, null, null, expectedControlType); a.bindingList.AddRange(bindingList); return a; }
        public override string ToString() => map != null ? map.name + "/" + name : name;

        internal float Magnitude() => value switch { float f => Mathf.Abs(f), Vector2 v => v.magnitude, _ => 0f };

        // A binding's resolved controls: one path, or the parts of a composite by part name.
        internal struct Resolved
        {
            public int index;
            public string composite;
            public List<(string part, List<InputControl> controls)> parts;
            public IEnumerable<InputControl> controls => parts.SelectMany(p => p.controls);
        }

        internal List<Resolved> Resolve()
        {
            var result = new List<Resolved>();
            for (int i = 0; i < bindingList.Count; i++)
            {
                var b = bindingList[i];
                if (b.isPartOfComposite) continue;
                var r = new Resolved { index = i, parts = new List<(string, List<InputControl>)>() };
                if (b.isComposite)
                {
                    r.composite = b.path;
                    for (int j = i + 1; j < bindingList.Count && bindingList[j].isPartOfComposite; j++)
                        r.parts.Add((bindingList[j].name, InputControlPath.Match(bindingList[j].effectivePath)));
                }
                else r.parts.Add((null, InputControlPath.Match(b.effectivePath)));
                result.Add(r);
            }
            return result;
        }

        private static float Part(Resolved r, string part) =>
            r.parts.Where(p => string.Equals(p.part, part, StringComparison.OrdinalIgnoreCase)).SelectMany(p => p.controls)
                .Select(c => c.ReadValueAsObject() is float f ? f : c.EvaluateMagnitude()).DefaultIfEmpty(0f).Max();

        /// <summary>The value of one binding: its control's, or its composite's (2DVector/Dpad normalized, 1DAxis).</summary>
        private static object ValueOf(Resolved r, InputControl changed)
        {
            if (r.composite == null) return changed.ReadValueAsObject();
            string kind = r.composite.Split('(')[0];
            if (kind.Equals("1DAxis", StringComparison.OrdinalIgnoreCase) || kind.Equals("Axis", StringComparison.OrdinalIgnoreCase))
                return Part(r, "positive") - Part(r, "negative");
            if (kind.Equals("2DVector", StringComparison.OrdinalIgnoreCase) || kind.Equals("Dpad", StringComparison.OrdinalIgnoreCase))
            {
                var v = new Vector2(Part(r, "right") - Part(r, "left"), Part(r, "up") - Part(r, "down"));
                // Only mode=2 passes the vector through unchanged; every other mode, mode=1
                // included, reads the parts' analog values and only shortens vectors longer than
                // 1, while the Input System reads the parts of modes 0 and 1 as on or off and
                // leaves mode 1 unnormalized.
                return r.composite.Contains("mode=2") || v.sqrMagnitude <= 1f ? v : v.normalized;
            }
            // Other composites, such as button-with-modifier or 3DVector ones, give only the
            // changed part's own value here instead of being combined as the Input System combines
            // them.
            return changed.ReadValueAsObject();
        }

        private static float MagnitudeOf(object v) => v switch { float f => Mathf.Abs(f), Vector2 v2 => v2.magnitude, _ => 0f };

        /// <summary>A control changed: if a binding uses it, the action's value and phase follow.</summary>
        internal void ControlChanged(InputControl control)
        {
            if (!enabled) return;
            foreach (var r in Resolve())
            {
                if (!r.controls.Contains(control)) continue;
                object newValue = ValueOf(r, control);
                float magnitude = MagnitudeOf(newValue);
                // A binding that goes quiet hands the action back only if it was the one driving it.
                if (magnitude == 0f && active != null && active != control && !r.controls.Contains(active)) return;
                // The most recently changed control with any actuation takes the action over, even
                // when another bound control is actuated more, whereas the Input System's Value
                // actions follow the most actuated control.
                value = newValue;
                active = control;
                bool wasActuated = inProgress;
                switch (type)
                {
                    case InputActionType.PassThrough:
                        Fire(InputActionPhase.Performed, control);
                        phase = InputActionPhase.Waiting;
                        break;
                    case InputActionType.Button:
                        if (!wasActuated && magnitude >= ButtonControl.DefaultPressPoint)
                        {
                            startTime = Time.realtimeSinceStartup;
                            Fire(InputActionPhase.Started, control);
                            Fire(InputActionPhase.Performed, control);
                        }
                        else if (wasActuated && magnitude < ButtonControl.DefaultPressPoint * 0.75f)
                        {
                            Fire(InputActionPhase.Canceled, control);
                        }
                        break;
                    default:
                        if (magnitude > 0f)
                        {
                            if (!wasActuated) { startTime = Time.realtimeSinceStartup; Fire(InputActionPhase.Started, control); }
                            Fire(InputActionPhase.Performed, control);
                        }
                        else if (wasActuated)
                        {
                            Fire(InputActionPhase.Canceled, control);
                        }
                        break;
                }
                return;
            }
        }

        private void Fire(InputActionPhase p, InputControl control)
        {
            phase = p;
            if (p == InputActionPhase.Performed) performFrame = Time.frameCount;
            var ctx = new CallbackContext { m_Action = this, m_Control = control, m_Phase = p, m_Time = Time.realtimeSinceStartup, m_StartTime = startTime };
            var handler = p switch { InputActionPhase.Started => started, InputActionPhase.Performed => performed, _ => canceled };
            try { handler?.Invoke(ctx); }
            catch (Exception e) { Debug.LogException(e); }
            map?.asset?.RaiseActionTriggered(ctx);
            if (p == InputActionPhase.Canceled) { phase = InputActionPhase.Waiting; active = null; }
            else if (p == InputActionPhase.Performed && type == InputActionType.Button) phase = InputActionPhase.Performed;
        }

        internal void SetBinding(int index, InputBinding binding) => bindingList[index] = binding;
    }

    public sealed class InputActionMap : IEnumerable<InputAction>
    {
        internal readonly List<InputAction> actionList = new List<InputAction>();
        public InputActionMap(string name = null) { this.name = name; id = Guid.NewGuid(); }
        public string name { get; }
        public Guid id { get; }
        public InputActionAsset asset { get; internal set; }
        public ReadOnlyArray<InputAction> actions => new ReadOnlyArray<InputAction>(actionList.ToArray());
        public ReadOnlyArray<InputBinding> bindings => new ReadOnlyArray<InputBinding>(actionList.SelectMany(a => a.bindingList).ToArray());
        public bool enabled => actionList.Any(a => a.enabled);
        public void Enable() { foreach (var a in actionList) a.Enable(); }
        public void Disable() { foreach (var a in actionList) a.Disable(); }
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            var a = actionList.FirstOrDefault(x => string.Equals(x.name, actionNameOrId, StringComparison.OrdinalIgnoreCase) || x.id.ToString() == actionNameOrId);
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in map '{name}'");
            return a;
        }
        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public IEnumerator<InputAction> GetEnumerator() => actionList.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public override string ToString() => (asset != null ? asset.name + ":" : "") + name;
    }

    public class InputActionAsset : ScriptableObject, IEnumerable<InputAction>
    {
        internal readonly List<InputActionMap> maps = new List<InputActionMap>();
        public ReadOnlyArray<InputActionMap> actionMaps => new ReadOnlyArray<InputActionMap>(maps.ToArray());
        public bool enabled => maps.Any(m => m.enabled);
        internal event Action<InputAction.CallbackContext> actionTriggered;
        internal void RaiseActionTriggered(InputAction.CallbackContext ctx) => actionTriggered?.Invoke(ctx);

        public void Enable() { foreach (var m in maps) m.Enable(); }
        public void Disable() { foreach (var m in maps) m.Disable(); }

        public InputActionMap FindActionMap(string nameOrId, bool throwIfNotFound = false)
        {
            var m = maps.FirstOrDefault(x => string.Equals(x.name, nameOrId, StringComparison.OrdinalIgnoreCase) || x.id.ToString() == nameOrId);
            if (m == null && throwIfNotFound) throw new ArgumentException($"No action map '{nameOrId}' in '{name}'");
            return m;
        }

        /// <summary>Finds "action" in any map, or "map/action" in that map.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            InputAction a = null;
            int slash = actionNameOrId?.IndexOf('/') ?? -1;
            if (slash > 0) a = FindActionMap(actionNameOrId.Substring(0, slash))?.FindAction(actionNameOrId.Substring(slash + 1));
            else if (actionNameOrId != null) a = maps.Select(m => m.FindAction(actionNameOrId)).FirstOrDefault(x => x != null);
            if (a == null && throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{name}'");
            return a;
        }

        public InputAction FindAction(Guid actionId) =>
            maps.Select(m => m.FindAction(actionId.ToString())).FirstOrDefault(x => x != null);

        public InputAction this[string actionNameOrId] => FindAction(actionNameOrId, true);
        public IEnumerator<InputAction> GetEnumerator() => maps.SelectMany(m => m.actionList).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InputActionReference : ScriptableObject
    {
        private InputAction m_Action;
        public InputAction action => m_Action;
        public InputActionAsset asset => m_Action?.actionMap?.asset;
        public void Set(InputAction action) { m_Action = action; name = action?.ToString(); }
        public static InputActionReference Create(InputAction action)
        {
            var r = CreateInstance<InputActionReference>();
            r.Set(action);
            return r;
        }
        public static implicit operator InputAction(InputActionReference reference) => reference?.action;
    }

    /// <summary>Binding overrides: applying, removing, saving to and loading from JSON, and interactive rebinding.</summary>
    public static class InputActionRebindingExtensions
    {
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, string path)
        {
            var b = action.bindingList[bindingIndex];
            b.overridePath = path;
            action.SetBinding(bindingIndex, b);
        }

        /// <summary>
        /// Only the override path is taken; the interactions and processors overrides that the
        /// Input System would also apply from bindingOverride are dropped in this stub.
        /// </summary>
        public static void ApplyBindingOverride(this InputAction action, int bindingIndex, InputBinding bindingOverride) => action.ApplyBindingOverride(bindingIndex, bindingOverride.overridePath);

        public static void ApplyBindingOverride(this InputAction action, string newPath, string group = null, string path = null)
        {
            for (int i = 0; i < action.bindingList.Count; i++)
            {
                var b = action.bindingList[i];
                if (group != null && !(b.groups ?? "").Split(InputBinding.Separator).Contains(group)) continue;
                if (path != null && b.path != path) continue;
                action.ApplyBindingOverride(i, newPath);
            }
        }

        public static void RemoveBindingOverride(this InputAction action, int bindingIndex) => action.ApplyBindingOverride(bindingIndex, (string)null);

        public static void RemoveAllBindingOverrides(this InputAction action)
        {
            for (int i = 0; i < action.bindingList.Count; i++) action.RemoveBindingOverride(i);
        }

        public static void RemoveAllBindingOverrides(this InputActionAsset asset) { foreach (var a in asset) a.RemoveAllBindingOverrides(); }

        private class SavedOverride { public string action; public string id; public string path; public string interactions; public string processors; }
        private class SavedOverrides { public List<SavedOverride> bindings = new List<SavedOverride>(); }

        public static string SaveBindingOverridesAsJson(this InputAction action) => Save(new[] { action });
        public static string SaveBindingOverridesAsJson(this InputActionAsset asset) => Save(asset);

        private static string Save(IEnumerable<InputAction> actions)
        {
            var saved = new SavedOverrides();
            foreach (var a in actions)
                foreach (var b in a.bindingList.Where(b => b.overridePath != null))
                    saved.bindings.Add(new SavedOverride { action = a.ToString(), id = b.id.ToString(), path = b.overridePath });
            return JsonConvert.SerializeObject(saved);
        }

        public static void LoadBindingOverridesFromJson(this InputAction action, string json, bool removeExisting = true) => Load(new[] { action }, json, removeExisting);
        public static void LoadBindingOverridesFromJson(this InputActionAsset asset, string json, bool removeExisting = true) => Load(asset, json, removeExisting);

        private static void Load(IEnumerable<InputAction> actions, string json, bool removeExisting)
        {
            var saved = string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<SavedOverrides>(json);
            foreach (var a in actions)
            {
                if (removeExisting) a.RemoveAllBindingOverrides();
                if (saved?.bindings == null) continue;
                for (int i = 0; i < a.bindingList.Count; i++)
                {
                    var match = saved.bindings.FirstOrDefault(s => s.id == a.bindingList[i].id.ToString());
                    if (match != null) a.ApplyBindingOverride(i, match.path);
                }
            }
        }

        public static int GetBindingIndexForControl(this InputAction action, InputControl control)
        {
            for (int i = 0; i < action.bindingList.Count; i++)
                if (InputControlPath.Match(action.bindingList[i].effectivePath).Contains(control)) return i;
            return -1;
        }

        public static RebindingOperation PerformInteractiveRebinding(this InputAction action, int bindingIndex = -1) => new RebindingOperation().WithAction(action).WithTargetBinding(bindingIndex);

        /// <summary>Waits for the next button that code presses, then overrides the target binding with that control's path.</summary>
        public sealed class RebindingOperation : IDisposable
        {
            internal static readonly List<RebindingOperation> listening = new List<RebindingOperation>();
            private Action<RebindingOperation> onComplete, onCancel;
            public InputAction action { get; private set; }
            public int bindingIndex { get; private set; } = -1;
            public bool started { get; private set; }
            public bool completed { get; private set; }
            public bool canceled { get; private set; }

            public RebindingOperation WithAction(InputAction action) { this.action = action; return this; }
            public RebindingOperation WithTargetBinding(int bindingIndex) { this.bindingIndex = bindingIndex; return this; }
            public RebindingOperation OnComplete(Action<RebindingOperation> callback) { onComplete = callback; return this; }
            public RebindingOperation OnCancel(Action<RebindingOperation> callback) { onCancel = callback; return this; }

            public RebindingOperation Start()
            {
                if (action == null) throw new InvalidOperationException("Must set action to rebind");
                if (action.enabled) throw new InvalidOperationException($"Cannot rebind action '{action}' while it is enabled");
                started = true; completed = canceled = false;
                if (!listening.Contains(this)) listening.Add(this);
                return this;
            }

            public void Cancel()
            {
                if (!started) return;
                started = false; canceled = true;
                listening.Remove(this);
                onCancel?.Invoke(this);
            }

            internal void Consider(InputControl control)
            {
                // Only a pressed button other than the any-key control is accepted here; the Input
                // System also takes axes and other controls that actuate past its threshold,
                // filtered by the action's expected control type.
                if (!started || control is not ButtonControl button || !button.isPressed || control is AnyKeyControl) return;
                started = false; completed = true;
                listening.Remove(this);
                int index = bindingIndex >= 0 ? bindingIndex : 0;
                action.ApplyBindingOverride(index, InputControlPath.PathOf(control));
                onComplete?.Invoke(this);
            }

            public void Dispose() { listening.Remove(this); started = false; }
        }
    }

    public static partial class InputSystem
    {
        private static readonly List<InputAction> enabledActions = new List<InputAction>();
        internal static void Register(InputAction action) { if (!enabledActions.Contains(action)) enabledActions.Add(action); }
        internal static void Unregister(InputAction action) => enabledActions.Remove(action);

        /// <summary>A control's value changed: a waiting rebind takes it, else the enabled actions bound to it react.</summary>
        internal static void ControlChanged(InputControl control)
        {
            foreach (var op in InputActionRebindingExtensions.RebindingOperation.listening.ToArray()) op.Consider(control);
            foreach (var action in enabledActions.ToArray()) action.ControlChanged(control);
        }
    }
}
