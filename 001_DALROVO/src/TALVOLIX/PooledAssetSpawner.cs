/*
 * Spawns pooled objects around a pivot in three ways: plain prefabs from spawnInfos, entities from
 * entitySpawnInfos (looked up by entity name or prefab name), and prefabs gated on talents the
 * player's talent inventory holds. OnEnable (when spawnOnEnable is set) and TriggerSpawn create a
 * fresh CancellationTokenSource and start all three paths without awaiting them. OnDisable cancels
 * that source and hands everything recorded in `spawned` back to the pool. After its awaits, each
 * path checks the token, and any object that finished spawning after cancellation goes back to the
 * pool instead of being recorded. Successful spawns are added to `spawned` and raise onSpawned.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using PixelCrushers.DialogueSystem;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Playables;

namespace TALVOLIX
{
    public class PooledAssetSpawner : SerializedMonoBehaviour
    {
        /// <summary>
        /// The field is static, so every spawner shares one cache of addressable prefabs, with a
        /// maximum size of 16.
        /// </summary>
        static readonly AddressablePrefabCache PrefabCache = new AddressablePrefabCache(16);

        private class AddressablePrefabCache : AddressableLRUCache<GameObject>
        {
            public AddressablePrefabCache(int maxSize) : base(maxSize) { }

            /// <summary>
            /// Casts the loaded asset to GameObject and reports false when the asset is some other
            /// type.
            /// </summary>
            protected override bool TryExtract(UnityEngine.Object raw, out GameObject typed)
            {
                typed = raw as GameObject;
                return typed != null;
            }
        }
        /// <summary>
        /// Selects how ResolvePosition computes the point that the gizmo fallback draws.
        /// </summary>
        enum PositionMode
        {
            TransformPosition,
            TransformOffset,
            CustomWorldPosition
        }

        /// <summary>
        /// Selects which part of a spawned entity is handed to a PlayableDirector;
        /// ResolveTimelineTarget does the lookup.
        /// </summary>
        enum TimelineTarget
        {
            GameObject,
            Transform,
            Animator
        }

        [Header("Spawn Settings")]
        [SerializeField] PoolType poolType = PoolType.Generic;

        [SerializeField] bool spawnOnEnable = true;

        [Header("Spawn Infos")]
        [SerializeField] List<SpawnInfo> spawnInfos = new List<SpawnInfo>();

        [Header("Entity Spawn Infos")]
        [SerializeField] List<EntitySpawnInfo> entitySpawnInfos = new List<EntitySpawnInfo>();

        /// <summary>
        /// Position is an offset from Pivot, read as local or world according to
        /// spawnInfoLocalOffset. When both names are set, EntityName takes precedence over
        /// PrefabName.
        /// </summary>
        [Serializable]
        class EntitySpawnInfo
        {
            public Vector3 Position;
            [SearchableString("GetAllEntityNames")]
            public string EntityName;
            public string PrefabName;
            public BaseEntityData EntityDataOverride;
            public bool OverrideEntityType;
            public EntityType EntityType;
            public bool AddActiveEntity;
            /// <summary>
            /// Besides applying Scale, this flag is passed on as forceInactive, so the entity is
            /// created inactive, scaled, and only then set to InitialActive.
            /// </summary>
            public bool OverrideScale;
            public List<TimelineBindingInfo> TimelineBindings = new List<TimelineBindingInfo>();
            public List<TimelineReferenceInfo> TimelineReferences = new List<TimelineReferenceInfo>();
            public bool InitialActive = true;
            public Vector3 Scale = Vector3.one;
        }

        /// <summary>
        /// Key is the object passed to SetGenericBinding; the entity part selected by Target is
        /// bound to it.
        /// </summary>
        [Serializable]
        class TimelineBindingInfo
        {
            public PlayableDirector Director;
            public UnityEngine.Object Key;
            public TimelineTarget Target = TimelineTarget.GameObject;
        }

        /// <summary>
        /// Name is turned into a PropertyName and set as an exposed reference on the director.
        /// </summary>
        [Serializable]
        class TimelineReferenceInfo
        {
            public PlayableDirector Director;
            public string Name;
            public TimelineTarget Target = TimelineTarget.GameObject;
        }

        /// <summary>
        /// An entry spawns its SpawnInfo only if the player's talent inventory contains the entry's
        /// talent.
        /// </summary>
        [Header("Talent Spawn Infos")]
        [SerializeField] List<TalentSpawnInfo> talentInfosInit = new List<TalentSpawnInfo>();

        [SerializeField] PositionMode positionMode = PositionMode.TransformPosition;

        [SerializeField] Transform pivot;

        [SerializeField] Vector3 positionOffset = Vector3.zero;

        [SerializeField] Vector3 worldPosition = Vector3.zero;

        /// <summary>
        /// Applies only to SpawnInfo prefabs; entity spawns never get the random rotation.
        /// </summary>
        [SerializeField] bool randomZRotation = false;

        /// <summary>
        /// Also decides whether entities spawn through SpawnLocalEntityAsync or
        /// SpawnWorldEntityAsync, and how the gizmos place each point.
        /// </summary>
        [SerializeField, Tooltip("SpawnInfo 偏移是否按 pivot 的本地坐标解释（默认世界坐标偏移）")]
        bool spawnInfoLocalOffset = false;

        [Header("Events")]
        [SerializeField] UnityEvent<GameObject> onSpawned;

        [Header("Gizmos")]
        [SerializeField] Color gizmoColor = new Color(0.25f, 0.8f, 1f, 0.35f);
        [SerializeField] float gizmoRadius = 0.2f;

        /// <summary>
        /// Every object this component spawned; ReturnAll empties it.
        /// </summary>
        readonly List<GameObject> spawned = new List<GameObject>();

        /// <summary>
        /// Replaced on each OnEnable and TriggerSpawn, so cancelling it stops only the spawns
        /// started from that point on.
        /// </summary>
        CancellationTokenSource cts;
        /// <summary>
        /// Passed to POBAssetsUtilities so the prefab can be chosen for each SpawnInfo.
        /// </summary>
        readonly System.Random rng = new System.Random();

        Transform Pivot => pivot ? pivot : transform;
        bool IsOffsetMode => positionMode == PositionMode.TransformOffset;
        bool IsWorldMode => positionMode == PositionMode.CustomWorldPosition;
        /// <summary>
        /// Null when there is no Player instance or it has no inventory, which turns
        /// SpawnTalentInfos into a no-op.
        /// </summary>
        static TalentInventory Inventory => Player.Instance ? Player.Instance.Inventory?.TalentInventory : null;

        /// <summary>
        /// The source must exist before the three calls, because each of them reads cts.Token. They
        /// run at the same time, not one after another.
        /// </summary>
        void OnEnable()
        {
            cts = new CancellationTokenSource();
            if (spawnOnEnable)
            {
                SpawnAsync(cts.Token);
                SpawnEntitiesAsync(cts.Token);
                SpawnTalentInfos();
            }
        }

        /// <summary>
        /// Cancelling first makes any spawn still loading return its object to the pool rather than
        /// add it after the list has been cleared.
        /// </summary>
        void OnDisable()
        {
            cts?.Cancel();
            ReturnAll();
        }

        /// <summary>
        /// Resolves to the first non-null object spawned from spawnInfos, or null if none of them
        /// produced one.
        /// </summary>
        public async UniTask<GameObject> SpawnAsync(CancellationToken token = default)
        {
            return await SpawnFromInfosAsync(token);
        }

        /// <summary>
        /// Entries missing a talent or a SpawnInfo are skipped. Each spawn is started without being
        /// awaited.
        /// </summary>
        void SpawnTalentInfos()
        {
            if (talentInfosInit == null || talentInfosInit.Count == 0) return;

            TalentInventory inventory = Inventory;
            if (inventory == null) return;

            foreach (var entry in talentInfosInit)
            {
                if (entry?.Talent == null || entry.SpawnInfo == null) continue;
                if (!inventory.ContainTalent(entry.Talent)) continue;

                SpawnSingleInfoAsync(entry.SpawnInfo, cts.Token);
            }
        }

        /// <summary>
        /// Example: pivot at (5,0,0) with no rotation and unit scale, offset (1,2,0):
        /// TransformOffset gives (6,2,0), while TransformPosition gives (5,0,0).
        /// </summary>
        Vector3 ResolvePosition()
        {
            switch (positionMode)
            {
                case PositionMode.TransformPosition:
                    return Pivot.position;
                case PositionMode.TransformOffset:
                    return Pivot.TransformPoint(positionOffset);
                case PositionMode.CustomWorldPosition:
                    return worldPosition;
                default:
                    return transform.position;
            }
        }

        /// <summary>
        /// Destroyed objects and objects AssetsManager does not track are skipped. The list is
        /// still cleared, so untracked objects are simply forgotten.
        /// </summary>
        void ReturnAll()
        {
            if (spawned.Count == 0) return;

            for (int i = 0; i < spawned.Count; i++)
            {
                GameObject go = spawned[i];
                if (!go) continue;

                if (AssetsManager.IsObjectTracked(go))
                {
                    AssetsManager.ReturnObjectToPool(go);
                }
            }

            spawned.Clear();
        }

        /// <summary>
        /// Draws one sphere and line for each spawn info and each entity info. Only when both lists
        /// are empty does it draw the single ResolvePosition point. Talent entries are not drawn.
        /// </summary>
        void OnDrawGizmosSelected()
        {
            Gizmos.color = gizmoColor;

            Transform origin = Pivot;

            bool drawn = false;

            if (spawnInfos != null && spawnInfos.Count > 0)
            {
                foreach (SpawnInfo info in spawnInfos)
                {
                    DrawSpawnInfoGizmo(origin, info.Position);
                    drawn = true;
                }
            }

            if (entitySpawnInfos != null && entitySpawnInfos.Count > 0)
            {
                foreach (EntitySpawnInfo info in entitySpawnInfos)
                {
                    DrawSpawnInfoGizmo(origin, info.Position);
                    drawn = true;
                }
            }

            if (!drawn)
            {
                Vector3 pos = ResolvePosition();
                DrawGizmoPoint(origin.position, pos);
            }
        }

        void DrawSpawnInfoGizmo(Transform origin, Vector3 offset)
        {
            // With the origin at (0,0,0), rotated 180° about y, and an offset of (1,0,0), local
            // mode gives (-1,0,0) and world mode gives (1,0,0).
            Vector3 pos = spawnInfoLocalOffset ? origin.TransformPoint(offset) : origin.position + offset;
            DrawGizmoPoint(origin.position, pos);
        }

        void DrawGizmoPoint(Vector3 origin, Vector3 pos)
        {
            Gizmos.DrawSphere(pos, gizmoRadius);
            Gizmos.DrawLine(origin, pos);
        }

        /// <summary>
        /// The infos are awaited one after another, so each prefab finishes loading and spawning
        /// before the next one starts.
        /// </summary>
        async UniTask<GameObject> SpawnFromInfosAsync(CancellationToken token)
        {
            GameObject first = null;

            foreach (SpawnInfo info in spawnInfos)
            {
                GameObject spawnedObj = await SpawnSingleInfoAsync(info, token);
                if (!first && spawnedObj)
                {
                    first = spawnedObj;
                }
            }

            return first;
        }

        async UniTask SpawnEntitiesAsync(CancellationToken token)
        {
            if (entitySpawnInfos == null || entitySpawnInfos.Count <= 0) return;
            foreach (EntitySpawnInfo info in entitySpawnInfos)
            {
                // Checked before each entry so that, once cancelled, the remaining entries are not
                // started.
                token.ThrowIfCancellationRequested();
                await SpawnSingleEntityAsync(info, token);
            }
        }

        /// <summary>
        /// After the spawn, the steps run in order: scale, data override, entity type, timeline
        /// bindings, activation, recording, and the event. Activation comes after the bindings, so
        /// the entity only becomes active once they are in place.
        /// </summary>
        async UniTask SpawnSingleEntityAsync(EntitySpawnInfo info, CancellationToken token)
        {
            if (info == null) return;

            EntityBase entity = spawnInfoLocalOffset ?
                await SpawnLocalEntityAsync(info, token, info.OverrideScale) :
                await SpawnWorldEntityAsync(info, token, info.OverrideScale);

            // An entity that arrives after cancellation goes back to the pool without being
            // reparented to it, and then the cancellation is rethrown.
            if (token.IsCancellationRequested)
            {
                if (entity)
                {
                    AssetsManager.ReturnObjectToPool(entity.gameObject, setParentToPool: false);
                }
                token.ThrowIfCancellationRequested();
            }

            if (!entity) return;

            ApplyScaleOverride(entity, info);
            entity.SetEntityDataOverride(info.EntityDataOverride);
            // 显式指定类型优先生效；否则让 entityData.DefaultType 决定
            EntityType type = info.OverrideEntityType || !entity.entityData
                ? info.EntityType
                : entity.entityData.DefaultType;
            // Example: with OverrideEntityType false and entityData present, the result is
            // DefaultType. With entityData missing, info.EntityType is used even when the flag is
            // off.
            entity.SetEntityType(type, Pivot, info.AddActiveEntity);
            
            ApplyTimelineBindings(entity, info);
            // Entities forced inactive for a scale override become active here if InitialActive is
            // true.
            entity.gameObject.SetActive(info.InitialActive);
            spawned.Add(entity.gameObject);

            onSpawned?.Invoke(entity.gameObject);
        }

        /// <summary>
        /// Leaves the prefab's own scale untouched unless OverrideScale is set.
        /// </summary>
        static void ApplyScaleOverride(EntityBase entity, EntitySpawnInfo info)
        {
            if (!info.OverrideScale)
            {
                return;
            }

            entity.transform.localScale = info.Scale;
        }

        /// <summary>
        /// Directors are gathered in a set so that each one is rebound once after all its bindings
        /// and references are applied, even when several entries share it. Entries with no
        /// director, key or name, or whose target cannot be resolved, are skipped.
        /// </summary>
        void ApplyTimelineBindings(EntityBase entity, EntitySpawnInfo info)
        {
            HashSet<PlayableDirector> touched = new HashSet<PlayableDirector>();

            if (info.TimelineBindings != null && info.TimelineBindings.Count > 0)
            {
                foreach (TimelineBindingInfo binding in info.TimelineBindings)
                {
                    if (!binding.Director || !binding.Key)
                    {
                        continue;
                    }

                    UnityEngine.Object target = ResolveTimelineTarget(entity, binding.Target);
                    if (!target)
                    {
                        continue;
                    }

                    binding.Director.SetGenericBinding(binding.Key, target);
                    touched.Add(binding.Director);
                }
            }

            if (info.TimelineReferences != null && info.TimelineReferences.Count > 0)
            {
                foreach (TimelineReferenceInfo reference in info.TimelineReferences)
                {
                    if (!reference.Director || string.IsNullOrWhiteSpace(reference.Name))
                    {
                        continue;
                    }

                    UnityEngine.Object target = ResolveTimelineTarget(entity, reference.Target);
                    if (!target)
                    {
                        continue;
                    }

                    reference.Director.SetReferenceValue(new PropertyName(reference.Name), target);
                    touched.Add(reference.Director);
                }
            }

            foreach (PlayableDirector director in touched)
            {
                if (!director)
                {
                    continue;
                }

                // Rebinds the director's graph outputs so the new bindings and references take
                // effect.
                director.RebindPlayableGraphOutputs();
            }
        }

        static UnityEngine.Object ResolveTimelineTarget(EntityBase entity, TimelineTarget target)
        {
            if (!entity)
            {
                return null;
            }

            switch (target)
            {
                case TimelineTarget.Transform:
                    return entity.transform;
                case TimelineTarget.Animator:
                    Animator animator = entity.GetComponent<Animator>();
                    // Prefers an Animator on the entity itself, then searches its children,
                    // including inactive ones.
                    return animator ? animator : entity.GetComponentInChildren<Animator>(true);
                case TimelineTarget.GameObject:
                default:
                    return entity.gameObject;
            }
        }

        async UniTask<EntityBase> SpawnLocalEntityAsync(EntitySpawnInfo info, CancellationToken token, bool forceInactive)
        {
            EntityBase prefab = await ResolveEntityPrefabAsync(info);
            token.ThrowIfCancellationRequested();

            // When forceInactive is set, the entity starts inactive whatever InitialActive says.
            bool initialActive = !forceInactive && info.InitialActive;
            return prefab
                ? AssetsManager.Spawn<EntityBase>(prefab, Pivot, info.Position, false, initialActive)
                : null;
        }

        async UniTask<EntityBase> SpawnWorldEntityAsync(EntitySpawnInfo info, CancellationToken token, bool forceInactive)
        {
            token.ThrowIfCancellationRequested();
            // The offset is added in world space, so the pivot's rotation and scale are ignored.
            Vector3 pos = Pivot.position + info.Position;

            // The forced-inactive path loads the prefab itself, so it can spawn into the Entity
            // pool with activation turned off. The name-based helpers below take no activation
            // flag.
            if (forceInactive)
            {
                EntityBase prefab = await ResolveEntityPrefabAsync(info);
                token.ThrowIfCancellationRequested();

                EntityBase entity = prefab
                    ? AssetsManager.Spawn<EntityBase>(prefab, pos, Quaternion.identity, PoolType.Entity, activateOnSpawn: false)
                    : null;

                if (token.IsCancellationRequested)
                {
                    if (entity)
                    {
                        AssetsManager.ReturnObjectToPool(entity.gameObject, setParentToPool: false);
                    }
                    token.ThrowIfCancellationRequested();
                }

                return entity;
            }

            // EntityName is tried before PrefabName; when neither is set, no entity is spawned.
            if (!string.IsNullOrWhiteSpace(info.EntityName))
            {
                EntityBase entity = await EntityUtility.SpawnFromEntityNameAsync(info.EntityName, pos);
                if (token.IsCancellationRequested)
                {
                    if (entity)
                    {
                        AssetsManager.ReturnObjectToPool(entity.gameObject, setParentToPool: false);
                    }
                    token.ThrowIfCancellationRequested();
                }
                return entity;
            }

            if (!string.IsNullOrWhiteSpace(info.PrefabName))
            {
                EntityBase entity = await EntityUtility.SpawnFromPrefabNameAsync(info.PrefabName, pos);
                if (token.IsCancellationRequested)
                {
                    if (entity)
                    {
                        AssetsManager.ReturnObjectToPool(entity.gameObject, setParentToPool: false);
                    }
                    token.ThrowIfCancellationRequested();
                }
                return entity;
            }

            return null;
        }

        /// <summary>
        /// Uses the same precedence as SpawnWorldEntityAsync: entity name first, then prefab name
        /// through EntityUtility.Cache, otherwise null.
        /// </summary>
        async UniTask<EntityBase> ResolveEntityPrefabAsync(EntitySpawnInfo info)
        {
            if (!string.IsNullOrWhiteSpace(info.EntityName))
            {
                return await EntityUtility.LoadPrefabFromEntityNameAsync(info.EntityName);
            }

            if (!string.IsNullOrWhiteSpace(info.PrefabName))
            {
                return await EntityUtility.Cache.LoadAsync(info.PrefabName);
            }

            return null;
        }

        async UniTask<GameObject> SpawnSingleInfoAsync(SpawnInfo info, CancellationToken token)
        {
            GameObject prefab = await ResolvePrefabAsync(info, token);
            token.ThrowIfCancellationRequested();
            if (!prefab) return null;

            Vector3 pos = spawnInfoLocalOffset
                ? Pivot.TransformPoint(info.Position)
                : Pivot.position + info.Position;

            // The random angle is taken from 0 to 360 degrees about z.
            Quaternion rot = randomZRotation
                ? Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(0f, 360f))
                : Quaternion.identity;

            // Pooled under the configured poolType and activated right away according to
            // InitialActive.
            GameObject go = AssetsManager.Spawn<GameObject>(prefab, pos, rot, poolType, activateOnSpawn: info.InitialActive);
            if (!go) return null;

            if (token.IsCancellationRequested)
            {
                AssetsManager.ReturnObjectToPool(go);
                token.ThrowIfCancellationRequested();
            }

            spawned.Add(go);
            onSpawned?.Invoke(go);
            return go;
        }

        /// <summary>
        /// POBAssetsUtilities chooses the prefab for this info with the shared rng, and loads
        /// addressable references through LoadAddressablePrefabAsync.
        /// </summary>
        async UniTask<GameObject> ResolvePrefabAsync(SpawnInfo info, CancellationToken token)
        {
            return await POBAssetsUtilities.ResolveSpawnInfoPrefabAsync(
                rng,
                info,
                LoadAddressablePrefabAsync,
                token);
        }

        async UniTask<GameObject> LoadAddressablePrefabAsync(UnityEngine.AddressableAssets.AssetReferenceT<GameObject> reference, CancellationToken token)
        {
            // A cancelled token ends this caller's wait; the load itself stays with the shared
            // cache.
            return await PrefabCache.LoadAsync(reference).AttachExternalCancellation(token);
        }

        /// <summary>
        /// Hands out the field's own list instance, so later AddSpawnInfo calls show up through it.
        /// </summary>
        public IReadOnlyList<SpawnInfo> GetSpawnInfos()
        {
            return spawnInfos;
        }

        /// <summary>
        /// A null argument is stored as an empty list, so the spawn loops always have a list to
        /// iterate.
        /// </summary>
        public void SetSpawnInfos(List<SpawnInfo> infos)
        {
            spawnInfos = infos ?? new List<SpawnInfo>();
        }

        public void AddSpawnInfo(SpawnInfo info)
        {
            if (spawnInfos == null) spawnInfos = new List<SpawnInfo>();
            spawnInfos.Add(info);
        }

        public IReadOnlyList<TalentSpawnInfo> GetTalentSpawnInfos()
        {
            return talentInfosInit;
        }

        public void SetTalentSpawnInfos(List<TalentSpawnInfo> infos)
        {
            talentInfosInit = infos ?? new List<TalentSpawnInfo>();
        }

        /// <summary>
        /// After this call there is at most one entry for the given talent.
        /// </summary>
        public void AddTalentSpawnInfo(TalentID talentId, SpawnInfo info)
        {
            if (talentInfosInit == null) talentInfosInit = new List<TalentSpawnInfo>();

            // Replace existing same-talent entry to keep inspector config tidy.
            RemoveTalentSpawnInfo(talentId);
            talentInfosInit.Add(new TalentSpawnInfo() { Talent = talentId, SpawnInfo = info });
        }

        public bool RemoveTalentSpawnInfo(TalentID talentId)
        {
            if (talentInfosInit == null || talentId == null) return false;

            // Talents are matched by ordinal ID comparison. Returns true when at least one entry
            // was removed, and false for a null ID or a null list.
            return talentInfosInit.RemoveAll(info =>
                info?.Talent != null &&
                string.Equals(info.Talent.ID, talentId.ID, StringComparison.Ordinal)) > 0;
        }

        public IReadOnlyList<GameObject> GetSpawnedObjects()
        {
            return spawned;
        }

        /// <summary>
        /// Cancels spawns still in flight from the previous source but keeps objects already
        /// spawned, so repeated calls keep adding to `spawned`.
        /// </summary>
        public void TriggerSpawn()
        {
            cts?.Cancel();
            cts = new CancellationTokenSource();
            SpawnAsync(cts.Token);
            SpawnEntitiesAsync(cts.Token);
            SpawnTalentInfos();
        }

        /// <summary>
        /// Uses the current token, so OnDisable or the next TriggerSpawn also cancels these spawns.
        /// </summary>
        public void TriggerTalentSpawn()
        {
            SpawnTalentInfos();
        }

        /// <summary>
        /// Does not cancel spawns still loading; any of them that finish afterwards are added to
        /// the freshly cleared list.
        /// </summary>
        public void ReturnAllSpawned()
        {
            ReturnAll();
        }
    }
}
