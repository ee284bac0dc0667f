/*
 * Two contracts. The first turns an autopilot on and off through enable, disable or set, and
 * exposes read-only diagnostics such as target health, dash and charge flags, along with a summary
 * string. The second sets an interaction pickup target, pauses exit navigation and reports whether
 * the current room can be traversed.
 */
namespace DALROVO
{
    public interface IPlayerAutoPilotController
    {
        bool IsEnabled { get; }
        void EnableAutoPilot();
        void DisableAutoPilot();
        void SetAutoPilot(bool enabled);
        bool IsAnySuppressionActive { get; }
        int CurrentTargetInstanceId { get; }
        float CurrentTargetHealth { get; }
        float CurrentTargetMaxHealth { get; }
        int AttackWatchdogNoProgressFrames { get; }
        bool HasOffensiveActionThisFrame { get; }
        bool IsDashRequestedThisFrame { get; }
        bool IsActuallyDashing { get; }
        bool IsWeaponActuallyCharging { get; }
        bool IsInputIntentCharging { get; }
        bool IsInputIntentHoldingCharge { get; }
        bool IsInLocalCombatMode { get; }
        string GetDiagnosticSummary();
    }

    public interface IPlayerAutoPilotInteractionController
    {
        void SetInteractionTarget(DALROVO.Item.POBPickup target);
        void PauseExitNavigation(bool paused);
        bool CanTraverseCurrentRoom { get; }
    }
}
