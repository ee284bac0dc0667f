/*
 * Chooses which screen-shatter effect to run from a requested mode and two support flags.
 */
namespace DALROVO
{
    public static class ScreenShatterModeResolver
    {
        public static ScreenShatterResolvedMode Resolve(
            ScreenShatterMode requestedMode,
            bool slashSupported,
            bool legacySupported)
        {
            // An explicit Legacy or Slash request never switches to the other effect; it becomes
            // Disabled when unsupported. Any other requested value is treated as automatic and
            // prefers Slash, then Legacy, then Disabled.
            switch (requestedMode)
            {
                case ScreenShatterMode.Legacy:
                    return legacySupported ? ScreenShatterResolvedMode.Legacy : ScreenShatterResolvedMode.Disabled;
                case ScreenShatterMode.Slash:
                    return slashSupported ? ScreenShatterResolvedMode.Slash : ScreenShatterResolvedMode.Disabled;
                default:
                    return ResolveAuto(slashSupported, legacySupported);
            }
        }

        private static ScreenShatterResolvedMode ResolveAuto(bool slashSupported, bool legacySupported)
        {
            if (slashSupported)
                return ScreenShatterResolvedMode.Slash;

            if (legacySupported)
                return ScreenShatterResolvedMode.Legacy;

            return ScreenShatterResolvedMode.Disabled;
        }
    }
}
