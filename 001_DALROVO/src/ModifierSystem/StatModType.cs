/*
 * The spaced values 1, 101 and 201 keep Flat, PercentAdd and PercentMult in numeric order.
 */
namespace DALROVO.ModifierSystem
{
    public enum StatModType
    {
        Flat = 1,
        PercentAdd = 101,
        PercentMult = 201
    }
}
