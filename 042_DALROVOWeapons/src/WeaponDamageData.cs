/*
 * Serialized per-attack damage settings holding the damage infos, which default to an empty array.
 */
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{
    [MovedFrom(true,null,"DALROVO.Runtime")]
    public class WeaponDamageData : AttackData
    {
        [field: SerializeField]
        public DamageInfo[] DamageInfos { get; private set; } = new DamageInfo[] { };
    }
}
