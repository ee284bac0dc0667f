/*
 * A serializable pair of a prefab reference and a float chance.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public struct ChanceObject
    {
        public GameObject Prefab;
        public float Chance;
    }
}
