namespace DALROVO.FSMSystem
{
    /// <summary>
    /// Holds an entity's current state and switches states: the old state exits, then the new one
    /// enters.
    /// </summary>
    public class FiniteStateMachine
    {
        public State CurrentState { get; private set; }

        public void Initialize(State startingState)
        {
            CurrentState = startingState;
            CurrentState?.Enter();
        }

        public void ChangeState(State newState)
        {
            if (newState == null)
            {
                return;
            }

            CurrentState?.Exit();
            CurrentState = newState;
            CurrentState.Enter();
        }
    }
}
