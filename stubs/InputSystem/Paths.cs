// Stand-in for Unity's Input System package (UnityEngine.InputSystem, .Utilities, .LowLevel, .UI):
// control paths ("<Keyboard>/space") matched against the devices, their readable names, the player's
// input component, the read-only array, and InputState.Change through which code sets a control.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.InputSystem.Utilities;

namespace UnityEngine.InputSystem
{
    public static class InputControlPath
    {
        [Flags] public enum HumanReadableStringOptions { None = 0, OmitDevice = 2, UseShortNames = 4 }

        private static readonly Dictionary<string, InputDevice> templates = new Dictionary<string, InputDevice>(StringComparer.OrdinalIgnoreCase);

        private static bool Split(string path, out string layout, out string rest)
        {
            layout = rest = null;
            if (string.IsNullOrEmpty(path) || path[0] != '<') return false;
            int close = path.IndexOf('>');
            if (close < 0) return false;
            layout = path.Substring(1, close - 1);
            rest = path.Substring(close + 1).TrimStart('/');
            return true;
        }

        /// <summary>The controls of the existing devices that a path names ("&lt;Layout&gt;/control/child", "/Device/control" or
        /// "*/&lt;Button&gt;"): each part is a name, "*" (any) or "&lt;Layout&gt;" (that layout or one derived from it).</summary>
        public static List<InputControl> Match(string path)
        {
            var result = new List<InputControl>();
            // Unity's InputControlPath.Matches tests one path against one control. This instead
            // gathers every match across the added devices by walking the tree down from each
            // device.
            var parts = (path ?? "").Split('/').Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0) return result;
            void Walk(InputControl c, int i)
            {
                if (i == parts.Length) { result.Add(c); return; }
                foreach (var child in c.children) if (Fits(child, parts[i])) Walk(child, i + 1);
            }
            foreach (var d in InputSystem.devices) if (Fits(d, parts[0])) Walk(d, 1);
            return result;
        }

        /// <summary>
        /// Only names, "*" and "&lt;Layout&gt;" parts are understood. Unity's usage parts such as
        /// "{Submit}" and its display-name parts after "#" match no control here.
        /// </summary>
        private static bool Fits(InputControl c, string part) =>
            part == "*" || (part[0] == '<' && part.EndsWith(">") ? InputSystem.IsLayout(c, part.Substring(1, part.Length - 2)) : string.Equals(c.name, part, StringComparison.OrdinalIgnoreCase));

        public static string PathOf(InputControl control)
        {
            var parts = new List<string>();
            for (var c = control; c != null && c != control.device; c = c.parent) parts.Insert(0, c.name);
            return "<" + control.device.GetType().Name + ">/" + string.Join("/", parts);
        }

        private static InputDevice Template(string layout)
        {
            if (templates.TryGetValue(layout, out var t)) return t;
            var type = typeof(InputDevice).Assembly.GetTypes().FirstOrDefault(x => typeof(InputDevice).IsAssignableFrom(x) && string.Equals(x.Name, layout, StringComparison.OrdinalIgnoreCase) && !x.IsAbstract);
            t = type != null && type.GetConstructor(Type.EmptyTypes) != null ? (InputDevice)Activator.CreateInstance(type) : null;
            templates[layout] = t;
            return t;
        }

