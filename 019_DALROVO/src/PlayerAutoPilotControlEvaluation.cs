/*
 * Immutable result of one autopilot control evaluation: whether the evaluation handled control,
 * which decision was made, a platform input frame and an optional combat-plane target.
 * Construction goes only through the static factories. Each factory pairs a decision kind with the
 * payload that fits it. Only CombatPlane and FromAuthority can set a combat-plane target; the
 * others store Vector2.zero with the flag false.
 */
using UnityEngine;

namespace DALROVO
{

public readonly struct PlayerAutoPilotControlEvaluation
{
    public readonly bool Handled;
    public readonly PlayerAutoPilotControlDecision Decision;
    public readonly PlayerAutoPilotInputFrame PlatformFrame;
    /// <summary>
    /// Holds a real point only when HasCombatPlaneTarget is true; otherwise it is Vector2.zero,
    /// which must not be read as a target.
    /// </summary>
    public readonly Vector2 CombatPlaneTarget;
    public readonly bool HasCombatPlaneTarget;

    private PlayerAutoPilotControlEvaluation(
        bool handled,
        PlayerAutoPilotControlDecision decision,
        PlayerAutoPilotInputFrame platformFrame,
        Vector2 combatPlaneTarget,
        bool hasCombatPlaneTarget)
    {
        Handled = handled;
        Decision = decision;
        PlatformFrame = platformFrame;
        CombatPlaneTarget = combatPlaneTarget;
        HasCombatPlaneTarget = hasCombatPlaneTarget;
    }

    /// <summary>
    /// Unhandled is the only factory with Handled false. It still carries a LocalCombat decision
    /// with source "LocalCombat", an empty frame and no target.
    /// </summary>
    public static PlayerAutoPilotControlEvaluation Unhandled()
    {
        return new PlayerAutoPilotControlEvaluation(false, PlayerAutoPilotControlDecision.LocalCombat("LocalCombat"), PlayerAutoPilotInputFrame.Empty, Vector2.zero, false);
    }

    public static PlayerAutoPilotControlEvaluation PlatformNavigate(PlayerAutoPilotInputFrame platformFrame, string finalInputSource)
    {
        return new PlayerAutoPilotControlEvaluation(true, PlayerAutoPilotControlDecision.PlatformNavigate(finalInputSource), platformFrame, Vector2.zero, false);
    }

    public static PlayerAutoPilotControlEvaluation PlatformIdle(string finalInputSource)
    {
        return new PlayerAutoPilotControlEvaluation(true, PlayerAutoPilotControlDecision.PlatformIdle(finalInputSource), PlayerAutoPilotInputFrame.Empty, Vector2.zero, false);
    }

    public static PlayerAutoPilotControlEvaluation CombatPlane(Vector2 resolvedTarget, string finalInputSource)
    {
        return new PlayerAutoPilotControlEvaluation(true, PlayerAutoPilotControlDecision.ArrivedCombatPlane(finalInputSource), PlayerAutoPilotInputFrame.Empty, resolvedTarget, true);
    }

    /// <summary>
    /// Delegates to the frame overload with an empty frame. Both overloads use the fixed source
    /// "Exit" instead of a caller-supplied string.
    /// </summary>
    public static PlayerAutoPilotControlEvaluation Exit()
    {
        return Exit(PlayerAutoPilotInputFrame.Empty);
    }

    public static PlayerAutoPilotControlEvaluation Exit(PlayerAutoPilotInputFrame platformFrame)
    {
        return new PlayerAutoPilotControlEvaluation(true, PlayerAutoPilotControlDecision.Exit("Exit"), platformFrame, Vector2.zero, false);
    }

    /// <summary>
    /// The fallback input goes into the PlatformFrame slot, the same slot that navigation input
    /// uses.
    /// </summary>
    public static PlayerAutoPilotControlEvaluation NoPathFallback(PlayerAutoPilotInputFrame fallbackFrame, string finalInputSource)
    {
        return new PlayerAutoPilotControlEvaluation(true, PlayerAutoPilotControlDecision.NoPathRecover(finalInputSource), fallbackFrame, Vector2.zero, false);
    }

    public static PlayerAutoPilotControlEvaluation LocalCombat(string finalInputSource)
    {
        return new PlayerAutoPilotControlEvaluation(true, PlayerAutoPilotControlDecision.LocalCombat(finalInputSource), PlayerAutoPilotInputFrame.Empty, Vector2.zero, false);
    }

    /// <summary>
    /// Copies the decision, frame and target fields from the authority result unchanged and always
    /// sets Handled true.
    /// </summary>
    public static PlayerAutoPilotControlEvaluation FromAuthority(PlayerAutoPilotAuthorityResult authority)
    {
        return new PlayerAutoPilotControlEvaluation(
            true,
            authority.Decision,
            authority.PlatformFrame,
            authority.CombatPlaneTarget,
            authority.HasCombatPlaneTarget);
    }
}

}
