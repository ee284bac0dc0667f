/*
 * Holds the inspector-authored data for one attack: hit box, damage numbers, knockback, poise,
 * resource gain and feedback assets, read by the hit resolution code, plus two small companion
 * structs. Setters are private, so changes go through SetMod and the With methods, which each
 * return a struct copy. SetMod, WithValue, WithDamageVector and WithDamageType also assign on the
 * instance they are called on, while WithHitBox and WithScaledHitBox copy first and leave it
 * unchanged. GetValue and WithValue give enum-keyed access to the numeric fields.
 */
using System;
using System.Runtime.CompilerServices;
using DALROVO;
using DALROVO.CoreSystem;
using TelnoLio.Formula;
using DALROVO.Utilities.Interfaces;
using Sirenix.OdinInspector;
using Sirenix.Serialization;
using UnityEngine;
using TALVOLIX;

namespace DALROVO.Utilities
{
    [Serializable]
    public struct DamageInfo
    {
        [field: SerializeField] public bool DamageAll { get; private set; }
        [field: SerializeField] public bool Debug { get; private set; }
        /// <summary>
        /// The tooltip defines the modified chance as P' = 1 − (1 − P)^(1 + v); for example P = 0.2
        /// with v = 1 gives 1 − 0.8² = 0.36, and v = 0 leaves P unchanged.
        /// </summary>
        [field: SerializeField, Tooltip("【概率指数修正值】v   （最终 k = 1 + v）\r\n公式：\r\n   P' = 1 − (1 − P)^k\r\n   其中 P 为基础概率，k = 1 + v\r\n\r\n配置指引：\r\n ─ v =  0   → 不修改概率      (k = 1)\r\n ─ v = +1   → 慢刀/长蓄力     ~ 提高约 1 倍触发率\r\n ─ v = +2   → 超长蓄力重击   ~ 触发几乎必定成功\r\n ─ v = -0.8 → 加特林高速连射 ~ 单发概率约降至 20%\r\n有效范围推荐： -1  ≤ v ≤  +2\r\n\r\n效果说明：\r\n • 正值 ⇒ 放大低速武器触发；负值 ⇒ 抑制高速武器触发  \r\n • 函数曲线平滑，永远 <100%，且高概率边际收益递减")] public float PercentageFactor { get; private set; } /* Effect the hit Chance of special weapon like gatling */

        [field: SerializeField, Tooltip("Damage hit box and KnockBack position depend on position not core facing direction")]
        public bool OnTargetPosition { get; private set; }

        /// <summary>
        /// The position is an offset from the anchor point and the size is the cast box size; the
        /// hit query rotates the box with the source's z rotation.
        /// </summary>
        [field: SerializeField, Tooltip("Aoe when not zero")]
        public Rect HitBox { get; private set; } /* Hit Box relative to core position, Aoe when not zero*/

        [field: SerializeField] public DamageType DamageType { get; private set; }
        [field: SerializeField] public float BaseDamage { get; private set; }
        [field: SerializeField] public float DamageVector { get; private set; }
        [field: SerializeField] public float CriticalChance { get; private set; }

        /// <summary>
        /// The damage code scales this by the target's missing health fraction, so the full amount
        /// is only approached as health nears zero.
        /// </summary>
        [field: SerializeField, Tooltip("Maximum damage increase when the target has only 1% health left.")]
        public float VectorOnTargetHealth { get; private set; } /* How much damage will increase when Health Percentage is lowest*/

        /// <summary>
        /// Both are passed through to DamageData unchanged, and either being nonzero is enough to
        /// make a hit reach the health damage step.
        /// </summary>
        [field: SerializeField, Range(0, 1)] public float CurrentHealthPercent { get; private set; }
        [field: SerializeField, Range(0, 1)] public float MaxHealthPercent { get; private set; }
        [field: SerializeField] public FormulaAsset Formula { get; private set; }
        [field: SerializeField] public float PoiseDamage { get; private set; }
        /// <summary>
        /// When true, the SuperArmorLevel below goes into knockback data instead of the attacker's
        /// current level.
        /// </summary>
        [field: SerializeField] public bool IndependentSuperArmor { get; private set; }
        [field: SerializeField] public SuperArmorLevel SuperArmorLevel { get; private set; }
        [field: SerializeField] public Vector2 KnockbackAngle { get; private set; }
        [field: SerializeField] public float KnockbackStrength { get; private set; }
        [field: SerializeField] public float KnockBackDuration { get; private set; }
        [field: SerializeField] public ModelShakePreset ModelShakePreset { get; private set; }
        [field: SerializeField] public bool IsAerial { get; private set; }
        [field: SerializeField] public float KnockBackGravity { get; private set; }
        [field: SerializeField] public float BloodEnergyIncrease { get; private set; }
        [field: SerializeField, Tooltip("0 and 1 (0% to 100%)")] public float LifeStealPercent { get; private set; }
        [field: SerializeField] public AudioClip AudioClip { get; private set; }
        [field: SerializeField] public GameObject Particle { get; private set; }
        [field: SerializeField] public FeedBacksInfo FeedBacksInfo { get; private set; }
        [field: SerializeField] public float TimeFreezeDuration { get; private set; }

        /// <summary>
        /// Uses the implicit conversion of a Unity object, so it is false for an unassigned or
        /// destroyed asset.
        /// </summary>
        public bool HasFormula => Formula;

