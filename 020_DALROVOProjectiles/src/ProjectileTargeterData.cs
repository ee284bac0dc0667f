/*
 * Serialized per-weapon-state box settings for ProjectileTargeter.
 */
using System;
using System.Collections.Generic;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public class ProjectileTargeterData : ProjectileComponentData<ProjectileTargeter>
    {
        /// <summary>
        /// Returns -2, where every other modifier data class shown here returns -1.
        /// </summary>
        public override int GetOrder() => -2;

        /// <summary>
        /// Has no initializer, unlike the other dictionaries shown, so it holds only what is
        /// serialized.
        /// </summary>
        [field: SerializeField] public Dictionary<WeaponStateType, TargeterData> TargeterData { get; private set; }
    }

    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public struct TargeterData
    {
        [field: SerializeField] public bool    Debug          { get; private set; }
        [field: SerializeField] public bool    IgnorePlatform { get; private set; }
        [field: SerializeField] public Vector2 Offset         { get; private set; }
        /// <summary>
        /// A zero size turns targeting off for that state.
        /// </summary>
        [field: SerializeField] public Vector2 Size           { get; private set; }
    }
}
