/*
 * Error codes for beginning a weekly run; None is 0, so the default value means no error.
 */
namespace DALROVO.Managers
{
    public enum WeeklyBeginRunError
    {
        None,
        NotReady,
        MissingConfig,
        BeforeActivation,
        OutsideCurrentCycle,
        RuleSetInvalid,
        ManifestInvalid,
        TowerPlanInvalid
    }
}
