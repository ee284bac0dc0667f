using UnityEngine;

namespace DALROVO.Mobile
{
    /// <summary>
    /// One rounded display corner in screen pixels (origin bottom left): the centre of its arc and
    /// its radius. Default (radius 0) means the platform reported no corner.
    /// </summary>
    public readonly struct MobileRoundedCorner
    {
        public readonly Vector2 Center;
        public readonly float Radius;

        public MobileRoundedCorner(Vector2 center, float radius)
        {
            Center = center;
            Radius = radius;
        }

        public bool IsValid => Radius > 0f;
    }
}
