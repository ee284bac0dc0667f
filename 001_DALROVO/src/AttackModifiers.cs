/*
 * Defines serializable attack modifiers that each carry one typed value, and a carrier for the
 * results of one finished instant weapon attack. AttackModifier<T> holds its value in a serialized
 * auto-property that is set through SetValue. InstantWeaponAttackAttachment takes a snapshot of
 * the weapon data, state, counters and a copied damage list. Its CreateProjectileModifiers method
 * turns that snapshot into a list of modifiers. The list ends with a marker and with a modifier
 * that points back to the attachment itself, so projectile or area code can reach the damage
 * results.
 */
using System.Collections;
using System.Collections.Generic;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

[System.Serializable]
public abstract class AttackModifier
{
    protected AttackModifier() { }
}

public class AttackModifier<T> : AttackModifier
{
    [field: SerializeField]
    public T ModifierValue { get; private set; }

    protected AttackModifier()
    {
        // For collection types such as List<Transform> and List<RaycastHit2D>, an empty instance
        // is created so the value does not start as null; other types keep their default.
        if (typeof(IEnumerable).IsAssignableFrom(typeof(T)))
        {
            ModifierValue = (T)System.Activator.CreateInstance(typeof(T));
        }
    }

    public void SetValue(T value)
    {
        ModifierValue = value;
    }
}

public class DrawModifier : AttackModifier<float> { }

public class WeaponStateModifier : AttackModifier<WeaponStateType> { }

public class ChargeModifier : AttackModifier<int> { }

public class AccessibleTargetModifier : AttackModifier<List<Transform>> { }

public class AllTargetModifier : AttackModifier<List<RaycastHit2D>> { }

public class AttackCounterModifier : AttackModifier<int> { }

/// <summary>
/// 标记当前弹道由瞬间武器攻击链直接产生，而非运动弹或子弹丢弃陷阱产生。
/// </summary>
public sealed class InstantWeaponAttackMarker : AttackModifier { }

/// <summary>
/// 携带一次已完成瞬间武器攻击链的伤害结果，供弹道/AOE 继续伤害广播。
/// </summary>
public sealed class InstantWeaponAttackAttachment
{
    public InstantWeaponAttackAttachment(
        WeaponDataSO weaponData,
        WeaponStateType state,
        int attackCounter,
        int chargeLevel,
        int actionCount,
        IReadOnlyList<DamageInfo> damageInfos)
    {
        WeaponData = weaponData;
        State = state;
        AttackCounter = attackCounter;
        ChargeLevel = chargeLevel;
        ActionCount = actionCount;
        // The incoming list is copied, so later changes to the caller's list do not alter this
        // snapshot; null becomes an empty array, so DamageInfos is never null.
        DamageInfos = damageInfos != null
            ? (IReadOnlyList<DamageInfo>)new List<DamageInfo>(damageInfos)
            : System.Array.Empty<DamageInfo>();
    }

    public WeaponDataSO WeaponData { get; }
    public WeaponStateType State { get; }
    public int AttackCounter { get; }
    /// <summary>
    /// AttackNumber counts from one, so an AttackCounter of 0 reports attack 1.
    /// </summary>
    public int AttackNumber => AttackCounter + 1;
    public int ChargeLevel { get; }
    public int ActionCount { get; }
    public IReadOnlyList<DamageInfo> DamageInfos { get; }

    public IReadOnlyList<AttackModifier> CreateProjectileModifiers()
    {
        var modifiers = new List<AttackModifier>();

        var stateModifier = new WeaponStateModifier();
        stateModifier.SetValue(State);
        modifiers.Add(stateModifier);

        var attackCounterModifier = new AttackCounterModifier();
        attackCounterModifier.SetValue(AttackCounter);
        modifiers.Add(attackCounterModifier);

        // A charge level of 0 yields four modifiers (state, counter, marker, attachment), and a
        // positive level yields five.
        if (ChargeLevel > 0)
        {
            var chargeModifier = new ChargeModifier();
            chargeModifier.SetValue(ChargeLevel);
            modifiers.Add(chargeModifier);
        }

        modifiers.Add(new InstantWeaponAttackMarker());

        // The value is this same object, not a copy.
        var attachmentModifier = new InstantWeaponAttackAttachmentModifier();
        attachmentModifier.SetValue(this);
        modifiers.Add(attachmentModifier);

        return modifiers;
    }
}

public sealed class InstantWeaponAttackAttachmentModifier
    : AttackModifier<InstantWeaponAttackAttachment> { }
