/*
 * Names the phases an attack can enter; IWeaponAttackRuntime reports them through
 * AttackPhaseEntered.
 */
using DALROVO.CoreSystem;
using System;
using UnityEngine;
using Sirenix.OdinInspector;

namespace DALROVO.Weapons
{
    public enum AttackPhases
    {
        Anticipation,
        Idle,
        Action,
        Cancel,
        Break,
        Parry,
    }
}
