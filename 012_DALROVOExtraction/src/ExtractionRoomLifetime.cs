/*
 * Owns the temporary objects spawned into an Extraction base room for one active raid and clears
 * them when the room is prepared again, disabled or destroyed. Room activation attaches this
 * component to base rooms and calls Prepare. Prepare closes the previous session, restores the
 * room's authored children to their first recorded active state, and opens a new session only if a
 * raid is active. Owned objects are either plain transients, destroyed on cleanup, or pooled
 * instances, returned to their pool. A generation counter bumped on every prepare and close lets
 * callers reject work started under an earlier session.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO;
using DALROVO.AssetsSystem;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>房间级临时对象（场景内缓存在结束后随房间清空）。</summary>
    public sealed class ExtractionRoomLifetime : MonoBehaviour
    {
        /// <summary>
        /// False marks a transient created here and true a pooled instance claimed through
        /// TryOwnPooled; the flag picks destroy or pool return at cleanup.
        /// </summary>
        private readonly Dictionary<GameObject, bool> ownedObjects = new();
        private readonly Dictionary<string, GameObject> spawnKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Objects taken out of ownership on close, waiting to be destroyed or returned to their
        /// pool.
        /// </summary>
        private readonly List<KeyValuePair<GameObject, bool>> retiredObjects = new();
        /// <summary>
        /// The activeSelf of every descendant, inactive ones included, recorded on the first
        /// Prepare; the root itself is excluded.
        /// </summary>
        private readonly List<(GameObject Target, bool Active)> authoredObjects = new();
        private ExtractionRuntimeService service;
        private string raidId;
        private int generation;
        private bool open;
        private bool authoredCaptured;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            POBSceneManager.OnPrepareRoomActivation -= PrepareRoom;
            POBSceneManager.OnPrepareRoomActivation += PrepareRoom;
        }

        private static void PrepareRoom(Room room)
        {
            if (!room || !room.RoomConfig || room.RoomConfig.RoomType != RoomType.ExtractionBase)
            {
                return;
            }
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService currentService))
            {
                return;
            }

            ExtractionRoomLifetime lifetime = room.GetComponent<ExtractionRoomLifetime>();
            if (!lifetime)
            {
                lifetime = room.gameObject.AddComponent<ExtractionRoomLifetime>();
            }

            lifetime.Prepare(currentService);
        }

        internal void Prepare(ExtractionRuntimeService currentService)
        {
            // Closing first retires every object from the previous session before the authored
            // state is restored.
            Close();
            if (!authoredCaptured)
            {
                foreach (Transform child in GetComponentsInChildren<Transform>(true))
                {
                    if (child != transform)
                    {
                        authoredObjects.Add((child.gameObject, child.gameObject.activeSelf));
                    }
                }
                authoredCaptured = true;
            }
            else
            {
                // Later prepares undo changes to authored children made during the previous
                // session, skipping any that were destroyed.
                foreach ((GameObject target, bool active) in authoredObjects)
                {
                    if (target)
                    {
                        target.SetActive(active);
                    }
                }
            }

            service = currentService;
            // The session is open only with a service that reports an active raid id; raidId is
            // kept for the checks in IsCurrent.
            open = service != null && service.TryGetActiveRaidId(out raidId);
            generation++;
            // The pool hook is detached, then reattached only for an open session, so it is never
            // added twice.
            AssetsManager.ObjectReturnedToPool -= HandleReturnedToPool;
            if (open)
            {
                AssetsManager.ObjectReturnedToPool += HandleReturnedToPool;
            }
        }

        internal static ExtractionRoomLifetime Find(Transform root)
        {
            return root != null ? root.GetComponentInParent<ExtractionRoomLifetime>() : null;
        }

        internal int Generation => generation;

        /// <summary>
        /// A ticket is a Generation value read earlier. It stays current only while no prepare or
        /// close has happened since, the room is active in the hierarchy, and the same service
        /// instance still reports the same raid id. For example, ticket 4 fails once generation
        /// reaches 5.
        /// </summary>
        internal bool IsCurrent(int ticket)
        {
            return open && ticket == generation &&
                gameObject.activeInHierarchy &&
                ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService currentService) &&
                ReferenceEquals(currentService, service) &&
                currentService.TryGetActiveRaidId(out string currentRaidId) &&
                raidId == currentRaidId;
        }

        /// <summary>创建仅由当前撤离房间拥有和销毁的临时对象。</summary>
        internal GameObject CreateTransient(string key)
        {
            if (!IsCurrent(generation))
            {
                return null;
            }
            // A key whose object is still alive is refused; an entry whose object was destroyed
            // counts as free and is replaced.
            if (spawnKeys.TryGetValue(key, out var existing) && existing)
            {
                return null;
            }
            GameObject instance = new GameObject(key);
            instance.transform.SetParent(transform, false);
            ownedObjects.Add(instance, false);
            spawnKeys[key] = instance;
            return instance;
        }

        /// <summary>
        /// Claims a pooled instance for this session if the caller's ticket is still current;
        /// claiming it again is harmless.
        /// </summary>
        internal bool TryOwnPooled(GameObject instance, int ticket)
        {
            if (!instance || !IsCurrent(ticket))
            {
                return false;
            }

            ownedObjects[instance] = true;
            return true;
        }

        /// <summary>
        /// Called when the pool takes an object back; removing it from both collections stops
        /// cleanup from returning or destroying it a second time.
        /// </summary>
        private void HandleReturnedToPool(GameObject instance)
        {
            ownedObjects.Remove(instance);
            retiredObjects.RemoveAll(pair => pair.Key == instance);
            /*
             * Unity invokes OnDisable while the object's own active flag is still true. Completion of an
             * earlier payload must not reparent siblings or the lifetime owner from inside that callback.
             */
            if (instance == gameObject)
            {
                DrainAfterDeactivation().Forget();
            }
        }

        private void OnDisable()
        {
            Close(true);
        }

        private void OnDestroy()
        {
            Close(true);
        }

        /// <summary>
        /// Bumping the generation invalidates every outstanding ticket; owned objects move to the
        /// retired list and are deactivated.
        /// </summary>
        private void Close(bool deferReparent = false)
        {
            open = false;
            generation++;
            foreach (var pair in ownedObjects)
            {
                retiredObjects.Add(pair);
            }
            ownedObjects.Clear();
            spawnKeys.Clear();
            // Iterates a copy because deactivating an object can return it to its pool, and that
            // callback removes it from retiredObjects.
            foreach (var pair in retiredObjects.ToArray())
            {
                if (pair.Key)
                {
                    pair.Key.SetActive(false);
                }
            }
            service = null;
            raidId = null;
            if (deferReparent && retiredObjects.Count > 0)
            {
                DrainAfterDeactivation().Forget();
                return;
            }
            DrainRetiredObjects();
        }

        private async UniTask DrainAfterDeactivation()
        {
            await UniTask.Yield();
            DrainRetiredObjects();
        }

        private void DrainRetiredObjects()
        {
            // Copying and clearing first means pool callbacks during the loop find nothing left to
            // remove.
            KeyValuePair<GameObject, bool>[] pending = retiredObjects.ToArray();
            retiredObjects.Clear();
            foreach (var pair in pending)
            {
                if (pair.Key)
                {
                    /*
                     * Do NOT reparent pooled objects. AssetsManager.Delete map-lookups a live object inside
                     * OnDisable and returns the object to its pool; deactivating the parent first reentered
                     * Unity's dying hierarchy during map teardown. Own the object only as pool metadata.
                     */
                    try
                    {
                        if (pair.Value)
                        {
                            /* A pool may have its own deferred Delete. Forced retirement prevents stale bookkeeping. */
                            AssetsManager.ReturnObjectToPool(pair.Key, true, true);
                        }
                        else
                        {
                            pair.Key.SetActive(false);
                            pair.Key.transform.SetParent(null);
                            // In play mode Destroy is deferred to the end of the frame, while edit
                            // mode needs DestroyImmediate.
                            if (Application.isPlaying)
                            {
                                UnityEngine.Object.Destroy(pair.Key);
                            }
                            else
                            {
                                UnityEngine.Object.DestroyImmediate(pair.Key);
                            }
                        }
                    }
                    catch (Exception exception)
                    {
                        Debug.LogException(exception);
                    }
                }
            }
            // The pool hook is kept if a Prepare reopened the session before this deferred drain
            // ran.
            if (!open)
            {
                AssetsManager.ObjectReturnedToPool -= HandleReturnedToPool;
            }
        }
    }
}
