using System;

namespace DALROVO
{
    /// <summary>
    /// The game state's three announcements: a request to change the state (the game manager carries it out), and the
    /// moments just before and just after the state changes. Each passes the sender and the state in question.
    /// </summary>
    public static class GameStateEvent
    {
        public static event Action<object, GameState> OnSetChangeGameState;
        public static event Action<object, GameState> OnBeforeStateChange;
        public static event Action<object, GameState> OnAfterStateChange;

        public static void RaiseChangeGameStateEvent(object sender, GameState state)
        {
            OnSetChangeGameState?.Invoke(sender, state);
        }

        public static void RaiseBeforeStateChangeEvent(object sender, GameState currentState)
        {
            OnBeforeStateChange?.Invoke(sender, currentState);
        }

        public static void RaiseAfterStateChangeEvent(object sender, GameState newState)
        {
            OnAfterStateChange?.Invoke(sender, newState);
        }
    }
}
