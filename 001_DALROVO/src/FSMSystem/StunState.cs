/*
 * Keeps the entity stunned until its Stamina reports reaching its maximum; only then are the usual
 * transitions checked.
 */
using DALROVO.CoreSystem;

namespace DALROVO.FSMSystem
{
    public class StunState : State
    {
        readonly Stats stats;
        bool stunFinish = false;

        public StunState(Entity entity, StateType stateType, StateDataSO stateData) : base(entity, stateType, stateData)
        {
            stats = core.GetCoreComponent<Stats>();
        }

        void StunFinish() => stunFinish = true;

        public override void Enter()
        {
            base.Enter();

            stunFinish = false;

            // Attached on Enter and removed on Exit, so the handler exists only while stunned.
            stats.Stamina.OnCurrentValueMax += StunFinish;
        }

        public override void Exit()
        {
            base.Exit();

            stats.Stamina.OnCurrentValueMax -= StunFinish;
        }

        protected override void CheckForTransitions()
        {
            if (stunFinish)
            {
                base.CheckForTransitions();
            }
        }
    }
}
