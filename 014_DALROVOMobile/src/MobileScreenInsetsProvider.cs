using UnityEngine;

namespace DALROVO.Mobile
{
    /// <summary>
    /// Reads the screen insets once and caches them until InvalidateCache. Desktop reports its
    /// safe area alone; mobile platforms without rounded-corner data fall back to the safe area.
    /// </summary>
    public static class MobileScreenInsetsProvider
    {
        private static MobileScreenInsets? cached;

        public static MobileScreenInsets GetCurrent()
        {
            if (cached.HasValue)
                return cached.Value;

            // Android's density is dpi / 160; an unknown dpi counts as density 1.
            float density = Screen.dpi > 0f ? Screen.dpi / 160f : 1f;
            MobileScreenInsetsSource source = Application.isMobilePlatform
                ? MobileScreenInsetsSource.SafeAreaFallback
                : MobileScreenInsetsSource.Desktop;
            cached = new MobileScreenInsets(source, Screen.safeArea, density, false);
            return cached.Value;
        }

        public static void InvalidateCache()
        {
            cached = null;
        }
    }
}
