/*
 * Declares weapon event types in two parallel groups. The first group has Weapon or Core as its
 * subject and passes tuples or raw values. The second group has IWeaponRuntime or Core as its
 * subject and passes context types such as WeaponDamageContext, WeaponHitBoxContext,
 * WeaponTargetContext and WeaponRuntimeContext in place of those tuples. Every declaration names
 * itself as the first generic argument and adds no members.
 */
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    public class WeaponMagazineChangeEvent : SubjectEvent<WeaponMagazineChangeEvent, WeaponType, Weapons.MagazineInfo>
    {
    }

    public class WeaponCheckMagazineEvent : SubjectFuncEvent<WeaponCheckMagazineEvent, Weapons.Weapon, bool, bool>
    {
    }

    /// <summary>
    /// The named tuple carries the weapon data, an isWeapon flag and the amount as a single
    /// argument.
    /// </summary>
    public class WeaponMagazineDecreaseEvent : SubjectEvent<WeaponMagazineDecreaseEvent, Core, (Weapons.WeaponDataSO weaponData, bool isWeapon, int amount)>
    {
    }

    public class WeaponMagazineEmptyEvent : SubjectEvent<WeaponMagazineEmptyEvent, Weapons.Weapon>
    {
    }

    /// <summary>
    /// The subject Core is passed again inside the tuple, next to the weapon and the DamageInfo.
    /// </summary>
    public class WeaponOnDamageEvent : SubjectEvent<WeaponOnDamageEvent, Core, (Core core, Weapons.Weapon weapon, DamageInfo damage)>
    {
    }

    public class WeaponHitBoxDetectedEvent : SubjectEvent<WeaponHitBoxDetectedEvent, Weapons.Weapon, List<Collider2D>>
    {
    }

    public class WeaponDamageModEvent : SubjectFuncEvent<WeaponDamageModEvent, Weapons.Weapon, DamageInfo, DamageInfo>
    {
    }

    public class WeaponBlockEvent : SubjectEvent<WeaponBlockEvent, Weapons.Weapon, Core>
    {
    }

    public class WeaponActionEvent : SubjectEvent<WeaponActionEvent, Core, Weapons.Weapon>
    {
    }

    public class WeaponParryEvent : SubjectEvent<WeaponParryEvent, Weapons.Weapon, Core>
    {
    }

    public class WeaponReloadEvent : SubjectEvent<WeaponReloadEvent, Core, ReloadInfo>
    {
    }

    public class WeaponScaleEvent : SubjectFuncEvent<WeaponScaleEvent, Weapons.Weapon, Rect>
    {
    }

    /// <summary>
    /// From here on, each event mirrors an earlier Weapon-based one for IWeaponRuntime, keeping the
    /// same func-style or plain event base.
    /// </summary>
    public class WeaponRuntimeCheckMagazineEvent : SubjectFuncEvent<WeaponRuntimeCheckMagazineEvent, Weapons.IWeaponRuntime, bool, bool>
    {
    }

    public class WeaponRuntimeMagazineEmptyEvent : SubjectEvent<WeaponRuntimeMagazineEmptyEvent, Weapons.IWeaponRuntime>
    {
    }

    /// <summary>
    /// The subject is still a Core, as in WeaponOnDamageEvent, but the tuple is replaced by
    /// WeaponDamageContext.
    /// </summary>
    public class WeaponRuntimeOnDamageEvent : SubjectEvent<WeaponRuntimeOnDamageEvent, Core, Weapons.WeaponDamageContext>
    {
    }

    public class WeaponRuntimeHitBoxDetectedEvent : SubjectEvent<WeaponRuntimeHitBoxDetectedEvent, Weapons.IWeaponRuntime, Weapons.WeaponHitBoxContext>
    {
    }

    public class WeaponRuntimeDamageModEvent : SubjectFuncEvent<WeaponRuntimeDamageModEvent, Weapons.IWeaponRuntime, DamageInfo, DamageInfo>
    {
    }

    public class WeaponRuntimeBlockEvent : SubjectEvent<WeaponRuntimeBlockEvent, Weapons.IWeaponRuntime, Weapons.WeaponTargetContext>
    {
    }

    public class WeaponRuntimeActionEvent : SubjectEvent<WeaponRuntimeActionEvent, Core, Weapons.WeaponRuntimeContext>
    {
    }

    public class WeaponRuntimeParryEvent : SubjectEvent<WeaponRuntimeParryEvent, Weapons.IWeaponRuntime, Weapons.WeaponTargetContext>
    {
    }

    /// <summary>
    /// Unlike WeaponScaleEvent, which has a single Rect argument, this declaration lists Rect
    /// twice.
    /// </summary>
    public class WeaponRuntimeScaleEvent : SubjectFuncEvent<WeaponRuntimeScaleEvent, Weapons.IWeaponRuntime, Rect, Rect>
    {
    }
}
