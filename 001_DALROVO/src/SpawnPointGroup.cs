/*
 * Pairs a parent Transform with its room spawn points; only the parent is serialized, so
 * SpawnPoints comes from the constructor.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public class SpawnPointGroup
    {
        [field: SerializeField] public Transform ParentTransform { get; private set; }
        public List<IRoomSpawnPoint> SpawnPoints { get; private set; }

        public SpawnPointGroup(Transform parentTransform, List<IRoomSpawnPoint> spawnPoints)
        {
            ParentTransform = parentTransform;
            SpawnPoints = spawnPoints;
        }
    }
}
