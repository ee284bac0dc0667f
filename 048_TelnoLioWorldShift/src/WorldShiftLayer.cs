/*
 * Enums that pick the current world layer, a shift target (toggle or one fixed world), and a
 * rendering backend.
 */
namespace TelnoLio.WorldShift
{
    /// <summary>
    /// 表世界/里世界。
    /// </summary>
    public enum WorldShiftLayer
    {
        Overworld = 0,
        Underworld = 1
    }

    public enum WorldShiftTarget
    {
        Toggle = 0,
        Overworld = 1,
        Underworld = 2
    }

    public enum WorldShiftRenderBackend
    {
        MaterialReveal = 0,
        StencilRendererFeature = 1
    }
}
