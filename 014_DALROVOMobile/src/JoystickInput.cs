/*
 * JoystickDirectionStabilizer snaps analog input to eight 45° directions with hysteresis so the
 * direction does not flicker near sector borders. JoystickInput.Compute turns a local touch point
 * into a dead-zoned vector of magnitude at most 1.
 */
using UnityEngine;

namespace DALROVO.Mobile
{
    public class JoystickDirectionStabilizer
    {
        public int CurrentSector => currentSector;

        public float hysteresisDegrees = 8f;
        public float reversalDeflectionX = 0.5f;
        public float downMinMagnitude = 0.55f;

        private int currentSector = -1;

        /// <summary>
        /// Index k points at k × 45°, counter-clockwise from +x.
        /// </summary>
        private static readonly Vector2Int[] SectorDirs =
        {
            new( 1,  0), new( 1,  1), new( 0,  1), new(-1,  1),
            new(-1,  0), new(-1, -1), new( 0, -1), new( 1, -1)
        };

        public void Reset() => currentSector = -1;

        public void SeedSector(int sector) => currentSector = sector >= 0 && sector < 8 ? sector : -1;

        public Vector2 Step(Vector2 analog)
        {
            if (analog.sqrMagnitude <= 1e-6f)
                return Vector2.zero;

            var analogAngle = Mathf.Atan2(analog.y, analog.x) * Mathf.Rad2Deg;
            if (analogAngle < 0f)
                analogAngle += 360f;

            // The 22.5° offset centres each sector on its direction: 30° gives floor(52.5 / 45) =
            // 1, up-right, and 350° gives 8 % 8 = 0, right.
            var ideal = Mathf.FloorToInt((analogAngle + 22.5f) / 45f) % 8;

            if (currentSector < 0)
            {
                currentSector = ideal;
            }
            else
            {
                var cur = SectorDirs[currentSector];
                var signX = analog.x > 0f ? 1 : analog.x < 0f ? -1 : 0;
                // A strong horizontal flip switches sectors at once, skipping hysteresis.
                var reversed = cur.x != 0
                               && signX != 0
                               && signX != cur.x
                               && Mathf.Abs(analog.x) >= reversalDeflectionX;

                var angularDistance = Mathf.Abs(Mathf.DeltaAngle(currentSector * 45f, analogAngle));
                // Hysteresis is clamped to 0–20°; the default of 8 requires leaving the current
                // sector's centre by more than 30.5°.
                var h = Mathf.Clamp(hysteresisDegrees, 0f, 20f);
                if (reversed || angularDistance > 22.5f + h)
                    currentSector = ideal;
            }

            var dir = SectorDirs[currentSector];
            var y = (float)dir.y;
            // Shallow pushes cannot register as down unless the magnitude reaches
            // downMinMagnitude.
            if (y < 0f && analog.magnitude < downMinMagnitude)
                y = 0f;

            return new Vector2(dir.x, y);
        }
    }

    public static class JoystickInput
    {
        public static Vector2 Compute(Vector2 localPoint, Vector2 size, float deadZone)
        {
            if (size.x <= 0f || size.y <= 0f)
                return Vector2.zero;

            // Divides by the half-extents, so a point at (size.x / 2, 0) maps to (1, 0).
            var normalizedInput = new Vector2(
                localPoint.x / (size.x * 0.5f),
                localPoint.y / (size.y * 0.5f));

            normalizedInput = Vector2.ClampMagnitude(normalizedInput, 1f);

            if (normalizedInput.magnitude <= deadZone)
                return Vector2.zero;

            return normalizedInput;
        }
    }
}
