namespace DALROVO.InputHelper
{
    /// <summary>
    /// The input actions that older input trigger data named; kept so that data maps onto
    /// InputTriggerToken.
    /// </summary>
    public enum InputActionType
    {
        None,
        Move,
        Attack,
        SecondaryAttack,
        Jump,
        Dash,
        Skill,
        Ultimate,
        Interact,
        Pause,
        Inventory
    }
}
