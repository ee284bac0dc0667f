/*
 * Serialized ranged attack data that holds magazine flags and the projectile spawn infos, grouped
 * as a jagged array.
 */
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{
    [System.Serializable]
    [MovedFrom(true,null,"DALROVO.Runtime")]
    public class RangedData : AttackData
    {
        [field : SerializeField]
        public bool DontUseMagazine { get; private set; }
        [field : SerializeField]
        public bool EveryProjectileUseMagazine { get; private set; }
        /// <summary>
        /// Defaults to an empty outer array, so unset data gives zero projectile actions.
        /// </summary>
        [field : SerializeField]
        public ProjectileSpawnInfo[][] InfosArray { get; private set; } = new  ProjectileSpawnInfo[0][];
    }
}
