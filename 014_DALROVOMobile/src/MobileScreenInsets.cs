using UnityEngine;

namespace DALROVO.Mobile
{
    /// <summary>
    /// What the screen leaves usable, in screen pixels with the origin at the bottom left: the
    /// safe area, the rounded corners (when the platform reports them) and the density that turns
    /// dp into pixels. ShouldRetry asks the reader to read again shortly, for platforms that report
    /// their insets late.
    /// </summary>
    public readonly struct MobileScreenInsets
    {
        public readonly MobileScreenInsetsSource Source;
        public readonly Rect SafeArea;
        public readonly float Density;
        public readonly bool ShouldRetry;
        private readonly MobileRoundedCorner topLeft, topRight, bottomLeft, bottomRight;

        public MobileScreenInsets(MobileScreenInsetsSource source, Rect safeArea, float density, bool shouldRetry,
            MobileRoundedCorner topLeft = default, MobileRoundedCorner topRight = default,
            MobileRoundedCorner bottomLeft = default, MobileRoundedCorner bottomRight = default)
        {
            Source = source;
            SafeArea = safeArea;
            Density = density;
            ShouldRetry = shouldRetry;
            this.topLeft = topLeft;
            this.topRight = topRight;
            this.bottomLeft = bottomLeft;
            this.bottomRight = bottomRight;
        }

        /// <summary>Comfort margins only matter on touch screens, not on desktop.</summary>
        public bool ApplyCornerComfort => Source != MobileScreenInsetsSource.Desktop;

        public MobileRoundedCorner GetCorner(MobileScreenCorner corner)
        {
            return corner switch
            {
                MobileScreenCorner.TopLeft => topLeft,
                MobileScreenCorner.TopRight => topRight,
                MobileScreenCorner.BottomLeft => bottomLeft,
                MobileScreenCorner.BottomRight => bottomRight,
                _ => default
            };
        }
    }
}
