/*
 * Four states in which UI, not None, is 0 and the default.
 */
namespace DALROVO
{
    public enum GameState
    {
        UI,
        Gameplay,
        Wait,
        None,
    }
}
