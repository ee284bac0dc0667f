/*
 * Places pickup actors for the active raid's recoverable corpses at the corpse spawn points found
 * under a room. Points and records are paired in order. Each actor is created through the room's
 * lifetime, so it is owned by, and removed with, that room.
 */
using System;
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using TALVOLIX.ConfigPipeline.Runtime;
using UnityEngine;
using DALROVO;

namespace DALROVO.Extraction
{
    public static class ExtractionRoomCorpseBridge
    {
        public static void SpawnRoomCorpses(ExtractionRuntimeService service, Transform roomRoot)
        {
            if (!ExtractionFeatureSwitch.Enabled || service == null || roomRoot == null)
            {
                return;
            }

            ExtractionCorpseSpawnPointActor[] points =
                roomRoot.GetComponentsInChildren<ExtractionCorpseSpawnPointActor>(false);
            if (points.Length == 0)
            {
                return;
            }

            List<ExtractionCorpseLootRecord> records = new List<ExtractionCorpseLootRecord>();
            if (!service.TryGetActiveRaidRecoverableCorpseRecords(string.Empty, records) ||
                records.Count == 0)
            {
                return;
            }

            // Pairs by index up to the smaller count: 3 points and 5 records spawn the first 3
            // records.
            int count = Math.Min(points.Length, records.Count);
            for (int i = 0; i < count; i++)
            {
                SpawnCorpseActor(roomRoot, points[i], records[i]);
            }
        }

        private static void SpawnCorpseActor(
            Transform roomRoot,
            ExtractionCorpseSpawnPointActor spawnPoint,
            ExtractionCorpseLootRecord record)
        {
            // A failure is logged per corpse, so the remaining corpses still spawn.
            try
            {
                ExtractionRoomLifetime lifetime = ExtractionRoomLifetime.Find(roomRoot);
                // No lifetime above the room, a lifetime that is not current, or a live object
                // already under this corpse's key all give null, and the corpse is skipped.
                GameObject actorObject = lifetime?.CreateTransient("CorpsePickup_" + record.CorpseId);
                if (!actorObject)
                {
                    return;
                }
                actorObject.transform.position = spawnPoint.SpawnTransform.position;

                ExtractionCorpsePickupActor actor =
                    actorObject.AddComponent<ExtractionCorpsePickupActor>();
                actor.Configure(record.CorpseId);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }
    }
}
