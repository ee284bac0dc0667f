using DALROVO.CoreSystem;

namespace DALROVO.FSMSystem
{
    /// <summary>
    /// Stays in knockback until the receiver reports the knockback is done; only then does it check
    /// the normal transitions.
    /// </summary>
    public class KnockBackState : State
    {
        readonly KnockBackReceiver knockBackReceiver;
        bool knockBackFinish = false;

        public KnockBackState(Entity entity, StateType stateType, StateDataSO stateData) : base(entity, stateType, stateData)
        {
            knockBackReceiver = core.GetCoreComponent<KnockBackReceiver>();
            // Subscribed once in the constructor and never removed, so it lives as long as this
            // state.
            knockBackReceiver.OnKnockBackFinish += SetFinish;
        }

        private void SetFinish() => knockBackFinish = true;

        public override void Enter()
        {
            base.Enter();

            knockBackFinish = false;
        }

        protected override void CheckForTransitions()
        {
            if (!knockBackFinish)
            {
                return;
            }

            // Kept until the next Enter, so once the knockback is done every update checks the
            // transitions until one holds.
            base.CheckForTransitions();
        }
    }
}
