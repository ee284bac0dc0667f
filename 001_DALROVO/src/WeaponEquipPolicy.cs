/*
 * Decides whether a weapon is blocked from being equipped: only a player core whose root has a
 * Player component can block it, and it does so by weapon type; any missing piece returns false.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    public static class WeaponEquipPolicy
    {
        public static bool IsBlocked(DALROVO.CoreSystem.Core core, DALROVO.CoreSystem.WeaponStatus status)
        {
            if (status == null || !status.WeaponData)
                return false;
            if (!core || !core.IsPlayer || !core.Root)
                return false;
            if (!core.Root.TryGetComponent(out Player player))
                return false;
            return player.IsWeaponEquipDisabled(status.WeaponData.WeaponType);
        }
    }
}
