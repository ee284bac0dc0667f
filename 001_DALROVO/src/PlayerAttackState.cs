/*
 * Drives one weapon slot's attack as a player state. The constructor binds the core's weapon
 * runtime for its WeaponType, throwing if that runtime cannot attack. It then subscribes to the
 * weapon's events and to global add and remove weapon events, which stay hooked until Dispose.
 * Weapon events set flags for flip tracking, interrupt, dash interrupt and charge super-cancel,
 * and LogicUpdate reads those flags each tick; Finished marks the ability done. Other states call
 * CheckIfCanAttack, which changes into this state when input and disable masks allow it.
 */
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Weapons;

using System;

using UnityEngine;

public class PlayerAttackState : PlayerAbilityState
{
    private readonly IWeaponAttackRuntime weapon;
    private readonly WeaponType weaponType;

    private bool shouldCheckFlip;
    private bool canDashInterrupt;
    private bool canInterrupt;
    private bool canSuperCancelCharge;

    public PlayerAttackState(Player player, PlayerStateMachine stateMachine, string animBoolName, WeaponType newWeaponType, StateType stateType)
        : base(player, stateMachine, animBoolName, stateType)
    {
        weaponType = newWeaponType;
        // The state cannot exist without an attack-capable runtime for its slot, so construction
        // fails outright.
        if (!core.TryGetWeaponRuntime(newWeaponType, out IWeaponRuntime runtime) || runtime is not IWeaponAttackRuntime attackRuntime)
            throw new InvalidOperationException($"Weapon runtime for {newWeaponType} is missing or does not support attack operations.");

        weapon = attackRuntime;
        weapon.SetCore(core);

        AfterAddWeaponEvent.Register((core, weaponType), HandleAddWeapon);
        AfterRemoveWeaponEvent.Register((core, weaponType), HandleRemoveWeapon);
        weapon.Finished += HandleFinish;
        weapon.FlipActiveChanged += HandleFlipActive;
        weapon.InterruptEnabled += SetCanInterrupt;
        weapon.AttackPhaseEntered += HandleAttackPhases;
        weapon.DashInterruptEnabled += SetCanDashInterrupt;
        // The attack action event opens the dash interrupt window exactly as DashInterruptEnabled
        // does.
        weapon.AttackAction += SetCanDashInterrupt;
    }

    /// <summary>
    /// Unhooks the event handlers. The player calls it as it is destroyed; until then they stay
    /// registered.
    /// </summary>
    public void Dispose()
    {
        AfterAddWeaponEvent.Unregister((core, weaponType), HandleAddWeapon);
        AfterRemoveWeaponEvent.Unregister((core, weaponType), HandleRemoveWeapon);
        weapon.Finished -= HandleFinish;
        weapon.FlipActiveChanged -= HandleFlipActive;
        weapon.InterruptEnabled -= SetCanInterrupt;
        weapon.AttackPhaseEntered -= HandleAttackPhases;
        weapon.DashInterruptEnabled -= SetCanDashInterrupt;
        weapon.AttackAction -= SetCanDashInterrupt;
    }

    public override void Enter()
    {
        base.Enter();
        POBInputManager.UseAttackInput(weaponType);

        // Per-attack flags reset on every entry; flip tracking stays on until the weapon switches
        // it off through FlipActiveChanged.
        shouldCheckFlip = true;
        canInterrupt = false;
        canDashInterrupt = false;

        weapon.Enter();

        // With mouse facing enabled, the player turns toward the resolved direction at once
        // instead of waiting for the first logic tick.
        if (DALROVO.Utilities.AttackFacingResolver.IsMouseFacingEnabled())
        {
            int facingDirection = DALROVO.Utilities.AttackFacingResolver.Resolve(xInput, movement.FacingDirection, player.transform.position);
            movement.CheckIfShouldFlip(facingDirection);
        }
    }

