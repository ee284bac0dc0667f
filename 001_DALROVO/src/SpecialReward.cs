/*
 * A serializable pair of a ChanceObject list and a SpawnPoint Transform.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public struct SpecialReward
    {
        public System.Collections.Generic.List<ChanceObject> Prefabs;
        public Transform SpawnPoint;
    }
}
