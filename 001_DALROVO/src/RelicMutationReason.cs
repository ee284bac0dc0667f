/*
 * Five relic mutation reasons, with Runtime as the zero default.
 */
namespace DALROVO
{
    public enum RelicMutationReason
    {
        Runtime,
        Restore,
        Replacement,
        Discard,
        Upgrade,
    }
}
