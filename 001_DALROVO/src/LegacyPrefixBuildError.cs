/*
 * Five build error codes with explicit values 0 to 4; None is 0.
 */
namespace DALROVO
{
    public enum LegacyPrefixBuildError
    {
        None=0,
        InvalidSave=1,
        InvalidSeed=2,
        InvalidCursor=3,
        UnknownRoom=4,
    }

}