        /// <summary>
        /// Adds the deltas, and raises PoiseDamage by the vector taken as a fraction: vector 0.5
        /// with PoiseDamage 10 gives 15. It mutates this instance and returns a copy of it.
        /// </summary>
        public DamageInfo SetMod(float vector, float crit, float strength, float duration)
        {
            DamageVector += vector;
            PoiseDamage += PoiseDamage * vector;
            CriticalChance += crit;
            KnockbackStrength += strength;
            KnockBackDuration += duration;
            return this;
        }

        /// <summary>
        /// Overwrites the vector instead of adding to it, unlike SetMod.
        /// </summary>
        public DamageInfo WithDamageVector(float damageVector) =>
            WithValue(DamageInfoValueType.DamageVector, damageVector);

        /// <summary>
        /// Assigns on the instance it is called on before returning the copy.
        /// </summary>
        public DamageInfo WithDamageType(DamageType damageType)
        {
            DamageType = damageType;
            return this;
        }

        /// <summary>
        /// Works on a local copy, so the receiver keeps its old hit box.
        /// </summary>
        public DamageInfo WithHitBox(Rect hitBox)
        {
            var info = this;
            info.HitBox = hitBox;
            return info;
        }

        /// <summary>
        /// ScaleRect receives the scale, whether the offset is scaled too, and a minimum scale
        /// value; the result goes only to the copy.
        /// </summary>
        public DamageInfo WithScaledHitBox(float scale, bool scaleOffset, float minSafeScale = 0.01f)
        {
            var info = this;
            info.HitBox = DALROVO.AbilitySystem.DynamicScaleMath.ScaleRect(HitBox, scale, scaleOffset, minSafeScale);
            return info;
        }

        /// <summary>
        /// Types missing from the switch, such as the knockback angle or non-numeric fields, read
        /// as 0.
        /// </summary>
        public float GetValue(DamageInfoValueType valueType) => valueType switch
        {
            DamageInfoValueType.BaseDamage => BaseDamage,
            DamageInfoValueType.DamageVector => DamageVector,
            DamageInfoValueType.CriticalChance => CriticalChance,
            DamageInfoValueType.VectorOnTargetHealth => VectorOnTargetHealth,
            DamageInfoValueType.CurrentHealthPercent => CurrentHealthPercent,
            DamageInfoValueType.MaxHealthPercent => MaxHealthPercent,
            DamageInfoValueType.PoiseDamage => PoiseDamage,
            DamageInfoValueType.KnockbackStrength => KnockbackStrength,
            DamageInfoValueType.KnockBackDuration => KnockBackDuration,
            DamageInfoValueType.BloodEnergyIncrease => BloodEnergyIncrease,
            DamageInfoValueType.LifeStealPercent => LifeStealPercent,
            DamageInfoValueType.TimeFreezeDuration => TimeFreezeDuration,
            _ => 0f
        };

        /// <summary>
        /// Types without a case are ignored and the instance is returned unchanged.
        /// </summary>
        public DamageInfo WithValue(DamageInfoValueType valueType, float value)
        {
            switch (valueType)
            {
                case DamageInfoValueType.BaseDamage:
                    BaseDamage = value;
                    break;
                case DamageInfoValueType.DamageVector:
                    DamageVector = value;
                    break;
                case DamageInfoValueType.CriticalChance:
                    CriticalChance = value;
                    break;
                case DamageInfoValueType.VectorOnTargetHealth:
                    VectorOnTargetHealth = value;
                    break;
                case DamageInfoValueType.CurrentHealthPercent:
                    CurrentHealthPercent = value;
                    break;
                case DamageInfoValueType.MaxHealthPercent:
                    MaxHealthPercent = value;
                    break;
                case DamageInfoValueType.PoiseDamage:
                    PoiseDamage = value;
                    break;
                case DamageInfoValueType.KnockbackStrength:
                    KnockbackStrength = value;
                    break;
                case DamageInfoValueType.KnockBackDuration:
                    KnockBackDuration = value;
                    break;
                case DamageInfoValueType.BloodEnergyIncrease:
                    BloodEnergyIncrease = value;
                    break;
                case DamageInfoValueType.LifeStealPercent:
                    LifeStealPercent = value;
                    break;
                case DamageInfoValueType.TimeFreezeDuration:
                    TimeFreezeDuration = value;
                    break;
            }

            return this;
        }
    }

    /// <summary>
    /// Modifier set for damage: DrawVector and ChargeVector have no SerializeField, so they are not
    /// authored and exist only once SetMod sets them at runtime.
    /// </summary>
    [Serializable]
    public struct DamageInfoMod
    {
        public float DrawVector { get; private set; }
        public int ChargeVector { get; private set; }
        [field: SerializeField] public float DamageVector { get; private set; }
        [field: SerializeField] public float CriticalChance { get; private set; }
        [field: SerializeField] public float KnockBackStrength { get; private set; }
        [field: SerializeField] public float KnockBackDuration { get; private set; }
        [field: SerializeField] public bool MultiplyCharge { get; private set; }

        /// <summary>
        /// Mutates in place and returns nothing; calling it on a copy, such as one read from a
        /// property, leaves the stored value untouched.
        /// </summary>
        public void SetMod(float drawVector, int chargeVector)
        {
            DrawVector = drawVector;
            ChargeVector = chargeVector;
        }
    }

    /// <summary>
    /// Authored pairing of a super armor level with a dodge flag.
    /// </summary>
    [Serializable]
    public struct SuperArmorInfo
    {
        [field: SerializeField] public SuperArmorLevel SuperArmorLevel { get; private set; }
        [field: SerializeField] public bool Dodge { get; private set; }
    }
}
