// Stand-in for Unity's Addressables package (UnityEngine.AddressableAssets): loads by key, label or
// location from a catalog of assets (AddressableCatalog, empty until code fills it: the game's content
// is not here, the tests fill it), release, and asset references with their runtime keys. A missing key
// ends in a failed handle with an InvalidKeyException, as in Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.ResourceManagement.ResourceLocations;

namespace UnityEngine.AddressableAssets
{
    /// <summary>Not an Addressables type: the stand-in's catalog in place of the built content catalog. Several assets
    /// under one address or GUID are the sub-objects of one asset (as the sprites of a sheet): "key[name]" loads one
    /// of them by name, and IList&lt;T&gt; loads all of them.</summary>
    public static class AddressableCatalog
    {
        internal sealed class Entry
        {
            public string address, guid, name;
            public HashSet<string> labels;
            public Type type;
            public Func<Object> load;
            public ResourceLocationBase location;
        }

        internal static readonly List<Entry> entries = new List<Entry>();

        /// <summary>Adds an asset under its address, an optional GUID (the AssetReference's key) and labels.</summary>
        public static void Add(string address, Object asset, string guid = null, params string[] labels)
        {
            Add(address, asset != null ? asset.GetType() : typeof(Object), () => asset, guid, labels);
            entries[entries.Count - 1].name = asset != null ? asset.name : null;
        }

        /// <summary>Adds an asset made on first load (each load calls the factory once per shared operation).</summary>
        public static void Add(string address, Type type, Func<Object> load, string guid = null, params string[] labels)
        {
            var entry = new Entry { address = address, guid = guid, name = address, labels = new HashSet<string>(labels ?? Array.Empty<string>()), type = type, load = load };
            entry.location = new ResourceLocationBase(address ?? guid, address ?? guid, "Catalog", type) { Data = entry };
            entries.Add(entry);
        }

        public static void Remove(string addressOrGuid) => entries.RemoveAll(e => e.address == addressOrGuid || e.guid == addressOrGuid);

        internal static IEnumerable<Entry> Find(object key, Type type)
        {
            string k = key is IKeyEvaluator ke ? ke.RuntimeKey?.ToString() : key?.ToString();
            if (k == null) yield break;
            foreach (var e in entries)
                if ((e.address == k || e.guid == k || e.labels.Contains(k)) && (type == null || type == typeof(object) || type.IsAssignableFrom(e.type)))
                    yield return e;
        }
    }

    public interface IKeyEvaluator
    {
        object RuntimeKey { get; }
        bool RuntimeKeyIsValid();
    }

    public class InvalidKeyException : Exception
    {
        public object Key { get; }
        public Type Type { get; }
        public InvalidKeyException(object key, Type type) : base($"No Location found for Key={key}, Type={type}") { Key = key; Type = type; }
    }

    public static class Addressables
    {
        // Shared operations: one per key and type while referenced; loaded objects map back to theirs.
        private static readonly Dictionary<(string, Type), AsyncOp> shared = new Dictionary<(string, Type), AsyncOp>();
        private static readonly Dictionary<object, AsyncOp> byResult = new Dictionary<object, AsyncOp>();

        private static string KeyText(object key) => key is IKeyEvaluator ke ? ke.RuntimeKey?.ToString() : key is IResourceLocation l ? l.InternalId : key?.ToString();

        private static string Id(AddressableCatalog.Entry entry) => entry.location.InternalId + "[" + entry.name + "]";

