/*
 * Ends the stun when the knockback receiver reports that its knockback has finished, through an
 * event subscribed in the constructor.
 */
using DALROVO;
using DALROVO.FSMSystem;

public class PlayerStunState : PlayerAbilityState
{
    private float stunTime;
    public PlayerStunState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
        knockBackReceiver.OnKnockBackFinish += SetFinish;
    }

    private void SetFinish()
    {
        isAbilityDone = true;
    }
}
