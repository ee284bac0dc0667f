using UnityEngine;

namespace TALVOLIX.Wallpaper
{
    /// <summary>
    /// A window's placement as Win32 GetWindowPlacement reports it: its show state and its
    /// restored (normal) rectangle in screen pixels.
    /// </summary>
    public readonly struct WindowPlacementDiagnostic
    {
        public readonly int ShowCommand;
        public readonly RectInt NormalPosition;

        public WindowPlacementDiagnostic(int showCommand, RectInt normalPosition)
        {
            ShowCommand = showCommand;
            NormalPosition = normalPosition;
        }
    }
}
