using DALROVO;
using DALROVO.FSMSystem;
using DALROVO.POBUtilities;

/// <summary>
/// 고체 타일 관통(하방 점프) 상태.
/// 고체 타일 레이어 충돌을 무시하고 하강하며, 일정 시간 동안 컨트롤 잠금.
/// </summary>
public class PlayerMoveDownState : PlayerAbilityState
{
    public PlayerMoveDownState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        // The layer swap lets the player fall through platforms; it is reverted below.
        player.SetLayer(POBLayer.PlayerDown);
        POBInputManager.UseActionInput(PlayerInputType.Jump);
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        // Frozen core time keeps the lock active, with no change of layer or state.
        if (IsCoreTimeFrozen) return;
        // 0.3초간 컨트롤 잠금
        if (StateNow > 0.3f + startTime)
        {
            player.SetLayer(POBLayer.Player);
            stateMachine.ChangeState(player.InAirState);
        }
    }
}
