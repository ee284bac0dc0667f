// Stand-in for Unity's engine (UnityEngine): line and trail renderers keep their points, widths and colours;
// nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class LineRenderer : Renderer
    {
        private Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();

        public int positionCount
        {
            get => points.Length;
            set => Array.Resize(ref points, Math.Max(0, value));
        }

        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];

        public void SetPositions(Vector3[] positions)
        {
            int n = Math.Min(positions.Length, points.Length);
            Array.Copy(positions, points, n);
        }

        /// <summary>
        /// With useWorldSpace on, which is the default, no box is given, so bounds is a point at
        /// the transform, while Unity's bounds cover the line's points. Width is left out either
        /// way, unlike in Unity.
        /// </summary>
        internal override bool LocalBounds(out Bounds local)
        {
            local = default;
            if (points.Length == 0 || useWorldSpace) return false;
            local = new Bounds(points[0], Vector3.zero);
            foreach (var p in points) local.Encapsulate(p);
            return true;
        }
    }

    public class TrailRenderer : Renderer
    {

        public float time { get; set; } = 5f;
        public bool emitting { get; set; } = true;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();

        /// <summary>Removes the trail's points: the stand-in lays none, as nothing is drawn.</summary>
        public void Clear() { }
    }
}
