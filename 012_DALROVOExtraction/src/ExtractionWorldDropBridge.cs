/*
 * Moves one raid-backpack item into the world at a position, and later re-creates scene objects
 * for drops the service has recorded. The drop position is written into the world pickup id itself
 * ("drop-v1;x;y;z;nonce"), so SpawnPersistedRoomDrops recovers it by parsing the id. Scene objects
 * are created as transients of the room's ExtractionRoomLifetime and carry an
 * ExtractionDroppedItemActor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DALROVO.Extraction
{
    /// <summary>
    /// POB-local 世界掉落桥接：把 RaidBackpack 内单例物品放到当前房间。
    /// </summary>
    public static class ExtractionWorldDropBridge
    {
        private const string WorldPickupIdPrefix = "drop-v1";

        public static bool TryDropAt(
            ExtractionRuntimeService service,
            string itemInstanceId,
            Vector3 worldPosition,
            Transform roomRoot,
            out string worldPickupId,
            out ExtractionItemLifecycleResult result)
        {
            // The id is built before the checks because the service stores it with the drop. It is
            // reset to null on every failure path.
            worldPickupId = BuildWorldPickupId(worldPosition, Guid.NewGuid().ToString("N"));
            result = ExtractionItemLifecycleResult.Failed;

            ExtractionRoomLifetime roomLifetime = ExtractionRoomLifetime.Find(roomRoot);
            // The service call is evaluated last, so the item leaves the backpack only after the
            // feature switch, service, room lifetime and instance id checks all pass.
            if (!ExtractionFeatureSwitch.Enabled || service == null || !roomLifetime
                || !roomLifetime.IsCurrent(roomLifetime.Generation)
                || string.IsNullOrEmpty(itemInstanceId)
                || !service.TryDropRaidItem(itemInstanceId, worldPickupId, out result))
            {
                worldPickupId = null;
                return false;
            }

            // The drop is already committed in the service at this point, so true is returned even
            // when no view is found and no actor is spawned.
            if (service.TryGetItemActionView(itemInstanceId, out var view))
            {
                SpawnActor(roomRoot, itemInstanceId, view.DefinitionId, worldPickupId, worldPosition);
            }

            return true;
        }

        /// <summary>进入已恢复掉落的新局后，把 POB v2 持久真相实例化成场景对象。</summary>
        public static void SpawnPersistedRoomDrops(ExtractionRuntimeService service, Transform roomRoot)
        {
            if (!ExtractionFeatureSwitch.Enabled || service == null || roomRoot == null)
                return;

            // Instance ids of actors already in the room, including inactive ones, let repeated
            // calls skip drops that already have a scene object.
            var existing = new HashSet<string>(StringComparer.Ordinal);
            foreach (var actor in roomRoot.GetComponentsInChildren<ExtractionDroppedItemActor>(true))
            {
                if (actor && !string.IsNullOrEmpty(actor.ItemInstanceId))
                    existing.Add(actor.ItemInstanceId);
            }

            var pickups = new List<ExtractionWorldPickupView>();
            if (!service.TryGetWorldPickupViews(pickups))
                return;
            foreach (var pickup in pickups)
            {
                if (pickup == null || existing.Contains(pickup.ItemInstanceId))
                    continue;
                // An id that does not parse places the actor at the room root instead of skipping
                // it.
                if (!TryParseWorldPickupPosition(pickup.WorldPickupId, out var position))
                    position = roomRoot.position;
                SpawnActor(roomRoot, pickup.ItemInstanceId, pickup.DefinitionId, pickup.WorldPickupId, position);
            }
        }

        /// <summary>
        /// Uses the "R" format with invariant culture, so parsing returns the same floats in any
        /// locale. For example, (1.5, -2, 0) with nonce "abc" gives "drop-v1;1.5;-2;0;abc", and a
        /// null nonce leaves the last field empty.
        /// </summary>
        internal static string BuildWorldPickupId(Vector3 position, string nonce)
            => string.Join(";",
                WorldPickupIdPrefix,
                position.x.ToString("R", CultureInfo.InvariantCulture),
                position.y.ToString("R", CultureInfo.InvariantCulture),
                position.z.ToString("R", CultureInfo.InvariantCulture),
                nonce ?? string.Empty);

        internal static bool TryParseWorldPickupPosition(string worldPickupId, out Vector3 position)
        {
            position = default;
            if (string.IsNullOrEmpty(worldPickupId))
                return false;
            var fields = worldPickupId.Split(';');
            // At least the prefix plus three coordinates and a nonce field are required. Fields
            // after the z coordinate are not inspected.
            if (fields.Length < 5 || fields[0] != WorldPickupIdPrefix)
                return false;
            if (!float.TryParse(fields[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                || !float.TryParse(fields[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                || !float.TryParse(fields[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var z))
            {
                return false;
            }
            position = new Vector3(x, y, z);
            return true;
        }

        private static void SpawnActor(Transform roomRoot, string itemInstanceId, string definitionId, string worldPickupId, Vector3 worldPosition)
        {
            try
            {
                // A room root without a lifetime, or a failed creation, spawns nothing.
                var go = ExtractionRoomLifetime.Find(roomRoot)?.CreateTransient($"DroppedItem_{worldPickupId}");
                if (!go)
                    return;
                go.transform.position = worldPosition;

                var actor = go.AddComponent<ExtractionDroppedItemActor>();
                actor.Configure(itemInstanceId, definitionId);
            }
            catch (Exception exception)
            {
                // Spawn failures are logged and never thrown back to the drop or restore caller.
                Debug.LogException(exception);
            }
        }
    }
}
