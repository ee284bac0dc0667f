/*
 * Ends the recovery after a slide. Input toward the facing side goes to running and input away
 * from it goes to idle. With no horizontal input, the state goes idle once its animation ends.
 */
using DALROVO;
using DALROVO.FSMSystem;

public class PlayerRiseState : PlayerGroundedState
{
    public PlayerRiseState(Player player, PlayerStateMachine stateMachine, string animBoolName,StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (isExitingState) return;
        if (xInput == -movement.FacingDirection)
        {
            stateMachine.ChangeState(player.IdleState);
        }
        else if (xInput == movement.FacingDirection)
        {
            stateMachine.ChangeState(player.MoveState);
        }
        else
        {
            if (isAnimationFinished)
            {
                stateMachine.ChangeState(player.IdleState);
            }
        }
    }
    
    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        // Braking is timed from this state's own startTime, so leftover slide speed decays over
        // SlideBrakeTime along the friction curve.
        movement.Brake(startTime, playerData.SlideBrakeTime, playerData.SlideFrictionCurve);
    }
}
