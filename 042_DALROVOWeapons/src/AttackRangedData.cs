/*
 * Inspector settings for AttackRanged: UseLine turns on the shrinking-spread telegraph lines,
 * drawn LineWidth thick and reaching LineLength world units from each spawn point.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Weapons
{
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AttackRangedData : WeaponComponentData<RangedData>
    {

        public override Type GetDependencyType() => typeof(AttackRanged);

        [field: SerializeField] public bool UseLine { get; private set; }
        [field: SerializeField] public float LineWidth { get; private set; } = 0.05f;
        [field: SerializeField] public float LineLength { get; private set; } = 3;

    }
}
