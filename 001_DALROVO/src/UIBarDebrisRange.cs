/*
 * Holds the normalized span of a bar lost between two fills, with x as the lower bound and y as
 * the upper, and spreads debris spawn positions across it.
 */
using UnityEngine;
using UnityEngine.Pool;

namespace DALROVO;

internal readonly partial struct UIBarDebrisRange
{
    internal Vector2 First { get; }
    internal bool HasArea => First.y > First.x;

    internal static UIBarDebrisRange Between(float previousFill, float currentFill)
    {
        // For Between(0.8, 0.5) the span is (0.5, 0.8); a gain gives x > y and no area.
        return new UIBarDebrisRange(new Vector2(Mathf.Clamp01(currentFill), Mathf.Clamp01(previousFill)));
    }

    internal UIBarDebrisRange IncludeEarlierLoss(UIBarDebrisRange earlier)
    {
        if (!earlier.HasArea)
        {
            return this;
        }
        if (!HasArea)
        {
            return earlier;
        }
        // The union spans both losses: (0.5, 0.8) with (0.3, 0.6) gives (0.3, 0.8).
        return new UIBarDebrisRange(new Vector2(
            Mathf.Min(First.x, earlier.First.x),
            Mathf.Max(First.y, earlier.First.y)));
    }

    internal float SampleSpawnX(int index, int count, float width, float pivot, float offset)
    {
        // Item 0 of 4 sits one eighth along the span, then pivot, width and offset map it to local
        // x, and the result is clamped to the span.
        float normalized = (Mathf.Lerp(First.x, First.y, (index + 0.5f) / count) - pivot) * width + offset;
        return Mathf.Clamp(normalized, (First.x - pivot) * width, (First.y - pivot) * width);
    }
}
