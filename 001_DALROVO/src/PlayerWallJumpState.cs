/*
 * Launches the player away from or along a wall at a set speed and angle, then hands control back
 * once WallJumpTime has passed. DetermineWallJumpDirection must be called before entry, because
 * Enter reads the stored direction.
 */
using DALROVO;
using DALROVO.FSMSystem;

public class PlayerWallJumpState : PlayerAbilityState
{
    private int wallJumpDirection;
    
    public PlayerWallJumpState(Player player, PlayerStateMachine stateMachine, string animBoolName,StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        POBInputManager.UseActionInput(PlayerInputType.Jump);
        movement.SetVelocity(playerData.WallJumpVelocity, playerData.WallJumpAngle, wallJumpDirection);
        // Turns the player toward the launch direction; Exit turns it back toward the current
        // input.
        movement.CheckIfShouldFlip(wallJumpDirection);
    }

    public override void Exit()
    {
        base.Exit();
        movement.CheckIfShouldFlip(xInput);
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (StateNow >= startTime + playerData.WallJumpTime)
        {
            isAbilityDone = true;
        }
    }

    public void DetermineWallJumpDirection(bool value)
    {
        // True jumps away from the current facing: facing 1 gives -1. False keeps the facing
        // direction.
        wallJumpDirection = value ? -movement.FacingDirection : movement.FacingDirection;
    }
}