    public override void Exit()
    {
        base.Exit();
        weapon.Exit();
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        // Stops here if the base update already left the state.
        if (isExitingState) return;

        // Standing on ground during an attack restores the jump count.
        if (isGrounded)
            player.JumpState.ResetAmountOfJumpsLeft();

        if (shouldCheckFlip)
        {
            int facingDirection = DALROVO.Utilities.AttackFacingResolver.Resolve(xInput, movement.FacingDirection, player.transform.position);
            movement.CheckIfShouldFlip(facingDirection);
        }

        // Once the dash window opens, an available dash or jump makes the method use the attack
        // input and skip the rest of the tick.
        if (canDashInterrupt)
        {
            if (player.DashState.CanDash() || player.JumpState.CanJump())
            {
                POBInputManager.UseAttackInput(weaponType);
                return;
            }
        }

        if (canInterrupt)
        {
            // Each Can or CheckIfCanAttack call is tried in order and short-circuits, so any
            // action that can start takes priority. The attack ends only when none can and there
            // is horizontal input or down held.
            if (!player.JumpState.CanJump()
                && !player.UltimateState.CanUlt()
                && !player.SkillState.CanSkill()
                && !player.DashState.CanDash()
                && !player.PrimaryAttackState.CheckIfCanAttack(true)
                && !player.SecondaryAttackState.CheckIfCanAttack(true)
                && (xInput != 0 || yInput == -1))
            {
                isAbilityDone = true;
                return;
            }
        }
        else if (canSuperCancelCharge)
        {
            // The when-guards run for their effect: CheckIfCanAttack(false) switches to the other
            // slot's attack on a fresh press only. If a guard fails, the default arm tries dash
            // and jump.
            switch (weaponType)
            {
                case WeaponType.Primary when player.SecondaryAttackState.CheckIfCanAttack(holdInput: false):
                case WeaponType.Secondary when player.PrimaryAttackState.CheckIfCanAttack(holdInput: false):
                    break;
                default:
                    if (player.DashState.CanDash() || player.JumpState.CanJump())
                        break;
                    break;
            }
        }
    }

    private void HandleAddWeapon(WeaponStatus status)
    {
        HandleWeaponChange(status, true);
    }

    private void HandleRemoveWeapon(WeaponStatus status)
    {
        HandleWeaponChange(status, false);
    }

    private void HandleWeaponChange(WeaponStatus status, bool isAdding)
    {
        // Adding a weapon without data is ignored; removal always rebinds to null.
        WeaponDataSO data = status?.WeaponData;
        if (isAdding && !data)
            return;

        // An attack in progress is left for Idle before the runtime's data changes.
        if (stateMachine.CurrentState == this)
            stateMachine.ChangeState(player.IdleState);

        weapon.SetData(isAdding ? status : null);
    }

    public bool CheckIfCanAttack(bool holdInput = true, bool counter = false)
    {
        // Needs weapon data and an unbroken weapon, plus a press, or a hold when holdInput is
        // true. Input is indexed by the slot's enum value.
        bool canAttack = weapon.WeaponData
            && !weapon.WeaponBreak
            && (POBInputManager.AttackInputs[(int)weaponType].IsPressed
                || (holdInput && POBInputManager.AttackInputs[(int)weaponType].IsHeld));
        // A disable mask covering this slot refuses the attack even when input is present.
        if (canAttack && player.IsActionDisabled(GetActionDisableMask()))
            return false;
        if (canAttack)
        {
            // A counter puts the weapon into its execute state before the change into this state.
            if (counter)
                weapon.SetAttackState(WeaponStateType.execute);

            stateMachine.ChangeState(this);
        }

        return canAttack;
    }

    private PlayerActionDisableMask GetActionDisableMask()
    {
        // Every slot other than Primary maps to the secondary weapon mask.
        return weaponType == WeaponType.Primary
            ? PlayerActionDisableMask.PrimaryWeapon
            : PlayerActionDisableMask.SecondaryWeapon;
    }

    private void HandleAttackPhases(AttackPhases phases)
    {
        // Only the Action phase runs at the stat attack speed; every other phase plays at normal
        // speed.
        weapon.SetAnimSpeed(phases == AttackPhases.Action ? stats.AttackSpeed : 1f);
        // Charge super-cancel is possible only in the Idle phase of a weapon that has an
        // "InputHoldData" component.
        canSuperCancelCharge = phases == AttackPhases.Idle && weapon.WeaponData.ComponentData.ContainsKey("InputHoldData");
    }

    private void SetCanDashInterrupt()
    {
        canDashInterrupt = true;
    }

    private void SetCanInterrupt()
    {
        canInterrupt = true;
    }

    private void HandleFlipActive(bool value)
    {
        shouldCheckFlip = value;
        // The weapon's facing input follows the same flag this state uses for flip checks.
        weapon.SetFacingInputActive(value);
    }

    public void HandleFinish()
    {
        isAbilityDone = true;
    }
}
