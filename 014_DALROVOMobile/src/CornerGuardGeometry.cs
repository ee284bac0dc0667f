/*
 * Works out how many screen pixels a rectangle must move to stay clear of one screen corner. First
 * it pushes the rect inside the safe area, inset by the comfort margin, along the two edges that
 * meet at that corner. If the insets report a valid rounded corner, the already shifted rect is
 * then tested against limits taken from the corner circle, and a second shift is added. The sum
 * goes back to the caller in pixels. Each shift component is zero unless the rect crosses the
 * matching limit.
 */
using UnityEngine;

namespace DALROVO.Mobile
{
    internal static class CornerGuardGeometry
    {
        /// <summary>
        /// A point on the circle at 45 degrees lies radius times this value from the center along
        /// each axis; a radius of 100 gives an offset of about 70.71.
        /// </summary>
        private const float Sin45 = 0.70710677f;

        internal static Vector2 CalculateShift(
            Rect target,
            MobileScreenInsets insets,
            MobileScreenCorner corner,
            float comfortPixels)
        {
            // Negative comfort is clamped to zero, so it can never pull the limits outward.
            float comfort = Mathf.Max(0f, comfortPixels);
            Vector2 safeShift = CalculateSafeAreaShift(target, insets.SafeArea, corner, comfort);
            // The rounded-corner test uses the rect after the safe-area shift, so an intrusion the
            // safe area already fixed is not counted twice.
            Rect guarded = target;
            guarded.position += safeShift;

            var original = insets.GetCorner(corner);
            if (!original.IsValid) return safeShift;

            float orthogonalCornerOffset = original.Radius * Sin45;
            Vector2 roundedShift = corner switch
            {
                MobileScreenCorner.TopLeft => CalculateTopLeftRoundedShift(guarded, original.Center, orthogonalCornerOffset, comfort),
                MobileScreenCorner.TopRight => CalculateTopRightRoundedShift(guarded, original.Center, orthogonalCornerOffset, comfort),
                MobileScreenCorner.BottomLeft => CalculateBottomLeftRoundedShift(guarded, original.Center, orthogonalCornerOffset, comfort),
                MobileScreenCorner.BottomRight => CalculateBottomRightRoundedShift(guarded, original.Center, orthogonalCornerOffset, comfort),
                _ => Vector2.zero
            };
            return safeShift + roundedShift;
        }

        private static Vector2 CalculateSafeAreaShift(Rect target, Rect safeArea, MobileScreenCorner corner, float comfort)
        {
            float leftLimit = safeArea.xMin + comfort, rightLimit = safeArea.xMax - comfort;
            float bottomLimit = safeArea.yMin + comfort, topLimit = safeArea.yMax - comfort;
            // Each component is clamped so it only moves the rect inward. For TopRight, with safe
            // xMax 1000 and comfort 24, the right limit is 976; a target xMax of 990 gives -14,
            // and 900 gives Min(0, 76), which is 0.
            return corner switch
            {
                MobileScreenCorner.TopLeft => new Vector2(Mathf.Max(0f, leftLimit - target.xMin), Mathf.Min(0f, topLimit - target.yMax)),
                MobileScreenCorner.TopRight => new Vector2(Mathf.Min(0f, rightLimit - target.xMax), Mathf.Min(0f, topLimit - target.yMax)),
                MobileScreenCorner.BottomLeft => new Vector2(Mathf.Max(0f, leftLimit - target.xMin), Mathf.Max(0f, bottomLimit - target.yMin)),
                MobileScreenCorner.BottomRight => new Vector2(Mathf.Min(0f, rightLimit - target.xMax), Mathf.Max(0f, bottomLimit - target.yMin)),
                _ => Vector2.zero
            };
        }

        /// <summary>
        /// The rect moves only if both edges cross their limits, and then both axes shift. With
        /// center (100, 1900), offset 70.71 and comfort 0, the limits are 29.29 and 1970.71; a rect
        /// with xMin 10 and yMax 1990 shifts by (19.29, -19.29).
        /// </summary>
        private static Vector2 CalculateTopLeftRoundedShift(Rect target, Vector2 center, float offset, float comfort)
        {
            float verticalLimit = center.x - offset + comfort;
            float horizontalLimit = center.y + offset - comfort;
            if (target.xMin >= verticalLimit || target.yMax <= horizontalLimit) return Vector2.zero;
            return new Vector2(verticalLimit - target.xMin, horizontalLimit - target.yMax);
        }

        /// <summary>
        /// This mirrors top-left on the x axis: the right edge must pass center.x + offset -
        /// comfort, and the resulting x shift is negative.
        /// </summary>
        private static Vector2 CalculateTopRightRoundedShift(Rect target, Vector2 center, float offset, float comfort)
        {
            float verticalLimit = center.x + offset - comfort;
            float horizontalLimit = center.y + offset - comfort;
            if (target.xMax <= verticalLimit || target.yMax <= horizontalLimit) return Vector2.zero;
            return new Vector2(verticalLimit - target.xMax, horizontalLimit - target.yMax);
        }

        /// <summary>
        /// Both limits lie on the low side of the center, so any shift is positive on both axes.
        /// </summary>
        private static Vector2 CalculateBottomLeftRoundedShift(Rect target, Vector2 center, float offset, float comfort)
        {
            float verticalLimit = center.x - offset + comfort;
            float horizontalLimit = center.y - offset + comfort;
            if (target.xMin >= verticalLimit || target.yMin >= horizontalLimit) return Vector2.zero;
            return new Vector2(verticalLimit - target.xMin, horizontalLimit - target.yMin);
        }

        /// <summary>
        /// The x shift pulls the right edge left and the y shift lifts the bottom edge, and the two
        /// apply only together.
        /// </summary>
        private static Vector2 CalculateBottomRightRoundedShift(Rect target, Vector2 center, float offset, float comfort)
        {
            float verticalLimit = center.x + offset - comfort;
            float horizontalLimit = center.y - offset + comfort;
            if (target.xMax <= verticalLimit || target.yMin >= horizontalLimit) return Vector2.zero;
            return new Vector2(verticalLimit - target.xMax, horizontalLimit - target.yMin);
        }
    }
}
