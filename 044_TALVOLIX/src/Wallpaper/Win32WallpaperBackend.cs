/*
 * Implements IWin32WallpaperBackend with user32 functions imported by P/Invoke. It converts Win32
 * RECT and POINT structs to and from Unity's RectInt and Vector2Int. Most methods forward directly
 * to the native call. The Try methods return the native success flag but fill their out value even
 * when that flag is false. Imports declared with SetLastError = true let GetLastError report why
 * they failed, which WallpaperManager.Fail reads right after a failed step.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;

namespace TALVOLIX.Wallpaper
{
    /// <summary>
    /// The Win32 window calls of a Windows player, by P/Invoke to user32.
    /// </summary>
    public sealed class Win32WallpaperBackend : IWin32WallpaperBackend
    {
        private const string User32 = "user32.dll";

        /// <summary>
        /// Sequential layout with four ints matches Win32 RECT. Right and Bottom are exclusive
        /// edges, so width is Right - Left.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Rect { public int Left, Top, Right, Bottom; }

        [StructLayout(LayoutKind.Sequential)]
        private struct Point { public int X, Y; }

        /// <summary>
        /// Matches WINDOWPLACEMENT, whose Length must hold the struct size before
        /// GetWindowPlacement is called. Only ShowCmd and Normal are used here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Placement { public int Length, Flags, ShowCmd; public Point Min, Max; public Rect Normal; }

        /// <summary>
        /// Matches MONITORINFO, whose Size must be set before the call. Monitor is the whole
        /// monitor, and Work excludes the taskbar.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MonitorInfo { public int Size; public Rect Monitor, Work; public int Flags; }

        /// <summary>
        /// Returning false from the callback stops EnumWindows early, which is how WallpaperManager
        /// stops at the first match.
        /// </summary>
        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        /// <summary>
        /// CharSet.Unicode with the W entry points passes strings as UTF-16, and a null string goes
        /// as a null pointer, which FindWindow treats as matching any name.
        /// </summary>
        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindWindowW")]
        private static extern IntPtr NativeFindWindow(string className, string windowName);
        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "FindWindowExW")]
        private static extern IntPtr NativeFindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName);
        /// <summary>
        /// Only handles and integers are passed, so no CharSet is needed.
        /// </summary>
        [DllImport(User32, SetLastError = true, EntryPoint = "SendMessageTimeoutW")]
        private static extern IntPtr NativeSendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);
        [DllImport(User32, SetLastError = true, EntryPoint = "EnumWindows")]
        private static extern bool NativeEnumWindows(EnumWindowsProc callback, IntPtr lParam);
        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetClassNameW")]
        private static extern int NativeGetClassName(IntPtr hWnd, StringBuilder name, int capacity);
        [DllImport(User32, SetLastError = true, EntryPoint = "SetParent")]
        private static extern IntPtr NativeSetParent(IntPtr hWndChild, IntPtr hWndNewParent);
        [DllImport(User32, SetLastError = true, EntryPoint = "GetParent")]
        private static extern IntPtr NativeGetParent(IntPtr hWnd);
        /// <summary>
        /// Both the 32-bit and the pointer-sized entry points are declared. Only the one chosen by
        /// IntPtr.Size is called, and an import is resolved only when it is first called.
        /// </summary>
        [DllImport(User32, SetLastError = true, EntryPoint = "GetWindowLongW")]
        private static extern int GetWindowLong32(IntPtr hWnd, int nIndex);
        [DllImport(User32, SetLastError = true, EntryPoint = "GetWindowLongPtrW")]
        private static extern IntPtr GetWindowLong64(IntPtr hWnd, int nIndex);
        [DllImport(User32, SetLastError = true, EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int nIndex, int value);
        [DllImport(User32, SetLastError = true, EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLong64(IntPtr hWnd, int nIndex, IntPtr value);
        [DllImport(User32, SetLastError = true, EntryPoint = "SetWindowPos")]
        private static extern bool NativeSetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags);
        /// <summary>
        /// This import and the others without SetLastError do not update the error GetLastError
        /// returns, so after them it still shows an earlier call's code.
        /// </summary>
        [DllImport(User32, EntryPoint = "ShowWindow")]
        private static extern bool NativeShowWindow(IntPtr hWnd, int showCommand);
        [DllImport(User32, SetLastError = true)]
        private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);
        [DllImport(User32, SetLastError = true)]
        private static extern bool GetWindowPlacement(IntPtr hWnd, ref Placement placement);
        [DllImport(User32, EntryPoint = "IsWindow")]
        private static extern bool NativeIsWindow(IntPtr hWnd);
        [DllImport(User32, EntryPoint = "MonitorFromWindow")]
        private static extern IntPtr NativeMonitorFromWindow(IntPtr hWnd, int flags);
        [DllImport(User32, CharSet = CharSet.Unicode, SetLastError = true, EntryPoint = "GetMonitorInfoW")]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);
        [DllImport(User32, EntryPoint = "ClientToScreen")]
        private static extern bool NativeClientToScreen(IntPtr hWnd, ref Point point);
        [DllImport(User32, SetLastError = true, EntryPoint = "GetWindowThreadProcessId")]
        private static extern uint NativeGetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        /// <summary>
        /// Converts edges to origin plus size: Left 100 and Right 1920 give x 100 and width 1820.
        /// </summary>
        private static RectInt ToRectInt(Rect r) => new RectInt(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

        public IntPtr FindWindow(string className, string windowName) => NativeFindWindow(className, windowName);
        public IntPtr FindWindowEx(IntPtr parent, IntPtr childAfter, string className, string windowName) =>
            NativeFindWindowEx(parent, childAfter, className, windowName);
        public IntPtr SendMessageTimeout(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result) =>
            NativeSendMessageTimeout(hWnd, msg, wParam, lParam, flags, timeout, out result);
        /// <summary>
        /// The wrapper delegate is only called while EnumWindows runs, and as an argument it stays
        /// alive for that call.
        /// </summary>
        public bool EnumWindows(Func<IntPtr, IntPtr, bool> callback, IntPtr lParam) =>
            NativeEnumWindows((hWnd, l) => callback(hWnd, l), lParam);

        /// <summary>
        /// A 256-character buffer; longer names come back truncated. A return of 0 means failure
        /// and gives null, which never equals "UnityWndClass" in FindPlayerWindow.
        /// </summary>
        public string GetClassName(IntPtr hWnd)
        {
            var name = new StringBuilder(256);
            return NativeGetClassName(hWnd, name, name.Capacity) > 0 ? name.ToString() : null;
        }

        public IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent) => NativeSetParent(hWndChild, hWndNewParent);
        public IntPtr GetParent(IntPtr hWnd) => NativeGetParent(hWnd);
        // 32-bit user32 has no ...LongPtr entry points; there the plain ones are the pointer-sized ones.
        public IntPtr GetWindowLong(IntPtr hWnd, int nIndex) =>
            IntPtr.Size == 8 ? GetWindowLong64(hWnd, nIndex) : (IntPtr)GetWindowLong32(hWnd, nIndex);
        /// <summary>
        /// On 32-bit, ToInt32 loses nothing because pointers are 32 bits there. The previous value
        /// is returned.
        /// </summary>
        public IntPtr SetWindowLong(IntPtr hWnd, int nIndex, IntPtr value) =>
            IntPtr.Size == 8 ? SetWindowLong64(hWnd, nIndex, value) : (IntPtr)SetWindowLong32(hWnd, nIndex, value.ToInt32());
        public bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int width, int height, uint flags) =>
            NativeSetWindowPos(hWnd, insertAfter, x, y, width, height, flags);
        public bool ShowWindow(IntPtr hWnd, int showCommand) => NativeShowWindow(hWnd, showCommand);

        public bool TryGetWindowRect(IntPtr hWnd, out RectInt rect)
        {
            // On failure r is left zeroed, so callers test the return first, as Tick does through
            // its short-circuit.
            var ok = GetWindowRect(hWnd, out var r);
            rect = ToRectInt(r);
            return ok;
        }

        public bool TryGetWindowPlacement(IntPtr hWnd, out WindowPlacementDiagnostic placement)
        {
            var p = new Placement { Length = Marshal.SizeOf<Placement>() };
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            // 2 asks for the nearest monitor, matching WallpaperManager's MonitorDefaultToNearest.
            // The && skips the monitor query when the placement read fails. info then stays zero,
            // and the offset below adds nothing.
            var ok = GetWindowPlacement(hWnd, ref p) && GetMonitorInfo(NativeMonitorFromWindow(hWnd, 2), ref info);
            // The normal rectangle comes in work-area coordinates; moved by the work area's offset
            // (a taskbar on the left or top) it is in screen pixels.
            var normal = ToRectInt(p.Normal);
            // With a 48-pixel taskbar along the top, Work.Top is 48 and Monitor.Top is 0, so
            // normal.y grows by 48. Width and height are unchanged. WallpaperManager.Restore puts
            // the window back at this rectangle.
            normal.x += info.Work.Left - info.Monitor.Left;
            normal.y += info.Work.Top - info.Monitor.Top;
            placement = new WindowPlacementDiagnostic(p.ShowCmd, normal);
            return ok;
        }

        public bool IsWindow(IntPtr hWnd) => NativeIsWindow(hWnd);
        public IntPtr MonitorFromWindow(IntPtr hWnd, int flags) => NativeMonitorFromWindow(hWnd, flags);

        public bool TryGetMonitorRect(IntPtr monitor, out RectInt rect)
        {
            var info = new MonitorInfo { Size = Marshal.SizeOf<MonitorInfo>() };
            var ok = GetMonitorInfo(monitor, ref info);
            // Uses the full monitor rectangle, not the work area, so FitToMonitor sizes the window
            // over the taskbar's area too.
            rect = ToRectInt(info.Monitor);
            return ok;
        }

        public bool ClientToScreen(IntPtr hWnd, ref Vector2Int point)
        {
            // Maps a point from hWnd's client coordinates to screen coordinates. FitToMonitor
            // passes (0, 0) to get the layer's client origin. The point is overwritten even when
            // the call fails.
            var p = new Point { X = point.x, Y = point.y };
            var ok = NativeClientToScreen(hWnd, ref p);
            point = new Vector2Int(p.X, p.Y);
            return ok;
        }

        public uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId) => NativeGetWindowThreadProcessId(hWnd, out processId);
        /// <summary>
        /// Returns the error saved by the last SetLastError = true import on this thread.
        /// </summary>
        public int GetLastError() => Marshal.GetLastWin32Error();

        // The calls that WallpaperManager does not make are not wired to user32.
        public IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam) => throw new NotSupportedException();
        public IntPtr GetAncestor(IntPtr hWnd, uint flags) => throw new NotSupportedException();
        public IntPtr GetWindow(IntPtr hWnd, uint command) => throw new NotSupportedException();
        public bool MoveWindow(IntPtr hWnd, int x, int y, int width, int height, bool repaint) => throw new NotSupportedException();
        public bool TryGetClientRect(IntPtr hWnd, out RectInt rect) => throw new NotSupportedException();
        public bool AdjustWindowRectEx(ref RectInt rect, int style, bool hasMenu, int exStyle) => throw new NotSupportedException();
        public bool IsWindowVisible(IntPtr hWnd) => throw new NotSupportedException();
        public IntPtr GetForegroundWindow() => throw new NotSupportedException();
        public uint GetWindowThreadProcessId(IntPtr hWnd) => throw new NotSupportedException();
        public bool AttachThreadInput(uint idAttach, uint idAttachTo, bool attach) => throw new NotSupportedException();
        public bool SetForegroundWindow(IntPtr hWnd) => throw new NotSupportedException();
        public IntPtr SetActiveWindow(IntPtr hWnd) => throw new NotSupportedException();
        public IntPtr SetFocus(IntPtr hWnd) => throw new NotSupportedException();
    }
}
