using System;

namespace DALROVO
{
    /// <summary>
    /// These are bit flags. AllWeapons = 3 and All = 15. None (0) disables nothing.
    /// </summary>
    [Flags]
    public enum PlayerActionDisableMask
    {
        None = 0,
        PrimaryWeapon = 1 << 0,
        SecondaryWeapon = 1 << 1,
        Skill = 1 << 2,
        Ultimate = 1 << 3,
        AllWeapons = PrimaryWeapon | SecondaryWeapon,
        All = AllWeapons | Skill | Ultimate,
    }

    /// <summary>
    /// BlockNewOnly (0) lets an action already in progress finish.
    /// </summary>
    public enum DisabledActiveActionPolicy
    {
        BlockNewOnly,
        CancelActiveAction,
    }

    /// <summary>
    /// AllowEquip (0) keeps weapons equipped while disabled.
    /// </summary>
    public enum DisabledWeaponEquipPolicy
    {
        AllowEquip,
        DropEquippedAndBlockPickup,
    }
}
