/*
 * Declares two seams between Unity code and the desktop: a tray backend that shows or hides an
 * icon for the Unity window and routes left-clicks and double-clicks to caller callbacks, and a
 * Win32 backend mirroring the window, message, geometry, monitor and focus calls used for
 * wallpaper hosting. Callers depend on these interfaces rather than on native calls, so
 * implementations can be swapped.
 */
using System;
using UnityEngine;

namespace TALVOLIX.Wallpaper
{
    /// <summary>
    /// Unity-facing boundary for platform-specific desktop host operations.
    /// </summary>
    public interface IWallpaperTrayBackend
    {
        /// <summary>
        /// The window handle, tooltip text and both click callbacks are supplied together in one
        /// call; IsShowing exposes the resulting state and Hide reverses it.
        /// </summary>
        bool Show(IntPtr unityWindow, string tooltip, Action onLeftClick, Action onDoubleClick);
        void Hide();
        bool IsShowing { get; }
    }

    /// <summary>
    /// Thin integration boundary around the Win32 window APIs used for wallpaper hosting.
    /// </summary>
    public interface IWin32WallpaperBackend
    {
        IntPtr FindWindow(string className, string windowName);
        IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);
        /// <summary>
        /// As in the Win32 call of the same name, the message's reply arrives through the out
        /// parameter, separate from the returned value.
        /// </summary>
        IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        bool EnumWindows(Func<IntPtr, IntPtr, bool> callback, IntPtr lParam);
        string GetClassName(IntPtr hWnd);
        IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        IntPtr GetParent(IntPtr hWnd);
        IntPtr GetAncestor(IntPtr hWnd, uint flags);
        IntPtr GetWindow(IntPtr hWnd, uint command);
        IntPtr GetWindowLong(IntPtr hWnd, int nIndex);
        IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr value);
        bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint);
        bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        bool ShowWindow(IntPtr hWnd, int showCommand);
        /// <summary>
        /// Geometry results use Unity's RectInt and Vector2Int instead of native structs, so
        /// callers need no interop types.
        /// </summary>
        bool TryGetWindowRect(IntPtr hWnd, out RectInt rect);
        bool TryGetClientRect(IntPtr hWnd, out RectInt rect);
        bool TryGetWindowPlacement(IntPtr hWnd, out WindowPlacementDiagnostic placement);
        bool AdjustWindowRectEx(ref RectInt rect, int style, bool hasMenu, int exStyle);
        bool IsWindow(IntPtr hWnd);
        bool IsWindowVisible(IntPtr hWnd);
        IntPtr MonitorFromWindow(IntPtr hWnd, int flags);
        bool TryGetMonitorRect(IntPtr monitor, out RectInt rect);
        bool ClientToScreen(IntPtr hWnd, ref Vector2Int point);
        IntPtr GetForegroundWindow();
        uint GetWindowThreadProcessId(IntPtr hWnd);
        /// <summary>
        /// This overload also yields the owning process id through the out parameter.
        /// </summary>
        uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
        bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach);
        bool SetForegroundWindow(IntPtr hWnd);
        IntPtr SetActiveWindow(IntPtr hWnd);
        IntPtr SetFocus(IntPtr hWnd);
        int GetLastError();
    }
}
