/*
 * Base player state for abilities. Each frame, DoChecks refreshes the ground and inner flags and
 * the jump hold is read. Once isAbilityDone is true and core time is not frozen, CompleteAbility
 * moves to a follow-up state. It also provides helpers to try actions in priority order and to
 * drop after-images as the player travels.
 */
using DALROVO;
using UnityEngine;

public class PlayerAbilityState : PlayerState
{
    protected bool isAbilityDone;
    protected bool isGrounded;
    protected bool inner;
    
    protected Vector2 lastAIPos; //After image 위치
    
    protected bool jumpInputHold;

    protected PlayerAbilityState(Player player, PlayerStateMachine stateMachine, string animBoolName, DALROVO.FSMSystem.StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    protected override void DoChecks()
    {
        base.DoChecks();

        isGrounded = collisionSenses.Ground;
        inner = collisionSenses.Inner;
    }

    public override void Enter()
    {
        base.Enter();

        // Cleared on every entry, so a done flag left from an earlier run cannot end this run on
        // its first update.
        isAbilityDone = false;
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();

        // Read before the frozen check, so the hold state stays current even while other logic is
        // paused.
        jumpInputHold = POBInputManager.ActionInputs[0].IsHeld;
        
        // 코어 조작 중일 때 행동 제한
        if (IsCoreTimeFrozen)
            return;
        
        if (!isAbilityDone)
            return;

        CompleteAbility();
    }

    protected void CompleteAbility()
    {
        // The first matching branch wins. Being airborne or inner overrides every grounded choice.
        if (inner || !isGrounded)
        {
            stateMachine.ChangeState(player.InAirState);
        }
        else if (POBInputManager.HasAutoPilotDropDownIntent && collisionSenses.GroundOneWay)
        {
            // 유지층 낙하 의도 → DownState로
            stateMachine.ChangeState(player.DownState);
        }
        else if (isGrounded && yInput == -1 && xInput == movement.FacingDirection)
        {
            // Down plus forward is checked before plain down, so it slides instead of crouching.
            stateMachine.ChangeState(player.SlideState);
        }
        else if (isGrounded && yInput == -1)
        {
            stateMachine.ChangeState(player.CrouchIdleState);
        }
        else if (isGrounded && xInput != 0)
        {
            stateMachine.ChangeState(player.MoveState);
        }
        else if (isGrounded && Mathf.Abs(movement.CurrentVelocity.x) > 7f && xInput != movement.FacingDirection)
        {
            // Example: grounded, no horizontal input, facing 1: a speed of 8 brakes, while a speed
            // of 5 falls through to idle.
            stateMachine.ChangeState(player.BrakeState);
        }
        else if (isGrounded && xInput != movement.FacingDirection)
        {
            stateMachine.ChangeState(player.IdleState);
        }
    }

    protected void CheckAction()
    {
        // 우선순위: 궁 → 스킬 → 대시
        if (!player.UltimateState.CanUlt() && !player.SkillState.CanSkill() && !player.DashState.CanDash())
        {
            // The secondary attack is tried only when the primary check returns false.
            if(!player.PrimaryAttackState.CheckIfCanAttack(true, false))
            {
                player.SecondaryAttackState.CheckIfCanAttack(true, false);
            }
        }
    }

    #region After Image
    private void PlaceAfterImage()
    {
        POBAssetsUtilities.SpawnEntityAfterImage(core, 0f);
        lastAIPos = player.transform.position;
    }

    /// <summary>
    /// Resets the anchor, so the next distance check measures from here and not from an older
    /// position.
    /// </summary>
    protected void ResetAfterImagePosition() {
        lastAIPos = player.transform.position;
    }

    /// <summary>
    /// Example: with dist 0.5, a move of 0.6 from the anchor spawns one image and moves the anchor
    /// to the current position.
    /// </summary>
    protected void CheckIfShouldPlaceAfterImage(float dist) {
        if (Vector2.Distance(player.transform.position, lastAIPos) >= dist)
            PlaceAfterImage();
    }
    #endregion
}
