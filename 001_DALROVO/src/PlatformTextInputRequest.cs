/*
 * Carries a mode and an on-screen rectangle for a platform text input request, with bounds clamped
 * on construction.
 */
using System;

namespace DALROVO
{
    public readonly struct PlatformTextInputRequest
    {
        /// <summary>
        /// Negative X or Y become 0, and width and height are at least 1.
        /// </summary>
        public PlatformTextInputRequest(PlatformTextInputMode mode, int x, int y, int width, int height)
        {
            Mode = mode;
            X = Math.Max(0, x);
            Y = Math.Max(0, y);
            Width = Math.Max(1, width);
            Height = Math.Max(1, height);
        }

        public PlatformTextInputMode Mode { get; }
        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }
    }
}