        /// <summary>"&lt;Keyboard&gt;/leftShift" reads "Left Shift [Keyboard]"; the device is left out with OmitDevice.</summary>
        public static string ToHumanReadableString(string path, HumanReadableStringOptions options = HumanReadableStringOptions.None, InputControl control = null)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            if (!Split(path, out string layout, out string rest)) return path;
            var device = Template(layout);
            var names = new List<string>();
            InputControl c = device;
            foreach (var part in rest.Split('/'))
            {
                if (part.Length == 0) continue;
                c = c?.TryGetChildControl(part);
                bool shortName = (options & HumanReadableStringOptions.UseShortNames) != 0 && !string.IsNullOrEmpty(c?.shortDisplayName);
                names.Add(c == null ? Keyboard.Humanize(part.Trim('{', '}')) : shortName ? c.shortDisplayName : c.displayName);
            }
            string text = string.Join("/", names);
            return (options & HumanReadableStringOptions.OmitDevice) != 0 ? text : text + " [" + (device?.displayName ?? layout) + "]";
        }
    }

    public enum PlayerNotifications { SendMessages, BroadcastMessages, InvokeUnityEvents, InvokeCSharpEvents }

    public class PlayerInput : MonoBehaviour
    {
        /// <summary>The event of one action, run at its started, performed and canceled (the "Invoke Unity Events" behaviour).</summary>
        [Serializable]
        public class ActionEvent : UnityEngine.Events.UnityEvent<InputAction.CallbackContext>
        {
            public ActionEvent() { }
            public ActionEvent(InputAction action) { actionId = action.id.ToString(); actionName = action.ToString(); }
            public string actionId { get; set; }
            public string actionName { get; set; }
        }

        [Serializable] public class ControlsChangedEvent : UnityEngine.Events.UnityEvent<PlayerInput> { }

        private ActionEvent[] m_ActionEvents = Array.Empty<ActionEvent>();
        /// <summary>
        /// Defaults to InvokeUnityEvents, where Unity's PlayerInput starts with SendMessages. The
        /// other behaviours send nothing in this stub.
        /// </summary>
        public PlayerNotifications notificationBehavior { get; set; } = PlayerNotifications.InvokeUnityEvents;
        public ReadOnlyArray<ActionEvent> actionEvents { get => m_ActionEvents; set => m_ActionEvents = value.ToArray(); }
        public ControlsChangedEvent controlsChangedEvent { get; set; } = new ControlsChangedEvent();
        [SerializeField] private InputActionAsset m_Actions;
        [SerializeField] private string m_DefaultActionMap;
        [SerializeField] private string m_DefaultControlScheme;
        private InputActionMap currentMap;
        private string controlScheme;


        public InputActionAsset actions
        {
            get => m_Actions;
            set
            {
                if (m_Actions == value) return;
                if (m_Actions != null) { m_Actions.actionTriggered -= OnActionTriggered; m_Actions.Disable(); }
                m_Actions = value;
                currentMap = null;
                if (m_Actions != null) m_Actions.actionTriggered += OnActionTriggered;
                if (isActiveAndEnabled && m_Actions != null) ActivateInput();
            }
        }

        public bool neverAutoSwitchControlSchemes { get; set; }

        /// <summary>Input from a binding of another group switches the control scheme to that group, as PlayerInput's auto-switch;
        /// then the action's event runs when the player input invokes Unity events.</summary>
        private void OnActionTriggered(InputAction.CallbackContext ctx)
        {
            // Unity switches schemes when an unpaired device is used and picks a scheme that fits
            // it. Here any triggered binding whose groups lack the current scheme switches to the
            // first group listed.
            if (!neverAutoSwitchControlSchemes && ctx.control != null && ctx.action != null)
            {
                int index = ctx.action.GetBindingIndexForControl(ctx.control);
                string groups = index >= 0 ? ctx.action.bindings[index].groups : null;
                if (!string.IsNullOrEmpty(groups))
                {
                    var list = groups.Split(InputBinding.Separator);
                    if (Array.IndexOf(list, currentControlScheme) < 0) SwitchCurrentControlScheme(list[0]);
                }
            }
            if (notificationBehavior != PlayerNotifications.InvokeUnityEvents || ctx.action == null) return;
            string id = ctx.action.id.ToString();
            foreach (var e in m_ActionEvents)
                if (e != null && (e.actionId == id || e.actionId == null && e.actionName == ctx.action.ToString())) e.Invoke(ctx);
        }

        public InputActionMap currentActionMap
        {
            get => currentMap;
            set { currentMap?.Disable(); currentMap = value; if (isActiveAndEnabled) currentMap?.Enable(); }
        }
        public string currentControlScheme => controlScheme ?? m_DefaultControlScheme;
        public bool inputIsActive => currentMap != null && currentMap.enabled;

        public TDevice GetDevice<TDevice>() where TDevice : InputDevice => InputSystem.GetDevice<TDevice>();

        public void SwitchCurrentActionMap(string mapNameOrId)
        {
            if (!isActiveAndEnabled) { Debug.LogError($"Cannot switch to actions '{mapNameOrId}'; input is not enabled"); return; }
            var map = m_Actions?.FindActionMap(mapNameOrId);
            if (map == null) { Debug.LogError($"Cannot find action map '{mapNameOrId}' in actions '{m_Actions}'"); return; }
            currentActionMap = map;
        }

        /// <summary>Sets the control scheme and reports it to controlsChangedEvent, as Unity's PlayerInput.</summary>
        public bool SwitchCurrentControlScheme(string controlScheme, params InputDevice[] devices)
        {
            // The devices argument is ignored and the result is always true. Unity's version pairs
            // the given devices with the player and can fail.
            if (this.controlScheme == controlScheme) return true;
            this.controlScheme = controlScheme;
            if (notificationBehavior == PlayerNotifications.InvokeUnityEvents) controlsChangedEvent?.Invoke(this);
            return true;
        }

        public void ActivateInput()
        {
            if (m_Actions == null) return;
            if (currentMap == null && !string.IsNullOrEmpty(m_DefaultActionMap)) currentMap = m_Actions.FindActionMap(m_DefaultActionMap);
            currentMap?.Enable();
        }

        public void DeactivateInput() => currentMap?.Disable();

        private void OnEnable()
        {
            if (m_Actions != null) { m_Actions.actionTriggered -= OnActionTriggered; m_Actions.actionTriggered += OnActionTriggered; }
            ActivateInput();
        }

        private void OnDisable()
        {
            DeactivateInput();
        }
    }
}

