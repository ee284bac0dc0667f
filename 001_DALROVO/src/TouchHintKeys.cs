/*
 * String constants for touch hint action keys; nameof makes each value equal its own member name,
 * so Move is "Move".
 */
namespace DALROVO
{
    /// <summary>
    /// Because these are const, the strings are compiled into callers, and renaming a member
    /// changes its string too.
    /// </summary>
    public static class TouchHintKeys // 所有行动交互按键值
    {
        public const string Move = nameof(Move);
        public const string Jump = nameof(Jump);
        public const string Attack = nameof(Attack);
        public const string SecondaryAttack = nameof(SecondaryAttack);
        public const string Dash = nameof(Dash);
        public const string Skill = nameof(Skill);
        public const string Ultimate = nameof(Ultimate);
        public const string Interact = nameof(Interact);
        public const string Pause = nameof(Pause);
        public const string Inventory = nameof(Inventory);
        public const string Confirm = nameof(Confirm);
        public const string Cancel = nameof(Cancel);
    }
}
