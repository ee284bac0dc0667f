using System;
using UnityEngine;

namespace TALVOLIX.Wallpaper
{
    /// <summary>
    /// Hosts the game window as the desktop wallpaper: re-parents it into the desktop's wallpaper
    /// layer behind the icons, through the Win32 backend, and shows a tray icon to leave. A player
    /// with no backend (not on Windows) has no desktop to host on, so Attach reports failure.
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

        private static bool IsWindowsPlayer => Application.platform == RuntimePlatform.WindowsPlayer;
        public static IWin32WallpaperBackend Backend { get; set; } = IsWindowsPlayer ? new Win32WallpaperBackend() : null;
        public static IWallpaperTrayBackend TrayBackend { get; set; } = IsWindowsPlayer ? new Win32WallpaperTrayBackend() : null;

        private const string TrayTooltip = "Click to leave wallpaper mode";
        private const int GwlStyle = -16, WsChild = 0x40000000, MonitorDefaultToNearest = 2;
        // Popup, frame and minimized/maximized state: what a top-level window has and a child must not.
        private const int TopLevelStyles = unchecked((int)0x80000000) | 0x00CF0000 | 0x21000000;
        private const uint SwpNoZOrder = 0x4, SwpNoActivate = 0x10, SwpFrameChanged = 0x20, SwpShowWindow = 0x40;
        // Asks the shell to put a WorkerW window behind the desktop icons (undocumented, stable since Windows 8).
        private const uint SpawnWorkerW = 0x052C, SmtoNormal = 0;

        private static IntPtr _window, _layer, _parent, _style;
        private static WindowPlacementDiagnostic _placement;
        private static RectInt _monitorRect;

        /// <summary>Returns whether the window is now hosted as the wallpaper.</summary>
        public static bool Attach()
        {
            if (IsAttached)
                return true;

            if (Backend == null)
            {
                Debug.LogError("[Wallpaper] Attach failed: this player has no Windows desktop to host the window");
                return false;
            }

            var window = FindPlayerWindow();
            if (window == IntPtr.Zero)
                return Fail("the player's window was not found", window);
            var layer = FindWallpaperLayer();
            if (layer == IntPtr.Zero)
                return Fail("no wallpaper layer behind the desktop icons", window);
            if (!Backend.TryGetWindowPlacement(window, out _placement) ||
                !Backend.TryGetMonitorRect(Backend.MonitorFromWindow(window, MonitorDefaultToNearest), out _monitorRect))
                return Fail("the window's placement or monitor could not be read", window);

            _window = window;
            _layer = layer;
            _parent = Backend.GetParent(window);
            _style = Backend.GetWindowLong(window, GwlStyle);
            // Win32 wants WS_CHILD in place of WS_POPUP before a top-level window takes a parent.
            Backend.SetWindowLong(window, GwlStyle, (IntPtr)(unchecked((int)_style.ToInt64()) & ~TopLevelStyles | WsChild));
            if (Backend.SetParent(window, layer) == IntPtr.Zero)
                return Fail("the window could not be re-parented into the wallpaper layer", window, true);
            if (!FitToMonitor())
                return Fail("the window could not be sized to its monitor", window, true);
            if (TrayBackend?.Show(window, TrayTooltip, RequestExit, null) != true)
                return Fail("the tray icon to leave wallpaper mode could not be shown", window, true);

            IsAttached = true;
            OnAttachedChanged?.Invoke(true);
            return true;
        }

        public static void Detach()
        {
            if (!IsAttached)
                return;

            TrayBackend.Hide();
            Restore();
            IsAttached = false;
            OnAttachedChanged?.Invoke(false);
        }

        /// <summary>
        /// Per-frame upkeep while idle mode runs: keeps the attached window over its monitor, and
        /// detaches once the desktop's wallpaper layer is gone (the shell restarted).
        /// </summary>
        public static void Tick()
        {
            if (!IsAttached)
                return;

            if (!Backend.IsWindow(_layer))
            {
                Debug.LogWarning("[Wallpaper] The desktop's wallpaper layer is gone, detaching");
                Detach();
            }
            else if (!Backend.TryGetWindowRect(_window, out var rect) || !rect.Equals(_monitorRect))
                FitToMonitor();
        }

        private static void RequestExit()
        {
            // Nobody took the request: the window leaves the desktop anyway, so it is not left
            // behind the icons.
            if (TrayExitRequestHandler?.Invoke() != true)
                Detach();
        }

        private static IntPtr FindPlayerWindow()
        {
            var process = (uint)System.Diagnostics.Process.GetCurrentProcess().Id;
            var found = IntPtr.Zero;
            Backend.EnumWindows((window, _) =>
            {
                Backend.GetWindowThreadProcessId(window, out var owner);
                if (owner != process || Backend.GetClassName(window) != "UnityWndClass")
                    return true;
                found = window;
                return false;
            }, IntPtr.Zero);
            return found;
        }

        private static IntPtr FindWallpaperLayer()
        {
            var progman = Backend.FindWindow("Progman", null);
            if (progman == IntPtr.Zero)
                return IntPtr.Zero;
            Backend.SendMessageTimeout(progman, SpawnWorkerW, IntPtr.Zero, IntPtr.Zero, SmtoNormal, 1000, out _);

            // Newer shells keep the layer inside Progman; older ones put it right after the
            // top-level window that holds the icons (SHELLDLL_DefView).
            var layer = Backend.FindWindowEx(progman, IntPtr.Zero, "WorkerW", null);
            if (layer == IntPtr.Zero)
                Backend.EnumWindows((top, _) =>
                {
                    if (Backend.FindWindowEx(top, IntPtr.Zero, "SHELLDLL_DefView", null) == IntPtr.Zero)
                        return true;
                    layer = Backend.FindWindowEx(IntPtr.Zero, top, "WorkerW", null);
                    return false;
                }, IntPtr.Zero);
            return layer;
        }

        private static bool FitToMonitor()
        {
            // A child is placed in its parent's client coordinates, and the layer spans the whole
            // virtual screen, whose origin may lie left of or above the primary monitor.
            var origin = Vector2Int.zero;
            Backend.ClientToScreen(_layer, ref origin);
            return Backend.SetWindowPos(_window, IntPtr.Zero, _monitorRect.x - origin.x, _monitorRect.y - origin.y,
                _monitorRect.width, _monitorRect.height, SwpNoZOrder | SwpNoActivate | SwpFrameChanged | SwpShowWindow);
        }

        private static void Restore()
        {
            // The old styles go back before the window leaves its parent, as Win32 wants.
            Backend.SetWindowLong(_window, GwlStyle, _style);
            Backend.SetParent(_window, _parent);
            var rect = _placement.NormalPosition;
            Backend.SetWindowPos(_window, IntPtr.Zero, rect.x, rect.y, rect.width, rect.height,
                SwpNoZOrder | SwpNoActivate | SwpFrameChanged);
            Backend.ShowWindow(_window, _placement.ShowCommand);
        }

        private static bool Fail(string step, IntPtr window, bool restore = false)
        {
            // The error code is read first, before any other call can overwrite it.
            var error = Backend.GetLastError();
            var placement = Backend.TryGetWindowPlacement(window, out var p)
                ? $"show={p.ShowCommand} normal={p.NormalPosition}"
                : "unknown";
            Debug.LogError($"[Wallpaper] Attach failed: {step} (error {error}, window placement {placement})");
            if (restore)
                Restore();
            return false;
        }
    }
}