namespace UnityEngine.InputSystem.Utilities
{
    public readonly struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] array;
        public ReadOnlyArray(TValue[] array) { this.array = array ?? Array.Empty<TValue>(); }
        public int Count => array?.Length ?? 0;
        public TValue this[int index] => array[index];
        public TValue[] ToArray() => (TValue[])(array ?? Array.Empty<TValue>()).Clone();
        public int IndexOf(Predicate<TValue> predicate) => array == null ? -1 : Array.FindIndex(array, predicate);
        public IEnumerator<TValue> GetEnumerator() => ((IEnumerable<TValue>)(array ?? Array.Empty<TValue>())).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public static implicit operator ReadOnlyArray<TValue>(TValue[] array) => new ReadOnlyArray<TValue>(array);
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    /// <summary>Sets a control's value; the Input System's own way to feed state, used here by the start and the tests.</summary>
    public static class InputState
    {
        public static void Change<TValue>(InputControl<TValue> control, TValue value) where TValue : struct
        {
            if (control == null) throw new ArgumentNullException(nameof(control));
            control.Write(value);
        }
    }
}

namespace UnityEngine.InputSystem.UI
{
    using UnityEngine.EventSystems;

    /// <summary>Turns the UI actions into events for the selected object: move (repeated while held, after
    /// a delay), submit and cancel, as the Input System's UI module does.</summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        public InputActionReference move { get; set; }
        public InputActionReference submit { get; set; }
        public InputActionReference cancel { get; set; }
        public float moveRepeatDelay { get; set; } = 0.5f;
        public float moveRepeatRate { get; set; } = 0.1f;
        private MoveDirection lastDir = MoveDirection.None;
        private float nextMoveTime;

        /// <summary>
        /// Only move, submit and cancel are handled. Unity's module also turns pointer actions such
        /// as point, click and scroll into pointer events.
        /// </summary>
        protected override void OnEnable()
        {
            var es = EventSystem.current;
            if (es != null) es.currentInputModule = this;
            if (submit?.action != null) submit.action.performed += OnSubmit;
            if (cancel?.action != null) cancel.action.performed += OnCancel;
        }

        protected override void OnDisable()
        {
            if (submit?.action != null) submit.action.performed -= OnSubmit;
            if (cancel?.action != null) cancel.action.performed -= OnCancel;
            var es = EventSystem.current;
            if (es != null && es.currentInputModule == this) es.currentInputModule = null;
        }

        private GameObject Selected => EventSystem.current != null && EventSystem.current.sendNavigationEvents ? EventSystem.current.currentSelectedGameObject : null;
        private void OnSubmit(InputAction.CallbackContext _) { if (Selected != null) ExecuteEvents.Execute(Selected, new BaseEventData(EventSystem.current), ExecuteEvents.submitHandler); }
        private void OnCancel(InputAction.CallbackContext _) { if (Selected != null) ExecuteEvents.Execute(Selected, new BaseEventData(EventSystem.current), ExecuteEvents.cancelHandler); }

        private static MoveDirection DirectionOf(Vector2 v, float deadZone = 0.6f)
        {
            if (v.sqrMagnitude < deadZone * deadZone) return MoveDirection.None;
            return Mathf.Abs(v.x) > Mathf.Abs(v.y) ? (v.x > 0 ? MoveDirection.Right : MoveDirection.Left) : (v.y > 0 ? MoveDirection.Up : MoveDirection.Down);
        }

        protected virtual void Update()
        {
            var action = move?.action;
            Vector2 v = action != null && action.enabled ? action.ReadValue<Vector2>() : Vector2.zero;
            var dir = DirectionOf(v);
            if (dir == MoveDirection.None) { lastDir = dir; return; }
            float now = Time.unscaledTime;
            if (dir == lastDir && now < nextMoveTime) return;
            nextMoveTime = now + (dir == lastDir ? moveRepeatRate : moveRepeatDelay);
            lastDir = dir;
            if (Selected != null) ExecuteEvents.Execute(Selected, new AxisEventData(EventSystem.current) { moveVector = v, moveDir = dir }, ExecuteEvents.moveHandler);
        }
    }
}
