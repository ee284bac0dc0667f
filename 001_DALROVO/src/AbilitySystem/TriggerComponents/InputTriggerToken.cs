namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// One input of the Gameplay action map. Move is the whole stick; MoveUp to MoveRight are its
    /// directions; the four face buttons are read by name.
    /// </summary>
    public enum InputTriggerToken
    {
        None,
        Move,
        MoveUp,
        MoveDown,
        MoveLeft,
        MoveRight,
        Attack,
        SecondaryAttack,
        Jump,
        Dash,
        Skill,
        Ultimate,
        Interact,
        Pause,
        Inventory,
        NorthButton,
        SouthButton,
        EastButton,
        WestButton
    }
}
