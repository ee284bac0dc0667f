/*
 * Spins its object about local Z at a speed rolled once per OnEnable, advanced each frame by the
 * Environment clock's delta.
 */
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// 旋转钉子：按环境时钟绕 Z 轴匀速旋转，速度与方向可随机。
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")] // 之前在Scene中被引用
    public class PachinkoPegRotator : MonoBehaviour
    {
        public float baseSpeed = 90f;
        public float speedRandomPercent = 0.3f;
        public bool randomDirection = true;
        public bool randomStartAngle = true;

        private float _finalSpeed;
        private IGameplayClock _environmentClock;

        private IGameplayClock EnvironmentClock => _environmentClock ??= GameplayClock.For(TimeDomain.Environment);

        private void OnEnable()
        {
            float direction = 1f;

            if (randomDirection)
            {
                direction = UnityEngine.Random.value < 0.5f ? -1f : 1f;
            }

            // Example: a baseSpeed of 90 with ±30% gives 63 to 117 degrees per second, negated
            // about half the time when randomDirection is on.
            float speedRatio = UnityEngine.Random.Range(-speedRandomPercent, speedRandomPercent);
            float speedMultiplier = 1f + speedRatio;

            _finalSpeed = baseSpeed * speedMultiplier * direction;

            if (randomStartAngle)
            {
                // 随机一个初始角度，避免旋转钉齐步转动
                var euler = transform.localEulerAngles;
                euler.z = UnityEngine.Random.Range(0f, 360f);
                transform.localEulerAngles = euler;
            }
        }

        private void Update()
        {
            // Negative deltas are clamped to zero, so a clock running backwards leaves the angle
            // unchanged.
            transform.Rotate(0, 0, _finalSpeed * Mathf.Max(0f, EnvironmentClock.DeltaTime));
        }
    }
}
