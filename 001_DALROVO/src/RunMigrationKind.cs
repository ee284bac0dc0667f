/*
 * Seven migration kinds, from ExistingBp2 as 0 through Failed as 6.
 */
namespace DALROVO
{
    public enum RunMigrationKind
    {
        ExistingBp2,
        MigratedLegacy,
        ConvertedBp2Content,
        LegacyWeeklyRejected,
        FutureUnsupported,
        Invalid,
        Failed
    }
}
