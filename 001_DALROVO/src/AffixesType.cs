/*
 * Names three affix kinds: none, exclusive or shared.
 */
namespace DALROVO
{
    public enum AffixesType
    {
        None,
        Exclusive,
        Shared,
    }
}
