/*
 * Pairs a runtime context built from the given weapon with the target's Core as one read-only
 * value.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Weapons
{
    public readonly struct WeaponTargetContext
    {
        public WeaponTargetContext(IWeaponRuntime weapon, Core targetCore)
        {
            WeaponContext = new WeaponRuntimeContext(weapon);
            TargetCore = targetCore;
        }

        public WeaponRuntimeContext WeaponContext { get; }
        public Core TargetCore { get; }
    }
}
