/*
 * Caps the fall speed along a wall at WallSlideVelocity; while the player is rising, vertical
 * speed is left unchanged.
 */
using DALROVO;
using DALROVO.FSMSystem;

public class PlayerWallSlideState : PlayerTouchingWallState
{
    public PlayerWallSlideState(Player player, PlayerStateMachine stateMachine, string animBoolName,StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (movement.CurrentVelocity.y < 0)
        {
            movement.SetVelocityY(-playerData.WallSlideVelocity);
        }
    }
}
