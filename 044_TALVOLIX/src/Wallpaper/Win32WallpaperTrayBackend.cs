/*
 * Shows a tray icon for a given window through Shell_NotifyIconW and turns clicks on it into two
 * callbacks. Show replaces the window's procedure with HandleMessage before it adds the icon, so
 * the shell's callback message reaches this object, while every other message goes on to the saved
 * previous procedure. Hide removes the icon and puts the saved procedure back, using the window
 * handle kept in _data. IsShowing makes a second Show or Hide do nothing, and _proc must stay
 * referenced for as long as the window points at it.
 */
using System;
using System.Runtime.InteropServices;

namespace TALVOLIX.Wallpaper
{
    /// <summary>
    /// The tray icon of a Windows player, by P/Invoke to shell32. Its mouse messages go to the
    /// player's window, whose window procedure is wrapped while the icon shows to catch them.
    /// </summary>
    public sealed class Win32WallpaperTrayBackend : IWallpaperTrayBackend
    {
        /// <summary>
        /// These are the Win32 NIM_, NIF_ and GWLP_WNDPROC values. The NIF flags are bits, so
        /// NifMessage | NifIcon | NifTip is 7, which tells the shell to read CallbackMessage, Icon
        /// and Tip.
        /// </summary>
        private const int NimAdd = 0, NimDelete = 2, NifMessage = 1, NifIcon = 2, NifTip = 4, GwlpWndProc = -4;
        /// <summary>
        /// 0x8001 lies above WM_APP (0x8000), so it cannot clash with a system message sent to the
        /// same window.
        /// </summary>
        private const uint CallbackMessage = 0x8001, WmLButtonUp = 0x0202, WmLButtonDblClk = 0x0203;

        /// <summary>
        /// Mirrors NOTIFYICONDATAW field by field. Show puts Marshal.SizeOf into Size, and the
        /// shell reads the struct's version from it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct NotifyIconData
        {
            public int Size;
            public IntPtr Window;
            public int Id, Flags;
            public uint CallbackMessage;
            public IntPtr Icon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Tip;
            public int State, StateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Info;
            public int Version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string InfoTitle;
            public int InfoFlags;
            public Guid Item;
            public IntPtr BalloonIcon;
        }

        private delegate IntPtr WndProc(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, EntryPoint = "Shell_NotifyIconW")]
        private static extern bool ShellNotifyIcon(int message, ref NotifyIconData data);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        private static extern IntPtr SetWindowLong64(IntPtr hWnd, int index, IntPtr value);
        [DllImport("user32.dll", EntryPoint = "SetWindowLongW")]
        private static extern int SetWindowLong32(IntPtr hWnd, int index, int value);
        [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
        private static extern IntPtr CallWindowProc(IntPtr previous, IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "LoadIconW")]
        private static extern IntPtr LoadIcon(IntPtr instance, IntPtr name);

        // 32-bit user32 has no SetWindowLongPtrW; there SetWindowLongW is the pointer-sized one.
        private static IntPtr SetWindowProc(IntPtr hWnd, IntPtr proc) => IntPtr.Size == 8
            ? SetWindowLong64(hWnd, GwlpWndProc, proc) : (IntPtr)SetWindowLong32(hWnd, GwlpWndProc, proc.ToInt32());

        private NotifyIconData _data;
        private WndProc _proc; // held so the wrapped window procedure is not collected
        /// <summary>
        /// Receives every message HandleMessage does not consume, and Hide writes it back into the
        /// window.
        /// </summary>
        private IntPtr _previousProc;
        private Action _onLeftClick, _onDoubleClick;

        public bool IsShowing { get; private set; }

        public bool Show(IntPtr unityWindow, string tooltip, Action onLeftClick, Action onDoubleClick)
        {
            // A second call returns at once and ignores its new tooltip and callbacks.
            if (IsShowing)
                return true;

            (_onLeftClick, _onDoubleClick) = (onLeftClick, onDoubleClick);
            _data = new NotifyIconData
            {
                Size = Marshal.SizeOf<NotifyIconData>(), Window = unityWindow, Id = 1,
                Flags = NifMessage | NifIcon | NifTip, CallbackMessage = CallbackMessage,
                Icon = LoadIcon(IntPtr.Zero, (IntPtr)32512), Tip = tooltip, // IDI_APPLICATION
            };
            _proc = HandleMessage;
            // The procedure is wrapped before NimAdd so that no click can arrive unhandled. If the
            // add fails, the next lines unwrap it again.
            _previousProc = SetWindowProc(unityWindow, Marshal.GetFunctionPointerForDelegate(_proc));
            IsShowing = ShellNotifyIcon(NimAdd, ref _data);
            if (!IsShowing)
                SetWindowProc(unityWindow, _previousProc);
            return IsShowing;
        }

        public void Hide()
        {
            if (!IsShowing)
                return;

            // Hide reuses the same _data, so the shell finds the icon by the same window and Id 1
            // that Show added it with.
            ShellNotifyIcon(NimDelete, ref _data);
            SetWindowProc(_data.Window, _previousProc);
            IsShowing = false;
        }

        private IntPtr HandleMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam)
        {
            // Forwarding everything else keeps the player window behaving as it did before it was
            // wrapped.
            if (msg != CallbackMessage)
                return CallWindowProc(_previousProc, hWnd, msg, wParam, lParam);

            // The mouse message that hit the icon comes in lParam.
            var mouse = (uint)lParam.ToInt64() & 0xFFFF;
            // Version is left at 0, so lParam carries the mouse message itself. For example,
            // lParam 0x0202 fires the left-click callback.
            if (mouse == WmLButtonUp) _onLeftClick?.Invoke();
            else if (mouse == WmLButtonDblClk) _onDoubleClick?.Invoke();
            return IntPtr.Zero;
        }
    }
}
