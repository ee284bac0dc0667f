/*
 * Names the four screen corners, top row first and left before right.
 */
namespace DALROVO.Mobile
{
    public enum MobileScreenCorner
    {
        TopLeft = 0,
        TopRight = 1,
        BottomLeft = 2,
        BottomRight = 3,
    }
}
