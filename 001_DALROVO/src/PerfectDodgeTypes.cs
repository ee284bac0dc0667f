/*
 * Four small enums, three of which hold an alias: ForcePerfectDodge, RequireAndConsumeDashCost and
 * Attacker each share the value of the member above them, so a switch cannot list both names.
 */
namespace DALROVO
{
    public enum PlayerStateRequestType
    {
        PerfectDodge,
        ForcePerfectDodge = PerfectDodge,
    }

    public enum PerfectDodgeResourcePolicy
    {
        IgnoreResourceCost,
        UseExistingDashRules,
        RequireAndConsumeDashCost = UseExistingDashRules,
    }

    public enum PerfectDodgeFacingMode
    {
        KeepCurrentFacing,
        FaceSource,
    }

    public enum PerfectDodgeTargetMode
    {
        None,
        SetSourceAsTarget,
        Attacker = SetSourceAsTarget,
    }
}
