/*
 * Names four button behaviours: normal, hold, hold-or-tap and double-tap.
 */
namespace DALROVO.Mobile
{
    public enum ButtonType
    {
        Normal = 0,
        Hold = 1,
        HoldOrTap = 2,
        DoubleTap = 3,
    }
}
