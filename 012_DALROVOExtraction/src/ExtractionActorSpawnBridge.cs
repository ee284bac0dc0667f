/*
 * Spawns a pooled actor by key for the extraction feature, optionally tied to a room lifetime
 * found from the spawn group. The async path loads the prefab and, while playing with an activity
 * world available, queues the spawn as priority work on the world's driver and awaits it;
 * otherwise it spawns directly. A generation ticket taken before loading is rechecked after each
 * wait, so a room that has moved on gets no actor.
 */
using System;
using Cysharp.Threading.Tasks;
using DALROVO.Activity;
using DALROVO.AssetsSystem;
using DALROVO.FSMSystem;
using UnityEngine;

namespace DALROVO.Extraction
{
    public static class ExtractionActorSpawnBridge
    {
        public static async UniTask<EntityBase> TrySpawnActorAsync(string actorKey, Vector3 position,
            Transform spawnGroup, EntityType entityType = default)
        {
            if (!ExtractionFeatureSwitch.Enabled || string.IsNullOrEmpty(actorKey))
            {
                return null;
            }

            var lifetime = ExtractionRoomLifetime.Find(spawnGroup);
            // hasLifetime records that a lifetime existed, so a lifetime that later tests false is
            // treated as gone and the spawn is dropped rather than done unowned.
            bool hasLifetime = lifetime;
            var ticket = lifetime ? lifetime.Generation : 0;
            if (lifetime && !lifetime.IsCurrent(ticket))
            {
                return null;
            }

            EntityBase prefab;
            try
            {
                prefab = await EntityUtility.LoadPrefabFromEntityNameAsync(actorKey);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return null;
            }
            // After the load, a missing prefab or a lifetime that was destroyed or changed
            // generation ends the request with null.
            if (!prefab || (hasLifetime && (!lifetime || !lifetime.IsCurrent(ticket))))
            {
                return null;
            }
            // Outside play mode or without a world, the spawn runs at once on this call.
            if (!Application.isPlaying || !POBActivityWorld.TryGet(out var world))
            {
                return TrySpawnLoadedActor(prefab, position, spawnGroup, entityType);
            }

            var completion = new UniTaskCompletionSource<EntityBase>();
            // A fresh key per request means the Cancel below only touches this request's work
            // item.
            var workKey = "raid-actor/" + Guid.NewGuid().ToString("N");
            // If the world's lifetime ends first, the completion resolves to null so the await
            // cannot hang.
            var registration = world.LifetimeToken.Register(
                () => completion.TrySetResult(null));
            try
            {
                if (!world.Driver.Work.Enqueue(workKey,
                    () => completion.TrySetResult(hasLifetime && (!lifetime || !lifetime.IsCurrent(ticket))
                        ? null
                        : TrySpawnLoadedActor(prefab, position, spawnGroup, entityType)),
                    priority: 3,
                    onFailure: exception =>
                    {
                        Debug.LogException(exception);
                        completion.TrySetResult(null);
                    }))
                {
                    return null;
                }

                try
                {
                    return await completion.Task;
                }
                finally
                {
                    // Cancelling after the await drops the queued item when the completion was
                    // resolved before the work ran.
                    if (world && world.Driver)
                    {
                        world.Driver.Work.Cancel(workKey);
                    }
                }
            }
            finally
            {
                registration.Dispose();
            }
        }

        internal static EntityBase TrySpawnLoadedActor(EntityBase prefab, Vector3 position, Transform spawnGroup,
            EntityType entityType = default)
        {
            if (!ExtractionFeatureSwitch.Enabled || !prefab)
            {
                return null;
            }
            var lifetime = ExtractionRoomLifetime.Find(spawnGroup);
            bool hasLifetime = lifetime;
            var lifetimeGeneration = lifetime ? lifetime.Generation : 0;
            if (lifetime && !lifetime.IsCurrent(lifetimeGeneration))
            {
                return null;
            }

            var instance = AssetsManager.Spawn(prefab, position, PoolType.Entity);
            if (!instance)
            {
                return null;
            }
            // The lifetime must accept ownership for the same generation; otherwise the instance
            // goes straight back to the pool.
            if (hasLifetime &&
                (!lifetime || !lifetime.TryOwnPooled(instance.gameObject, lifetimeGeneration)))
            {
                AssetsManager.ReturnObjectToPool(instance.gameObject, true, true);
                return null;
            }
            try
            {
                instance.SetEntityType(entityType, spawnGroup);
                return instance;
            }
            catch
            {
                // A failed setup returns the instance to the pool before the exception reaches the
                // caller.
                AssetsManager.ReturnObjectToPool(instance.gameObject, true, true);
                throw;
            }
        }
    }
}
