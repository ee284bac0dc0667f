using UnityEngine;

namespace TelnoLio.Render
{
    /// <summary>
    /// A fixed pool of echo SpriteRenderers that hold copies of a source sprite's pose. Each
    /// capture takes a free echo (or the oldest one), copies the source's sprite, flips, world
    /// pose and sorting just behind it, and fades it out over its lifetime as time is advanced.
    /// </summary>
    public sealed class SpritePoseHistory
    {
        private readonly SpriteRenderer[] echoes;
        private readonly float[] ages;
        private readonly float[] lifetimes;
        private readonly Color[] tints;
        private readonly bool[] active;

        public SpritePoseHistory(SpriteRenderer[] echoes)
        {
            this.echoes = echoes ?? new SpriteRenderer[0];
            ages = new float[this.echoes.Length];
            lifetimes = new float[this.echoes.Length];
            tints = new Color[this.echoes.Length];
            active = new bool[this.echoes.Length];
        }

        /// <summary>Echoes still fading.</summary>
        public int ActiveCount { get; private set; }

        /// <summary>
        /// Copies the source's current pose into an echo; false when there is no source, sprite or
        /// echo to use.
        /// </summary>
        public bool TryCapture(SpriteRenderer source, float lifetime, Color tint)
        {
            if (!source || !source.sprite || echoes.Length == 0)
            {
                return false;
            }

            int index = PickEcho();
            var echo = echoes[index];
            if (!echo)
            {
                return false;
            }

            echo.sprite = source.sprite;
            echo.flipX = source.flipX;
            echo.flipY = source.flipY;
            echo.sortingLayerID = source.sortingLayerID;
            echo.sortingOrder = source.sortingOrder - 1;

            var sourceTransform = source.transform;
            var echoTransform = echo.transform;
            echoTransform.SetPositionAndRotation(sourceTransform.position, sourceTransform.rotation);
            var scale = sourceTransform.lossyScale;
            var parent = echoTransform.parent;
            if (parent)
            {
                var parentScale = parent.lossyScale;
                scale = new Vector3(
                    SafeDivide(scale.x, parentScale.x),
                    SafeDivide(scale.y, parentScale.y),
                    SafeDivide(scale.z, parentScale.z));
            }

            echoTransform.localScale = scale;

            if (!active[index])
            {
                active[index] = true;
                ActiveCount++;
            }

            ages[index] = 0f;
            lifetimes[index] = Mathf.Max(0.0001f, lifetime);
            tints[index] = tint;
            echo.color = tint;
            echo.enabled = true;
            return true;
        }

        /// <summary>
        /// Ages every echo by delta; an echo's alpha is its tint's alpha times the time it has
        /// left over its lifetime, times intensity. An echo whose lifetime is over is hidden.
        /// </summary>
        public void Advance(float delta, float intensity)
        {
            intensity = Mathf.Clamp01(intensity);
            for (int i = 0; i < echoes.Length; i++)
            {
                if (!active[i])
                {
                    continue;
                }

                ages[i] += Mathf.Max(0f, delta);
                var echo = echoes[i];
                if (ages[i] >= lifetimes[i] || !echo)
                {
                    Release(i);
                    continue;
                }

                var color = tints[i];
                color.a *= (1f - ages[i] / lifetimes[i]) * intensity;
                echo.color = color;
            }
        }

        public void Clear()
        {
            for (int i = 0; i < echoes.Length; i++)
            {
                if (active[i])
                {
                    Release(i);
                }
            }

            ActiveCount = 0;
        }

        private int PickEcho()
        {
            int oldest = 0;
            for (int i = 0; i < echoes.Length; i++)
            {
                if (!active[i])
                {
                    return i;
                }

                if (ages[i] > ages[oldest])
                {
                    oldest = i;
                }
            }

            return oldest;
        }

        private void Release(int index)
        {
            active[index] = false;
            ActiveCount = Mathf.Max(0, ActiveCount - 1);
            var echo = echoes[index];
            if (echo)
            {
                echo.enabled = false;
                echo.sprite = null;
            }
        }

        private static float SafeDivide(float value, float divisor) =>
            Mathf.Approximately(divisor, 0f) ? value : value / divisor;
    }
}
