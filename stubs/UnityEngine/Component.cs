// Stand-in for Unity's engine (UnityEngine): Component, Behaviour, MonoBehaviour and ScriptableObject.
// A component wakes once (Awake), goes live while its object is active and it is enabled (OnEnable/
// OnDisable), and is destroyed once (OnDestroy). MonoBehaviour finds its messages by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's component classes and drives their lifecycle. GameObject code calls
    /// EngineAwake, EngineGoLive, EngineGoDead and DestroyNow, and each returns early when its
    /// state is already set, so its hook runs once per change; Guard sends any exception from a
    /// hook to Debug.LogException. MonoBehaviour overrides those hooks. It finds its script's
    /// messages through Messages, a per-type reflection cache kept under locks. It registers with
    /// EngineLoop, queues Start once, and stops its coroutines and invokes on destroy.
    /// ScriptableObject skips this path: CreateInstance adds it to s_All and calls Awake and
    /// OnEnable at once, and DestroyNow calls OnDisable and OnDestroy before removing it.
    /// </summary>
    public class Component : Object
    {
        internal GameObject m_GameObject;
        internal bool m_Awoken, m_Live;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        internal virtual bool EnabledFlag => true;
        internal void EngineAwake() { if (m_Awoken || m_Destroyed) return; m_Awoken = true; Guard(OnEngineAwake); }
        internal void EngineGoLive() { if (m_Live || m_Destroyed) return; m_Live = true; Guard(OnEngineEnable); }
        internal void EngineGoDead() { if (!m_Live) return; m_Live = false; Guard(OnEngineDisable); }
        // Hooks for the stand-in components of this assembly (physics, renderers…) and for MonoBehaviour.
        internal virtual void OnEngineAwake() { }
        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
        internal virtual void OnEngineDestroy() { }
        internal static void Guard(Action a) { try { a(); } catch (Exception e) { Debug.LogException(e); } }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            EngineGoDead();
            if (m_Awoken) Guard(OnEngineDestroy);
            m_Destroyed = true;
            m_GameObject?.m_Components.Remove(this);
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentInChildren(type, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(type, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false) => m_GameObject.GetComponentInParent(type, includeInactive);
        public T[] GetComponentsInParent<T>() => m_GameObject.GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => m_GameObject.GetComponentsInParent<T>(includeInactive);
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInParent(includeInactive, results);
        public void SendMessage(string methodName) => m_GameObject.SendMessage(methodName);
        public void SendMessage(string methodName, object value) => m_GameObject.SendMessage(methodName, value);
        public void SendMessage(string methodName, SendMessageOptions options) => m_GameObject.SendMessage(methodName, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options) => m_GameObject.SendMessage(methodName, value, options);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal override bool EnabledFlag => m_Enabled;
        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value || m_Destroyed) return;
                m_Enabled = value;
                if (value && m_Awoken && m_GameObject.activeInHierarchy) EngineGoLive();
                else if (!value) EngineGoDead();
            }
        }
        public bool isActiveAndEnabled => m_Live && !m_Destroyed;
    }

    // The messages Unity sends, looked up once per type over the type and its bases (private ones too).
    internal sealed class Messages
    {
        private static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();
        private readonly Dictionary<(string, int), MethodInfo> m_ByName = new Dictionary<(string, int), MethodInfo>();
        private readonly Type m_Type;
        public readonly MethodInfo Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy, OnApplicationQuit, OnApplicationPause, OnApplicationFocus;
        public readonly int Order;

        private Messages(Type t)
        {
            m_Type = t;
            Awake = Find("Awake", 0); OnEnable = Find("OnEnable", 0); Start = Find("Start", 0); Update = Find("Update", 0);
            FixedUpdate = Find("FixedUpdate", 0); LateUpdate = Find("LateUpdate", 0); OnDisable = Find("OnDisable", 0); OnDestroy = Find("OnDestroy", 0);
            OnApplicationQuit = Find("OnApplicationQuit", 0); OnApplicationPause = Find("OnApplicationPause", 1); OnApplicationFocus = Find("OnApplicationFocus", 1);
            Order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
        }

        public static Messages Of(Type t) { lock (s_Cache) { if (!s_Cache.TryGetValue(t, out var m)) s_Cache[t] = m = new Messages(t); return m; } }

        public MethodInfo Find(string name, int parameters)
        {
            lock (m_ByName)
            {
                if (m_ByName.TryGetValue((name, parameters), out var found)) return found;
                for (var t = m_Type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == name && !m.ContainsGenericParameters && m.GetParameters().Length == parameters);
                    if (found != null) break;
                }
                return m_ByName[(name, parameters)] = found;
            }
        }

        public static object Call(MethodInfo m, object target, params object[] args)
        {
            if (m == null) return null;
            try { return m.Invoke(target, args.Length == 0 ? null : args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal Messages m_Messages;
        internal bool m_Started, m_StartQueued, m_InLoop, m_InList;
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();
        private CancellationTokenSource m_DestroyCts;

        internal Messages Msg => m_Messages ??= Messages.Of(GetType());
        public CancellationToken destroyCancellationToken => (m_DestroyCts ??= m_Destroyed ? Cancelled() : new CancellationTokenSource()).Token;
        private static CancellationTokenSource Cancelled() { var c = new CancellationTokenSource(); c.Cancel(); return c; }

        internal override void OnEngineAwake() => Messages.Call(Msg.Awake, this);
        internal override void OnEngineEnable()
        {
            EngineLoop.Register(this);
            if (!m_Started && !m_StartQueued) { m_StartQueued = true; EngineLoop.QueueStart(this); }
            Messages.Call(Msg.OnEnable, this);
        }
        internal override void OnEngineDisable()
        {
            EngineLoop.Unregister(this);
            if (!m_GameObject.activeInHierarchy || m_GameObject.m_Destroyed) StopAllCoroutines();
            Messages.Call(Msg.OnDisable, this);
        }
        internal override void OnEngineDestroy()
        {
            StopAllCoroutines();
            EngineLoop.CancelInvokes(this, null);
            Messages.Call(Msg.OnDestroy, this);
            m_DestroyCts?.Cancel();
        }
        internal override void DestroyNow()
        {
            if (!m_Destroyed && !m_Awoken) { StopAllCoroutines(); EngineLoop.CancelInvokes(this, null); }
            base.DestroyNow();
        }

        internal void RunStart()
        {
            m_StartQueued = false;
            if (m_Started || !m_Live || m_Destroyed) return;
            m_Started = true;
            if (Messages.Call(Msg.Start, this) is IEnumerator routine) StartCoroutine(routine);
        }

        internal bool CallMessage(string name, object value)
        {
            var m = Msg.Find(name, 1);
            if (m != null) { Messages.Call(m, this, value); return true; }
            m = Msg.Find(name, 0);
            if (m == null) return false;
            var r = Messages.Call(m, this);
            if (r is IEnumerator e && m_GameObject.activeInHierarchy) StartCoroutine(e);
            return true;
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{name}' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            m_Coroutines.Add(co);
            EngineLoop.AddCoroutine(co);
            co.Advance();
            return co;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = value != null ? Msg.Find(methodName, 1) : null;
            var r = m != null ? Messages.Call(m, this, value) : Messages.Call(Msg.Find(methodName, 0), this);
            return r is IEnumerator e ? StartCoroutine(e) : null;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.m_Owner == this) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (var c in m_Coroutines.ToArray()) if (c.m_Root == routine) c.Stop(); }
        public void StopCoroutine(string methodName) { foreach (var c in m_Coroutines.ToArray()) if (c.m_MethodName == methodName) c.Stop(); }
        public void StopAllCoroutines() { foreach (var c in m_Coroutines.ToArray()) c.Stop(); }

        // ---- invokes ----
        public void Invoke(string methodName, float time) => EngineLoop.AddInvoke(this, methodName, time, -1f);
        public bool IsInvoking() => EngineLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => EngineLoop.IsInvoking(this, methodName);
    }

    public class ScriptableObject : Object
    {
        internal static readonly List<ScriptableObject> s_All = new List<ScriptableObject>();

        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            if (type == null || type.IsAbstract || !typeof(ScriptableObject).IsAssignableFrom(type)) return null;
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            so.EngineCreated();
            return so;
        }

        internal void EngineCreated()
        {
            s_All.Add(this);
            var m = Messages.Of(GetType());
            Messages.Call(m.Awake, this);
            Messages.Call(m.OnEnable, this);
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            var m = Messages.Of(GetType());
            Messages.Call(m.OnDisable, this);
            Messages.Call(m.OnDestroy, this);
            m_Destroyed = true;
            s_All.Remove(this);
        }

    }
}
