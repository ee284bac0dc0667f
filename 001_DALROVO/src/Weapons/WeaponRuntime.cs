/*
 * Defines a running weapon's read-only view and the attack runtime built on it, which adds setup
 * calls, enter and exit control, and events for attack progress.
 */
using System;
using DALROVO.CoreSystem;

namespace DALROVO.Weapons
{
    public interface IWeaponRuntime
    {
        DALROVO.CoreSystem.Core Core { get; }
        WeaponDataSO WeaponData { get; }
        WeaponStateType CurrentState { get; }
        int CurrentAttackCounter { get; }
        int ActionIndex { get; }
        bool IsActive { get; }
        bool WeaponBreak { get; }
        /// <summary>
        /// AttackModifier is taken from the global namespace, and TryGetModifier looks a modifier
        /// up by its subtype T.
        /// </summary>
        void AddModifier(global::AttackModifier value);
        bool TryGetModifier<T>(out T modifier) where T : global::AttackModifier;
    }

    public interface IWeaponAttackRuntime : IWeaponRuntime
    {
        event Action Finished;
        event Action<bool> FlipActiveChanged;
        event Action InterruptEnabled;
        /// <summary>
        /// The handler receives the AttackPhases value being entered.
        /// </summary>
        event Action<AttackPhases> AttackPhaseEntered;
        event Action DashInterruptEnabled;
        event Action AttackAction;

        void SetCore(DALROVO.CoreSystem.Core core);
        void SetData(WeaponStatus status);
        void Enter();
        void Exit();
        void SetAttackState(WeaponStateType state);
        void SetAnimSpeed(float speed);
        void SetFacingInputActive(bool value);
    }
}
