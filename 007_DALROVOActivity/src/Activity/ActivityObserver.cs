using UnityEngine;

namespace TelnoLio.Activity.Unity
{
    /// <summary>
    /// A point that keeps agents active around it; distances are measured from the edge of its
    /// influence radius.
    /// </summary>
    public sealed class ActivityObserver : MonoBehaviour
    {
        [SerializeField, Min(0f)] private float influenceRadius;
        private ActivityWorldDriver driver;

        public float InfluenceRadius
        {
            get => influenceRadius;
            set => influenceRadius = float.IsNaN(value) ? 0f : Mathf.Max(0f, value);
        }

        public void Configure(ActivityWorldDriver worldDriver)
        {
            if (driver == worldDriver)
                return;
            if (driver)
                driver.Unregister(this);
            driver = worldDriver;
            if (driver && isActiveAndEnabled)
                driver.Register(this);
        }

        /// <summary>Distance from the position to the edge of the influence radius, 0 inside it.</summary>
        public double DistanceTo(Vector3 position)
        {
            var offset = (Vector2)(position - transform.position);
            return System.Math.Max(0d, offset.magnitude - influenceRadius);
        }

        private void OnEnable()
        {
            if (driver)
                driver.Register(this);
        }

        private void OnDisable()
        {
            if (driver)
                driver.Unregister(this);
        }
    }
}
