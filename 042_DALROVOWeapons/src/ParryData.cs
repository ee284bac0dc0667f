/*
 * Links the data to the Parry component and holds its shared ParryDirection, the angle range in
 * which contacts count as parries.
 */
namespace DALROVO.Weapons
{
    using System;
    using UnityEngine;
    using UnityEngine.Scripting.APIUpdating;

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ParryData : WeaponComponentData<ParryDataStruct>
    {
        public override Type GetDependencyType() => typeof(Parry);

        [field: SerializeField]
        public ParryDirection ParryDirection { get; private set; }
    }
}