        private static T LoadEntry<T>(AddressableCatalog.Entry entry)
        {
            var asset = entry.load();
            if (asset is T t) return t;
            if (asset is GameObject go && typeof(Component).IsAssignableFrom(typeof(T))) return go.GetComponent<T>();
            return default;
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            if (key is IResourceLocation location) return LoadAssetAsync<TObject>(location);
            string k = KeyText(key);
            // In this stub a component type can also load through a GameObject entry and return
            // the result of GetComponent. Unity's Addressables does not load components directly,
            // and such a key fails there with an InvalidKeyException.
            var entry = AddressableCatalog.Find(key, typeof(TObject)).FirstOrDefault()
                        ?? (typeof(Component).IsAssignableFrom(typeof(TObject)) ? AddressableCatalog.Find(key, typeof(GameObject)).FirstOrDefault() : null);
            int open = k != null && k.EndsWith("]") ? k.LastIndexOf('[') : -1;
            if (entry == null && open > 0)
            {
                string main = k.Substring(0, open), sub = k.Substring(open + 1, k.Length - open - 2);
                entry = AddressableCatalog.Find(main, typeof(TObject)).FirstOrDefault(e => e.name == sub);
            }
            var element = typeof(TObject).IsGenericType && typeof(TObject).GetGenericTypeDefinition() == typeof(IList<>) ? typeof(TObject).GetGenericArguments()[0] : null;
            if (entry == null && element != null)
            {
                var parts = AddressableCatalog.Find(key, element).ToList();
                if (parts.Count > 0)
                    return Shared(k + "[]", () =>
                    {
                        var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
                        foreach (var e in parts) list.Add(e.load());
                        return (TObject)list;
                    }, k);
            }
            if (entry == null) return AsyncOp<TObject>.Completed(default, new InvalidKeyException(key is IKeyEvaluator ? k : key, typeof(TObject)), k);
            return Shared(Id(entry), () => LoadEntry<TObject>(entry), k);
        }

        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(IResourceLocation location)
        {
            if (location?.Data is not AddressableCatalog.Entry entry)
                return AsyncOp<TObject>.Completed(default, new InvalidKeyException(location?.PrimaryKey, typeof(TObject)), location?.PrimaryKey);
            return Shared(Id(entry), () => LoadEntry<TObject>(entry), location.PrimaryKey);
        }

        private static AsyncOperationHandle<T> Shared<T>(string id, Func<T> load, string debugName)
        {
            if (shared.TryGetValue((id, typeof(T)), out var existing) && existing is AsyncOp<T> typed)
            {
                typed.refCount++;
                return new AsyncOperationHandle<T>(typed);
            }
            var op = new AsyncOp<T>(load, debugName);
            shared[(id, typeof(T))] = op;
            op.completed.Add(h => { if (h.op.result != null) byResult[h.op.result] = h.op; });
            op.onDestroy = () => { shared.Remove((id, typeof(T))); if (op.result != null) byResult.Remove(op.result); };
            op.Schedule();
            return new AsyncOperationHandle<T>(op);
        }

        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(object key, Action<TObject> callback, bool releaseDependenciesOnFailure = true) =>
            key is IEnumerable<IResourceLocation> locations ? LoadAssetsAsync(locations.ToList(), callback, releaseDependenciesOnFailure)
            : LoadByKey(key, callback, releaseDependenciesOnFailure);

        /// <summary>All the assets of a key or label; none at all ends in a failed handle, as in Unity.</summary>
        private static AsyncOperationHandle<IList<TObject>> LoadByKey<TObject>(object key, Action<TObject> callback, bool releaseDependenciesOnFailure)
        {
            var list = AddressableCatalog.Find(key, typeof(TObject)).ToList();
            if (list.Count == 0)
                return AsyncOp<IList<TObject>>.Completed(null, new InvalidKeyException(KeyText(key), typeof(TObject)), "LoadAssetsAsync");
            return LoadAssetsAsync(list.Select(e => (IResourceLocation)e.location).ToList(), callback, releaseDependenciesOnFailure);
        }

