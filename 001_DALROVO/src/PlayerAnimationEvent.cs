/// <summary>
/// Three player animation callbacks: finish, action and interrupt.
/// </summary>
public enum PlayerAnimationEvent
{
    OnFinish,
    OnAction,
    OnInterrupt,
}
