/*
 * Nine display setting keys numbered 0 to 8 in declaration order.
 */
namespace DALROVO
{
    public enum DisplaySetting
    {
        Language,
        Resolution,
        FrameRate,
        FullScreenMode,
        Quality,
        VSync,
        ShowFPS,
        CursorStyle,
        CursorParticles,
    }
}