        /// <summary>
        /// releaseDependenciesOnFailure is never read here. In Unity, true releases everything
        /// already loaded and leaves a null Result when any location fails, while false keeps the
        /// loaded assets and puts null in place of each failed one.
        /// </summary>
        public static AsyncOperationHandle<IList<TObject>> LoadAssetsAsync<TObject>(IList<IResourceLocation> locations, Action<TObject> callback, bool releaseDependenciesOnFailure = true)
        {
            // This operation is neither shared nor entered in byResult. Passing its result list to
            // Addressables.Release(object) therefore logs the not-aware error here, whereas Unity
            // maps the results of LoadAssetsAsync back to their handle.
            var op = new AsyncOp<IList<TObject>>(() =>
            {
                var results = new List<TObject>();
                foreach (var location in locations)
                {
                    if (location?.Data is not AddressableCatalog.Entry entry) throw new InvalidKeyException(location?.PrimaryKey, typeof(TObject));
                    var asset = LoadEntry<TObject>(entry);
                    results.Add(asset);
                    callback?.Invoke(asset);
                }
                return results;
            }, "LoadAssetsAsync");
            op.Schedule();
            return new AsyncOperationHandle<IList<TObject>>(op);
        }

        /// <summary>The locations of a key or label; an unknown key gives an empty list, not a failure.</summary>
        public static AsyncOperationHandle<IList<IResourceLocation>> LoadResourceLocationsAsync(object key, Type type = null)
        {
            var list = AddressableCatalog.Find(key, type).Select(e => (IResourceLocation)e.location).ToList();
            var op = new AsyncOp<IList<IResourceLocation>>(() => list, "LoadResourceLocationsAsync");
            op.Schedule();
            return new AsyncOperationHandle<IList<IResourceLocation>>(op);
        }

        public static void Release<TObject>(TObject obj)
        {
            if (obj is AsyncOperationHandle h) { h.Release(); return; }
            if (obj == null || !byResult.TryGetValue(obj, out var op)) { Debug.LogError("Addressables.Release was called on an object that Addressables was not previously aware of.  Thus nothing is being released"); return; }
            op.Release();
        }

        public static void Release<TObject>(AsyncOperationHandle<TObject> handle) => handle.Release();
        public static void Release(AsyncOperationHandle handle) => handle.Release();
    }

    [Serializable]
    public class AssetReference : IKeyEvaluator
    {
        [SerializeField] protected string m_AssetGUID = "";
        [SerializeField] protected string m_SubObjectName;
        private AsyncOperationHandle m_Operation;

        public AssetReference() { }
        public AssetReference(string guid) { m_AssetGUID = guid ?? ""; }

        public virtual string AssetGUID => m_AssetGUID;
        public virtual string SubObjectName { get => m_SubObjectName; set => m_SubObjectName = value; }
        public virtual object RuntimeKey => string.IsNullOrEmpty(m_SubObjectName) ? m_AssetGUID : $"{m_AssetGUID}[{m_SubObjectName}]";
        public bool IsDone => m_Operation.IsDone;
        public virtual Object Asset => m_Operation.IsValid() ? m_Operation.Result as Object : null;
        public bool IsValid() => m_Operation.IsValid();

        /// <summary>A GUID key is valid when it parses as a GUID, as Unity checks it.</summary>
        public virtual bool RuntimeKeyIsValid() => Guid.TryParse(m_AssetGUID, out _);

        public virtual AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            if (m_Operation.IsValid()) throw new Exception($"Attempting to load AssetReference that has already been loaded. Handle is exposed through getter OperationHandle");
            var handle = Addressables.LoadAssetAsync<TObject>(RuntimeKey);
            m_Operation = handle;
            return handle;
        }



        public override string ToString() => "[" + m_AssetGUID + "]";
    }

    [Serializable]
    public class AssetReferenceT<TObject> : AssetReference where TObject : Object
    {
        public AssetReferenceT(string guid) : base(guid) { }
        public virtual AsyncOperationHandle<TObject> LoadAssetAsync() => LoadAssetAsync<TObject>();
        public new TObject Asset => base.Asset as TObject;
    }

    [Serializable] public class AssetReferenceGameObject : AssetReferenceT<GameObject> { public AssetReferenceGameObject(string guid) : base(guid) { } }
    [Serializable] public class AssetReferenceSprite : AssetReferenceT<Sprite> { public AssetReferenceSprite(string guid) : base(guid) { } }
}
