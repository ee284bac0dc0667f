/*
 * Drags a floating stick origin behind the finger: the origin stays put until the finger is beyond
 * radius, then trails at exactly radius along the same line.
 */
using UnityEngine;

namespace DALROVO.Mobile
{
    public static class FloatingOrigin
    {
        public static Vector2 Trail(Vector2 origin, Vector2 finger, float radius)
        {
            if (radius <= 0f)
                return origin;

            var offset = finger - origin;
            var distance = offset.magnitude;
            if (distance <= radius)
                return origin;
            return finger - offset * (radius / distance);
        }
    }
}
