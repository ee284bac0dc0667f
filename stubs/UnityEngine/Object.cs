// Stand-in for Unity's engine (UnityEngine): Object, the root of the object model: names, ids,
// destruction (== null once destroyed), Instantiate (a deep copy of a GameObject's hierarchy, its
// components and their serialized fields), FindObject(s)OfType and DontDestroyOnLoad.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None = 0, InstanceID = 1 }
    public enum FindObjectsInactive { Exclude = 0, Include = 1 }

    public class MissingReferenceException : Exception
    {
        public MissingReferenceException() { }
        public MissingReferenceException(string message) : base(message) { }
    }

    public class Object
    {
        private static int s_NextId;
        private readonly int m_InstanceID = System.Threading.Interlocked.Increment(ref s_NextId);
        internal string m_Name = "";
        internal bool m_Destroyed;

        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }

        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;
        public override string ToString() => $"{name} ({GetType().FullName})";

        internal static bool Alive(Object o) => (object)o != null && !o.m_Destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b)
        {
            bool an = !Alive(a), bn = !Alive(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        // ---- destruction ----
        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            EngineLoop.QueueDestroy(obj, Time.timeAsDouble + Math.Max(0f, t));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        /// <summary>
        /// In this stub allowDestroyingAssets is ignored and every live object is destroyed.
        /// Unity's DestroyImmediate refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (!Alive(obj)) return;
            if (obj is Transform) { Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead."); return; }
            obj.DestroyNow();
        }
        internal virtual void DestroyNow() { m_Destroyed = true; }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (!Alive(go)) return;
            go.transform.root.gameObject.m_Scene = SceneData.DontDestroy;
        }

        // ---- instantiation ----
        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Instantiate((Object)original, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)Instantiate((Object)original, position, rotation, parent);
        public static Object Instantiate(Object original) => Clone(original, null, true, null, null);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false, null, null);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace, null, null);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) => Clone(original, null, true, position, rotation);
        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) => Clone(original, parent, true, position, rotation);

        private static Object Clone(Object original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation)
        {
            if (!Alive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            switch (original)
            {
                case GameObject go:
                    return CloneHierarchy(go, parent, worldStays, position, rotation, map);
                case Component c:
                    CloneHierarchy(c.gameObject, parent, worldStays, position, rotation, map);
                    return (Object)map[c];
                default:
                    var copy = (Object)RuntimeHelpers.GetUninitializedObject(original.GetType());
                    var ctor = original.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, Type.EmptyTypes)
                        ?? typeof(Object).GetConstructor(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, Type.EmptyTypes);
                    ctor.Invoke(copy, null);
                    map[original] = copy;
                    Cloner.CopyFields(original, copy, map, 0);
                    copy.m_Name = original.m_Name + "(Clone)";
                    if (copy is ScriptableObject so) so.EngineCreated();
                    return copy;
            }
        }

        private static GameObject CloneHierarchy(GameObject original, Transform parent, bool worldStays, Vector3? position, Quaternion? rotation, Dictionary<object, object> map)
        {
            var pairs = new List<(Component from, Component to)>();
            var root = CloneObjects(original, map, pairs);
            root.m_Name = original.m_Name + "(Clone)";
            foreach (var (from, to) in pairs) Cloner.CopyFields(from, to, map, 0);
            var t = root.transform; var ot = original.transform;
            Vector3 wp = ot.position; Quaternion wr = ot.rotation;
            t.SetParentRaw(parent);
            if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
            else if (parent == null || worldStays) { t.position = wp; t.rotation = wr; if (parent != null) t.localScale = Transform.Div(ot.lossyScale, parent.lossyScale); }
            root.m_ActiveSelf = original.m_ActiveSelf;
            if (root.activeInHierarchy) root.Activate(true);
            return root;
        }

        private static GameObject CloneObjects(GameObject original, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(original.m_Name, false);
            map[original] = go;
            go.m_Tag = original.m_Tag; go.m_Layer = original.m_Layer;
            go.m_ActiveSelf = false; // nothing wakes until the whole copy stands
            foreach (var c in original.m_Components)
            {
                Component copy;
                if (c is Transform ot)
                {
                    copy = ot is RectTransform ? go.ReplaceTransform(typeof(RectTransform)) : go.transform;
                    ((Transform)copy).CopyLocal(ot);
                }
                else copy = go.CreateComponent(c.GetType());
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (var child in original.transform.m_Children.ToArray())
            {
                var cc = CloneObjects(child.gameObject, map, pairs);
                cc.m_ActiveSelf = child.gameObject.m_ActiveSelf;
                cc.transform.SetParentRaw(go.transform);
            }
            return go;
        }

        // ---- finding ----
        internal static IEnumerable<Object> Live(Type type, bool includeInactive)
        {
            if (typeof(GameObject).IsAssignableFrom(type))
            {
                foreach (var go in GameObject.s_All.ToArray())
                    if (Alive(go) && (includeInactive || go.activeInHierarchy)) yield return go;
                yield break;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type) || !typeof(Component).IsAssignableFrom(type))
                foreach (var so in ScriptableObject.s_All.ToArray())
                    if (Alive(so) && type.IsInstanceOfType(so)) yield return so;
            if (typeof(ScriptableObject).IsAssignableFrom(type)) yield break;
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (!Alive(go) || (!includeInactive && !go.activeInHierarchy)) continue;
                foreach (var c in go.m_Components.ToArray())
                    if (Alive(c) && type.IsInstanceOfType(c)) yield return c;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)Live(typeof(T), false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => (T)Live(typeof(T), includeInactive).FirstOrDefault();
        public static Object FindObjectOfType(Type type) => Live(type, false).FirstOrDefault();
        public static Object FindObjectOfType(Type type, bool includeInactive) => Live(type, includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Live(typeof(T), false).Cast<T>().ToArray();
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => Live(typeof(T), includeInactive).Cast<T>().ToArray();
        public static Object[] FindObjectsOfType(Type type) => Live(type, false).ToArray();
        public static Object[] FindObjectsOfType(Type type, bool includeInactive) => Live(type, includeInactive).ToArray();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T FindFirstObjectByType<T>(FindObjectsInactive inactive) where T : Object => FindObjectOfType<T>(inactive == FindObjectsInactive.Include);
        public static Object FindFirstObjectByType(Type type) => FindObjectOfType(type);
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Sort(FindObjectsOfType<T>(), sortMode);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => Sort(FindObjectsOfType<T>(inactive == FindObjectsInactive.Include), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode) => Sort(FindObjectsOfType(type), sortMode);
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive inactive, FindObjectsSortMode sortMode) => Sort(FindObjectsOfType(type, inactive == FindObjectsInactive.Include), sortMode);
        private static T[] Sort<T>(T[] a, FindObjectsSortMode mode) where T : Object { if (mode == FindObjectsSortMode.InstanceID) Array.Sort(a, (p, q) => p.GetInstanceID().CompareTo(q.GetInstanceID())); return a; }
    }

    // Unity's copy of serialized state: public fields not [NonSerialized] and [SerializeField] fields of
    // serializable types, and on Odin's SerializedMonoBehaviour the dictionaries that Odin keeps; references
    // into the copied hierarchy point at the copies. Stand-in types of this assembly are copied field by field.
    internal static class Cloner
    {
        private static readonly Dictionary<Type, FieldInfo[]> s_Fields = new Dictionary<Type, FieldInfo[]>();
        private static readonly Assembly s_Own = typeof(Object).Assembly;

        internal static FieldInfo[] Fields(Type type)
        {
            lock (s_Fields)
            {
                if (s_Fields.TryGetValue(type, out var f)) return f;
                var list = new List<FieldInfo>();
                bool odin = typeof(Sirenix.OdinInspector.SerializedMonoBehaviour).IsAssignableFrom(type);
                for (var t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(Transform) && t != typeof(ScriptableObject); t = t.BaseType)
                {
                    bool own = t.Assembly == s_Own;
                    foreach (var fi in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (own) { if (!Cloner.NotSerialized(fi) && !typeof(Delegate).IsAssignableFrom(fi.FieldType)) list.Add(fi); continue; }
                        if (fi.IsInitOnly || Cloner.NotSerialized(fi)) continue;
                        if ((fi.IsPublic || fi.IsDefined(typeof(SerializeField), false)) && (Serializable(fi.FieldType) || odin && IsDictionary(fi.FieldType))) list.Add(fi);
                    }
                }
                return s_Fields[type] = list.ToArray();
            }
        }

        private static bool IsDictionary(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>);

        internal static bool NotSerialized(FieldInfo f) => f.IsDefined(typeof(NonSerializedAttribute), false);

        internal static bool Serializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsPointer) return false;
            if (t.IsValueType) return !t.IsGenericType || t.Assembly == s_Own;
            // This stub checks an element type with the same rule as the field. It therefore
            // accepts nested containers such as an array of arrays or a List of Lists, and copies
            // them. Unity serializes no nested container types, so Instantiate does not copy such
            // a field there.
            if (t.IsArray) return t.GetArrayRank() == 1 && Serializable(t.GetElementType());
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return Serializable(t.GetGenericArguments()[0]);
            if (t.IsAbstract || t.IsInterface) return false;
            if (t.Namespace != null && t.Namespace.StartsWith("System")) return false;
            return t.IsDefined(typeof(SerializableAttribute), false);
        }

        internal static void CopyFields(object from, object to, Dictionary<object, object> map, int depth)
        {
            foreach (var fi in Fields(from.GetType()))
                fi.SetValue(to, CloneValue(fi.GetValue(from), map, depth));
        }

        internal static object CloneValue(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                case string _: return v;
            }
            var t = v.GetType();
            if (t.IsValueType)
            {
                // The game's serializable struct arrives boxed as its own copy: its references are pointed into the clone in place.
                if (t.Assembly != s_Own && depth <= 12 && t.IsDefined(typeof(SerializableAttribute), false) && !(t.Namespace ?? "").StartsWith("System")) CopyFields(v, v, map, depth + 1);
                return v;
            }
            // Two fields that point at one instance of a serializable class end up sharing the
            // single copy made first, because the map returns that copy for every later reference.
            // Unity's serializer, outside SerializeReference, gives each field its own separate
            // copy.
            if (map.TryGetValue(v, out var seen)) return seen;
            if (t.IsArray && t.GetArrayRank() == 1)
            {
                var a = (Array)v; var c = Array.CreateInstance(t.GetElementType(), a.Length);
                map[v] = c;
                for (int i = 0; i < a.Length; i++) c.SetValue(CloneValue(a.GetValue(i), map, depth + 1), i);
                return c;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)v; var c = (IList)Activator.CreateInstance(t, l.Count);
                map[v] = c;
                foreach (var e in l) c.Add(CloneValue(e, map, depth + 1));
                return c;
            }
            if (IsDictionary(t))
            {
                var d = (IDictionary)v; var c = (IDictionary)Activator.CreateInstance(t);
                map[v] = c;
                foreach (DictionaryEntry e in d) c[CloneValue(e.Key, map, depth + 1)] = CloneValue(e.Value, map, depth + 1);
                return c;
            }
            if (depth > 12 || !t.IsDefined(typeof(SerializableAttribute), false) || (t.Namespace != null && t.Namespace.StartsWith("System")) || typeof(Delegate).IsAssignableFrom(t)) return v;
            object copy;
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { copy = ctor != null ? ctor.Invoke(null) : RuntimeHelpers.GetUninitializedObject(t); }
            catch (TargetInvocationException) { copy = RuntimeHelpers.GetUninitializedObject(t); }
            map[v] = copy;
            CopyFields(v, copy, map, depth + 1);
            return copy;
        }
    }
}
