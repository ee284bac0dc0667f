/*
 * Immutable decision that pairs a control mode with whether offense and attack facing are allowed,
 * plus a source label. Instances come only from the static factories, since the constructor is
 * private, and each factory fixes the flag combination for its mode.
 */
namespace DALROVO
{
    public readonly struct PlayerAutoPilotControlDecision
    {
        public readonly PlayerAutoPilotControlMode Mode;
        public readonly bool AllowOffense;
        /// <summary>
        /// AllowAttackFacing false with AllowOffense true occurs only through PlatformRangedCombat
        /// called with allowAttackFacing false.
        /// </summary>
        public readonly bool AllowAttackFacing;
        public readonly string FinalInputSource;

        private PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode mode, bool allowOffense, bool allowAttackFacing, string finalInputSource)
        {
            Mode = mode;
            AllowOffense = allowOffense;
            AllowAttackFacing = allowAttackFacing;
            FinalInputSource = finalInputSource;
        }

        public static PlayerAutoPilotControlDecision PlatformNavigate(string finalInputSource)
        {
            return new PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode.PlatformNavigate, false, false, finalInputSource);
        }

        /// <summary>
        /// Keeps the PlatformNavigate mode but allows offense, so only AllowOffense tells it apart
        /// from plain navigation. Traversal callers pass allowAttackFacing false.
        /// </summary>
        public static PlayerAutoPilotControlDecision PlatformRangedCombat(string finalInputSource, bool allowAttackFacing = true)
        {
            return new PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode.PlatformNavigate, true, allowAttackFacing, finalInputSource);
        }

        public static PlayerAutoPilotControlDecision PlatformIdle(string finalInputSource)
        {
            return new PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode.PlatformIdle, false, false, finalInputSource);
        }

        public static PlayerAutoPilotControlDecision LocalCombat(string finalInputSource)
        {
            return new PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode.LocalCombat, true, true, finalInputSource);
        }

        /// <summary>
        /// ArrivedCombatPlane and LocalCombat both allow offense and facing; only Mode differs.
        /// </summary>
        public static PlayerAutoPilotControlDecision ArrivedCombatPlane(string finalInputSource)
        {
            return new PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode.ArrivedCombatPlane, true, true, finalInputSource);
        }

        /// <summary>
        /// Alias that yields the same decision as LocalCombat.
        /// </summary>
        public static PlayerAutoPilotControlDecision Combat(string finalInputSource)
        {
            return LocalCombat(finalInputSource);
        }

        /// <summary>
        /// Exit, NoPathRecover, PlatformIdle and PlatformNavigate allow neither offense nor attack
        /// facing.
        /// </summary>
        public static PlayerAutoPilotControlDecision Exit(string finalInputSource)
        {
            return new PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode.Exit, false, false, finalInputSource);
        }

        public static PlayerAutoPilotControlDecision NoPathRecover(string finalInputSource)
        {
            return new PlayerAutoPilotControlDecision(PlayerAutoPilotControlMode.NoPathRecover, false, false, finalInputSource);
        }

        /// <summary>
        /// Alias for NoPathRecover; it produces the NoPathRecover mode.
        /// </summary>
        public static PlayerAutoPilotControlDecision NoPathFallback(string finalInputSource)
        {
            return NoPathRecover(finalInputSource);
        }
    }
}
