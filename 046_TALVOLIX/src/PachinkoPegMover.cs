/*
 * Moves its object back and forth along local X on a sine wave driven by the Environment gameplay
 * clock. Each OnEnable re-rolls amplitude, speed and phase around the current local position.
 * InitBounds needs to run before enabling so that the amplitude cap and the clamp use the board's
 * limits.
 */
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;

namespace TALVOLIX
{
    /// <summary>
    /// 移动钉子：在限定的水平范围内往复运动。
    /// </summary>
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "POB.Runtime")] // 之前在Scene中被引用
    public class PachinkoPegMover : MonoBehaviour
    {
        [Header("Base Settings")] public float baseAmplitude = 0.8f;
        public float amplitudeRandomPercent = 0.25f;

        public float baseSpeed = 1.5f;
        public float speedRandomPercent = 0.3f;

        public bool randomPhase = true;

        public float minLocalX = -4f;
        public float maxLocalX = 4f;

        private float _finalAmplitude;
        private float _finalSpeed;
        private Vector3 _origin;
        private float _phaseOffset;
        private float _elapsed;
        private IGameplayClock _environmentClock;

        private IGameplayClock EnvironmentClock => _environmentClock ??= GameplayClock.For(TimeDomain.Environment);

        /// <summary>
        /// Example: boardWidth 10, pegSpacingX 1 and a margin of 0.3 give bounds of −4.2 to 4.2.
        /// </summary>
        public void InitBounds(PachinkoBoardParams p, float extraInnerMargin = 0.5f)
        {
            // 移动中心限定在左右墙内侧，留出半个钉距加额外余量
            float halfBoardWidth = p.boardWidth * 0.5f;
            float halfPeg = p.pegSpacingX * 0.5f + extraInnerMargin;
            minLocalX = -halfBoardWidth + halfPeg;
            maxLocalX = halfBoardWidth - halfPeg;
        }


        private void OnEnable()
        {
            _origin = transform.localPosition;
            _elapsed = 0;
            // 振幅在 amplitudeRandomPercent 范围内浮动
            float amplitudeRatio = UnityEngine.Random.Range(-amplitudeRandomPercent, amplitudeRandomPercent);
            // With the defaults, amplitude lands between 0.6 and 1.0 and speed between 1.05 and
            // 1.95.
            _finalAmplitude = baseAmplitude * (1 + amplitudeRatio);
            // 振荡速度在 speedRandomPercent 范围内浮动
            float speedRatio = UnityEngine.Random.Range(-speedRandomPercent, speedRandomPercent);
            _finalSpeed = baseSpeed * (1 + speedRatio);

            if (randomPhase)
            {
                // Random.value is in 0..1, so the phase offset falls between 0 and 10.
                _phaseOffset = UnityEngine.Random.value * 10;
            }


            // 计算在允许范围内的最大移动距离
            float leftSpace = _origin.x - minLocalX;
            float rightSpace = maxLocalX - _origin.x;

            // The amplitude is capped by the distance to the nearer bound: an origin at 3 with a
            // max of 4.2 allows at most 1.2. A negative amplitude is raised to 0.
            float maxCenterDeltaX = Mathf.Min(Mathf.Abs(leftSpace), Mathf.Abs(rightSpace));

            _finalAmplitude = Mathf.Min(_finalAmplitude, maxCenterDeltaX);

            if (_finalAmplitude < 0f)
            {
                _finalAmplitude = 0f;
            }
        }

        private void Update()
        {
            // Negative clock deltas are ignored, so the phase never runs backwards.
            _elapsed += Mathf.Max(0f, EnvironmentClock.DeltaTime);
            float offset = Mathf.Sin((_elapsed + _phaseOffset) * _finalSpeed) * _finalAmplitude;
            var newPosition = _origin;
            newPosition.x += offset;

            // 再次限制位置在允许的范围内，确保不插入左右壁
            newPosition.x = Mathf.Clamp(newPosition.x, minLocalX, maxLocalX);

            transform.localPosition = newPosition;
        }
    }
}
