/*
 * Numbers twelve mobile button identifiers, with None as zero and the actions from Jump to Cancel
 * after it.
 */
namespace DALROVO.Mobile
{
    public enum MobileButtonID
    {
        None = 0,
        Jump = 1,
        Attack = 2,
        SecondaryAttack = 3,
        Dash = 4,
        Skill = 5,
        Ultimate = 6,
        Interact = 7,
        Pause = 8,
        Inventory = 9,
        Confirm = 10,
        Cancel = 11,
    }
}
