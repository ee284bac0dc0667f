/*
 * Names five comparison operators with implicit values, from GreaterThan = 0 through EqualTo = 4.
 */
namespace DALROVO.AbilitySystem
{
    public enum ComparisonType
    {
        GreaterThan,        // (>)
        LessThan,           // (<)
        GreaterThanOrEqualTo, // (>=)
        LessThanOrEqualTo,   // (<=)
        EqualTo              // (==)
    }
}
