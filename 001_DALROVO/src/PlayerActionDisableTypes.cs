using System;

namespace DALROVO
{
    /// <summary>
    /// These are bit flags. AllWeapons = 3 and All = 15. None (0) disables nothing. Attack is the
    /// primary weapon's input; the movement, interaction and face-button flags stand alone.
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
        Attack = PrimaryWeapon,
        Jump = 1 << 4,
        Dash = 1 << 5,
        AirDash = 1 << 6,
        Interaction = 1 << 7,
        NorthButton = 1 << 8,
        SouthButton = 1 << 9,
        EastButton = 1 << 10,
        WestButton = 1 << 11,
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
