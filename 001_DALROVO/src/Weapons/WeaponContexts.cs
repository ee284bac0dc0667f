using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Weapons
{
    /// <summary>武器运行时上下文。</summary>
    public readonly struct WeaponRuntimeContext
    {
        /// <summary>构造武器运行时上下文。</summary>
        public WeaponRuntimeContext(IWeaponRuntime weapon)
        {
            Weapon = weapon;
            // A null weapon gives null Core and data and the default WeaponType (the enum has no
            // None), so the context can be built without a live weapon.
            OwnerCore = weapon != null ? weapon.Core : null;
            WeaponData = weapon != null ? weapon.WeaponData : null;
            // Uses Unity's object truthiness, so a destroyed data asset also yields
            // the default WeaponType.
            WeaponType = WeaponData ? WeaponData.WeaponType : default;
        }

        /// <summary>获取武器所属 Core。</summary>
        public Core OwnerCore { get; }
        /// <summary>获取当前武器运行时。</summary>
        public IWeaponRuntime Weapon { get; }
        /// <summary>获取当前武器类型。</summary>
        public WeaponType WeaponType { get; }
        /// <summary>获取当前武器数据。</summary>
        public WeaponDataSO WeaponData { get; }
    }

    /// <summary>武器命中盒上下文。</summary>
    public readonly struct WeaponHitBoxContext
    {
        /// <summary>构造武器命中盒上下文。</summary>
        public WeaponHitBoxContext(IWeaponRuntime weapon, IReadOnlyList<Collider2D> detectedColliders)
        {
            // The runtime context is derived from the same weapon, so hitbox handlers get the
            // owner core and weapon type without another lookup.
            WeaponContext = new WeaponRuntimeContext(weapon);
            DetectedColliders = detectedColliders;
        }

        /// <summary>获取武器运行时包围上下文。</summary>
        public WeaponRuntimeContext WeaponContext { get; }
        /// <summary>获取本次命中盒检测到的碰撞体集合。</summary>
        public IReadOnlyList<Collider2D> DetectedColliders { get; }
    }

    /// <summary>武器伤害修改上下文。</summary>
    public readonly struct WeaponDamageContext
    {
        /// <summary>构造武器伤害修改上下文。</summary>
        public WeaponDamageContext(Core sourceCore, Core targetCore, IWeaponRuntime weapon, DamageInfo damageInfo)
        {
            // Source and target cores are passed in separately rather than taken from the weapon,
            // so they may differ from the weapon's owner core.
            SourceCore = sourceCore;
            TargetCore = targetCore;
            Weapon = weapon;
            DamageInfo = damageInfo;
        }

        /// <summary>获取伤害发起者 Core。</summary>
        public Core SourceCore { get; }
        /// <summary>获取伤害目标 Core。</summary>
        public Core TargetCore { get; }
        /// <summary>获取发起伤害的武器。</summary>
        public IWeaponRuntime Weapon { get; }
        /// <summary>获取当前伤害信息。</summary>
        public DamageInfo DamageInfo { get; }
    }
}
