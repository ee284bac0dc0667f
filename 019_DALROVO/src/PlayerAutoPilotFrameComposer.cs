/*
 * Merges the platform-navigation input frame and the local-combat input frame into the single
 * frame the player receives, choosing between them by the control decision's mode and recording
 * whether offense and attack facing were suppressed, along with the decision's FinalInputSource.
 */
using UnityEngine;

namespace DALROVO
{
    public readonly struct PlayerAutoPilotComposedFrame
    {
        public readonly PlayerAutoPilotInputFrame Frame;
        public readonly bool OffenseSuppressed;
        public readonly bool AttackFacingSuppressed;
        public readonly string FinalInputSource;

        public PlayerAutoPilotComposedFrame(PlayerAutoPilotInputFrame frame, bool offenseSuppressed, bool attackFacingSuppressed, string finalInputSource)
        {
            Frame = frame;
            OffenseSuppressed = offenseSuppressed;
            AttackFacingSuppressed = attackFacingSuppressed;
            FinalInputSource = finalInputSource;
        }
    }

    public static class PlayerAutoPilotFrameComposer
    {
        /// <summary>
        /// LocalCombat and ArrivedCombatPlane hand the whole frame to combat. PlatformNavigate with
        /// offense allowed keeps navigation movement but copies the four attack flags from combat;
        /// attack facing passes only when the decision allows it and combat asked for it, otherwise
        /// the direction is zeroed. Every other case, including PlatformNavigate without offense,
        /// strips offensive inputs and marks both suppressions.
        /// </summary>
        public static PlayerAutoPilotComposedFrame Compose(PlayerAutoPilotControlDecision decision, PlayerAutoPilotInputFrame platformFrame, PlayerAutoPilotInputFrame combatFrame)
        {
            if (decision.Mode == PlayerAutoPilotControlMode.LocalCombat)
            {
                return new PlayerAutoPilotComposedFrame(combatFrame, false, false, decision.FinalInputSource);
            }

            if (decision.Mode == PlayerAutoPilotControlMode.ArrivedCombatPlane)
            {
                return new PlayerAutoPilotComposedFrame(combatFrame, false, false, decision.FinalInputSource);
            }

            if (decision.Mode == PlayerAutoPilotControlMode.PlatformNavigate && decision.AllowOffense)
            {
                var composedFrame = platformFrame;
                composedFrame.PrimaryAttack = combatFrame.PrimaryAttack;
                composedFrame.SecondaryAttack = combatFrame.SecondaryAttack;
                composedFrame.Skill = combatFrame.Skill;
                composedFrame.Ultimate = combatFrame.Ultimate;
                composedFrame.HasAttackFacingOverride = decision.AllowAttackFacing && combatFrame.HasAttackFacingOverride;
                composedFrame.AttackFacingDirection = composedFrame.HasAttackFacingOverride ? combatFrame.AttackFacingDirection : 0;
                return new PlayerAutoPilotComposedFrame(
                    composedFrame,
                    false,
                    !decision.AllowAttackFacing,
                    decision.FinalInputSource);
            }

            var suppressedFrame = PlayerAutoPilotPlatformNavigation.SuppressOffensiveInputs(platformFrame);
            return new PlayerAutoPilotComposedFrame(suppressedFrame, true, true, decision.FinalInputSource);
        }
    }
}
