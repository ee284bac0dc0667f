/*
 * Runs weapon hooks through two event channels: one raised only when the runtime weapon is a
 * concrete Weapon, and one raised for any IWeaponRuntime. A null event result means no change. The
 * modifier methods feed the first channel's output into the second.
 */
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Weapons
{
    public static class WeaponRuntimeEventBridge
    {
        public static bool CheckMagazine(IWeaponRuntime weapon, bool changeValue)
        {
            // Both events fire on every call, since each is evaluated in its own statement. Null
            // counts as true, so the check fails only when a handler returns false.
            var serializedFunctionResult = weapon is Weapon editorWeapon
                ? SubjectFuncEvent<WeaponCheckMagazineEvent, Weapon, bool, bool>.Trigger(editorWeapon, changeValue) ?? true
                : true;
            var runtimeResult = SubjectFuncEvent<WeaponRuntimeCheckMagazineEvent, IWeaponRuntime, bool, bool>.Trigger(weapon, changeValue) ?? true;
            return serializedFunctionResult & runtimeResult;
        }

        public static DamageInfo ApplyDamageModifiers(IWeaponRuntime weapon, DamageInfo damageInfo)
        {
            var editorModifiedDamage = weapon is Weapon editorWeapon
                ? SubjectFuncEvent<WeaponDamageModEvent, Weapon, DamageInfo, DamageInfo>
                    .Trigger(editorWeapon, damageInfo) ?? damageInfo
                : damageInfo;

            return SubjectFuncEvent<WeaponRuntimeDamageModEvent, IWeaponRuntime, DamageInfo, DamageInfo>
                .Trigger(weapon, editorModifiedDamage) ?? editorModifiedDamage;
        }

        public static Rect ApplyScaleModifiers(IWeaponRuntime weapon, Rect rect)
        {
            // The Weapon-only scale event gets just the weapon, not the rect; a non-null result
            // replaces the rect before the runtime event sees it.
            var editorModifiedRect = weapon is Weapon editorWeapon
                ? SubjectFuncEvent<WeaponScaleEvent, Weapon, Rect>.Trigger(editorWeapon) ?? rect
                : rect;

            return SubjectFuncEvent<WeaponRuntimeScaleEvent, IWeaponRuntime, Rect, Rect>
                .Trigger(weapon, editorModifiedRect) ?? editorModifiedRect;
        }
    }
}
