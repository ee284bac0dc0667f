/*
 * Defines three quality presets, ordered from Low (0) to High (2).
 */
namespace DALROVO.Mobile
{
    public enum QualityPreset
    {
        Low = 0,
        Medium = 1,
        High = 2,
    }
}
