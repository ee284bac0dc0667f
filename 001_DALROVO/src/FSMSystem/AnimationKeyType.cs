/*
 * Animator parameter kinds Trigger, Bool and Int, valued 0 to 2.
 */
namespace DALROVO.FSMSystem
{
    public enum AnimationKeyType
    {
        Trigger,
        Bool,
        Int
    }
}
