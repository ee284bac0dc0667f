/*
 * Names two after-image modes, by time or by distance.
 */
namespace DALROVO
{
    public enum AfterImageType
    {
        Time,
        Distance,
    }
}
