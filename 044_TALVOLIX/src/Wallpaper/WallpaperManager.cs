using System;

namespace TALVOLIX.Wallpaper
{
    /// <summary>
    /// Hosts the game window as the desktop wallpaper. This player has no desktop host (no Win32
    /// backend), so Attach reports failure and the window stays detached.
    /// </summary>
    public static class WallpaperManager
    {
        /// <summary>
        /// Called when the tray icon asks to leave wallpaper mode; returns whether the request was
        /// handled.
        /// </summary>
        public static Func<bool> TrayExitRequestHandler { get; set; }

        /// <summary>Raised with the new state whenever the window is attached or detached.</summary>
        public static event Action<bool> OnAttachedChanged;

        public static bool IsAttached { get; private set; }

        /// <summary>Returns whether the window is now hosted as the wallpaper.</summary>
        public static bool Attach()
        {
            if (IsAttached)
                return true;

            // No desktop host is running for this player, so the window cannot be re-parented.
            return false;
        }

        public static void Detach()
        {
            if (!IsAttached)
                return;

            IsAttached = false;
            OnAttachedChanged?.Invoke(false);
        }

        /// <summary>Per-frame upkeep while idle mode runs; a window that never attaches has none.</summary>
        public static void Tick()
        {
        }
    }
}
