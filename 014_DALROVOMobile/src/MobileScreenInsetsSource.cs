/*
 * Names three sources of screen insets: desktop, safe-area fallback and Android rounded corners.
 */
namespace DALROVO.Mobile
{
    public enum MobileScreenInsetsSource
    {
        Desktop = 0,
        SafeAreaFallback = 1,
        AndroidRoundedCorners = 2,
    }
}
