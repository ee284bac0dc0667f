namespace DALROVO
{
    /// <summary>
    /// Holds the player's current state and switches states: the old state exits, then the new
    /// one enters. A state may redirect the change by requesting another one from its Enter; a
    /// request made while a state is exiting is refused, so callers read CurrentState to see
    /// where the machine ended up.
    /// </summary>
    public class PlayerStateMachine
    {
        private bool isExiting;

        public PlayerState CurrentState { get; private set; }

        public void Initialize(PlayerState startingState)
        {
            CurrentState = startingState;
            CurrentState?.Enter();
        }

        public void ChangeState(PlayerState newState)
        {
            if (newState == null || isExiting)
            {
                return;
            }

            if (CurrentState != null)
            {
                isExiting = true;
                try
                {
                    CurrentState.Exit();
                }
                finally
                {
                    isExiting = false;
                }
            }

            CurrentState = newState;
            CurrentState.Enter();
        }
    }
}
