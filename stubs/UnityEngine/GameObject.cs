// Stand-in for Unity's engine (UnityEngine): GameObject, a named holder of components with a tag, a
// layer and an active flag; activation wakes and enables its components in Unity's order.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum SendMessageOptions { RequireReceiver = 0, DontRequireReceiver = 1 }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal string m_Tag = "Untagged";
        internal int m_Layer;
        internal SceneData m_Scene;
        private Transform m_Transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true) { foreach (var t in components) AddComponent(t); }
        internal GameObject(string name, bool register)
        {
            m_Name = name ?? "";
            m_Scene = SceneData.Active;
            s_All.Add(this);
            m_Transform = (Transform)CreateComponent(typeof(Transform));
        }

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        public Scene scene => new Scene(transform.root.gameObject.m_Scene);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy => m_ActiveSelf && !m_Destroyed && (m_Transform.m_Parent == null || m_Transform.m_Parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Any integer is stored here, whereas Unity accepts only layers 0 to 31 and reports an
        /// error for any other value.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        /// <summary>
        /// Any non-empty string is accepted as a tag, and null or empty becomes "Untagged". Unity
        /// throws for a tag that is not defined in the project, and likewise reports undefined tags
        /// in CompareTag and FindGameObjectsWithTag; here those two only compare strings, so an
        /// unknown tag just gives false or an empty array.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value; }
        public bool CompareTag(string tag) => m_Tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            if (was != activeInHierarchy) Activate(!was);
        }

        // Wakes and enables (or disables) the components of this object and of its active children.
        internal void Activate(bool on)
        {
            foreach (var c in m_Components.ToArray())
            {
                if (!Alive(c) || activeInHierarchy != on) continue;
                if (on) { c.EngineAwake(); if (Alive(c) && activeInHierarchy && c.EnabledFlag) c.EngineGoLive(); }
                else c.EngineGoDead();
            }
            foreach (var child in m_Transform.m_Children.ToArray())
                if (Alive(child) && child.gameObject.m_ActiveSelf && child.gameObject.activeInHierarchy == on) child.gameObject.Activate(on);
        }

        // ---- components ----
        internal Component CreateComponent(Type type)
        {
            var c = (Component)RuntimeHelpers.GetUninitializedObject(type);
            c.m_GameObject = this;
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            if (ctor == null) throw new MissingMethodException($"{type} has no parameterless constructor");
            m_Components.Add(c);
            try { ctor.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            return c;
        }

        internal Transform ReplaceTransform(Type type)
        {
            var old = m_Transform;
            var t = (Transform)CreateComponent(type);
            m_Components.Remove(t);
            m_Components[m_Components.IndexOf(old)] = t;
            t.TakeOver(old);
            old.m_Destroyed = true;
            m_Transform = t;
            return t;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (m_Destroyed || componentType == null) return null;
            if (componentType.IsAbstract || !typeof(Component).IsAssignableFrom(componentType))
            {
                Debug.LogError($"AddComponent asking for invalid type {componentType}");
                return null;
            }
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(m_Transform)) return null;
                var rt = ReplaceTransform(componentType);
                rt.EngineAwake();
                return rt;
            }
            if (componentType.IsDefined(typeof(DisallowMultipleComponent), true) && GetComponent(componentType) != null)
            {
                Debug.LogWarning($"Can't add component '{componentType.Name}' to {name} because such a component is already added to the game object!");
                return null;
            }
            foreach (RequireComponent r in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var req in new[] { r.m_Type0, r.m_Type1, r.m_Type2 })
                    if (req != null && GetComponent(req) == null) AddComponent(req);
            var c = CreateComponent(componentType);
            if (activeInHierarchy && Alive(c))
            {
                c.EngineAwake();
                if (Alive(c) && activeInHierarchy && c.EnabledFlag) c.EngineGoLive();
            }
            return c;
        }

        public T GetComponent<T>() { foreach (var c in m_Components) if (c is T t && Alive(c)) return t; return default; }
        public Component GetComponent(Type type) { foreach (var c in m_Components) if (type.IsInstanceOfType(c) && Alive(c)) return c; return null; }
        public Component GetComponent(string type) { foreach (var c in m_Components) if (Alive(c) && c.GetType().Name == type) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(Alive).OfType<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(m_Components.Where(Alive).OfType<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => Alive(c) && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        internal IEnumerable<Component> Descendants(bool includeInactive)
        {
            foreach (var c in m_Components.ToArray()) if (Alive(c)) yield return c;
            foreach (var child in m_Transform.m_Children.ToArray())
                if (Alive(child) && (includeInactive || child.gameObject.m_ActiveSelf)) foreach (var c in child.gameObject.Descendants(includeInactive)) yield return c;
        }
        internal IEnumerable<Component> Ancestors(bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    foreach (var c in t.gameObject.m_Components.ToArray()) if (Alive(c)) yield return c;
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => Descendants(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => Descendants(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Descendants(includeInactive).OfType<T>()); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Descendants(includeInactive).Where(type.IsInstanceOfType).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => Ancestors(includeInactive).OfType<T>().FirstOrDefault();
        public Component GetComponentInParent(Type type, bool includeInactive = false) => Ancestors(includeInactive).FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponentsInParent<T>() => GetComponentsInParent<T>(false);
        public T[] GetComponentsInParent<T>(bool includeInactive) => Ancestors(includeInactive).OfType<T>().ToArray();
        public void GetComponentsInParent<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(Ancestors(includeInactive).OfType<T>()); }

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            bool any = false;
            foreach (var c in m_Components.ToArray())
                if (c is MonoBehaviour mb && Alive(mb)) any |= mb.CallMessage(methodName, value);
            if (!any && options == SendMessageOptions.RequireReceiver) Debug.LogError($"SendMessage {methodName} has no receiver!");
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool rooted = name.StartsWith("/");
            var parts = name.Trim('/').Split('/');
            foreach (var go in s_All.ToArray())
            {
                if (!Alive(go) || !go.activeInHierarchy || go.m_Name != parts[parts.Length - 1]) continue;
                var t = go.transform; int i = parts.Length - 2;
                while (i >= 0 && t.m_Parent != null && t.m_Parent.gameObject.m_Name == parts[i]) { t = t.m_Parent; i--; }
                if (i < 0 && (!rooted || t.m_Parent == null)) return go;
            }
            return null;
        }
        public static GameObject[] FindGameObjectsWithTag(string tag) => s_All.Where(g => Alive(g) && g.activeInHierarchy && g.m_Tag == tag).ToArray();


        // ---- destruction ----
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) SetActive(false);
            DestroyTree();
            m_Transform.SetParentRaw(null);
        }

        private void DestroyTree()
        {
            foreach (var child in m_Transform.m_Children.ToArray()) child.gameObject.DestroyTree();
            foreach (var c in m_Components.ToArray()) c.DestroyNow();
            m_Destroyed = true;
            s_Dead++;
        }

        // Destroyed objects leave the list of all objects once a frame (they are skipped until then).
        private static int s_Dead;
        internal static void Compact()
        {
            if (s_Dead == 0) return;
            s_Dead = 0;
            s_All.RemoveAll(g => g.m_Destroyed);
        }
    }

}
