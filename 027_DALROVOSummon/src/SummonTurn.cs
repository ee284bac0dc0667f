/*
 * Turns a summon around. On entry it records the state clock, flips facing, notifies the summon
 * component and zeroes horizontal velocity. Each physics tick keeps that velocity at zero until
 * IsTurnComplete sees that the minimum duration has passed.
 */
using DALROVO.FSMSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon;

[MovedFrom(true, null, "DALROVO.Runtime")]
public class SummonTurn : StateComponent<SummonTurnData>
{
    private SummonComponent summon = null;
    private float enterTime = 0;

    protected override void SetReference()
    {
        // OnEnter still works if this is null, because it calls through ?.
        summon = core.GetCoreComponent<SummonComponent>();
    }

    public override void OnEnter()
    {
        enterTime = StateNow;
        movement.Flip();
        summon?.OnTurn();
        movement.SetVelocityX(0f);
    }

    public override void OnLogicUpdate() { }

    public override void OnPhysicsUpdate()
    {
        movement.SetVelocityX(0f);
    }

    public override void OnExit() { }

    public bool IsTurnComplete => StateNow - enterTime >= data.MinTurnDuration;
}
