/*
 * Describes one camera shake preset per asset. Unlike the singleton configs it is a plain
 * ScriptableObject, so each shake source can reference its own preset. The fields cover which axes
 * move, the signal, how it combines with a running shake, its strength and speed, and a
 * sustain-then-decay envelope.
 */
using Cinemachine;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "ShakeConfig", menuName = "POB/ConfigData/ShakeConfig")]
    public class CameraShakeConfig : ScriptableObject
    {
        [field: SerializeField]
        [field: Tooltip("完整 6D：保留全部位移和旋转；X：仅水平；Y：仅垂直；XY：仅水平和垂直。选择 X、Y 或 XY 时会关闭 Z 位移与旋转。")]
        public CameraShakeAxes Axes { get; private set; }

        [field: SerializeField]
        [field: Tooltip("指定 Cinemachine 信号资源来决定震动质感；未设置时使用 EffectManager 上的默认信号。")]
        public SignalSourceAsset SignalProfile { get; private set; }

        [field: SerializeField]
        [field: Tooltip("叠加：与当前震动相加；取较强：只保留较强震动；覆盖：停止当前震动并播放本次震动。")]
        public CameraShakeStackingMode StackingMode { get; private set; }

        /// <summary>
        /// Min(0) keeps the numeric fields non-negative when entered in the Inspector; MaxIntensity
        /// at 0 means no cap.
        /// </summary>
        [field: SerializeField] [field: Min(0)]
        [field: Tooltip("控制单次震动的基础幅度。最终强度还会乘以玩家的镜头震动设置。")]
        public float AmplitudeGain { get; private set; } = 0.3f;

        [field: SerializeField] [field: Min(0)]
        [field: Tooltip("控制震动变化的快慢；数值越大，震动越密集。")]
        public float FrequencyGain { get; private set; } = 0.5f;

        [field: SerializeField] [field: Min(0)]
        [field: Tooltip("限制该次震动与当前震动叠加后的峰值强度；0 表示不限制。")]
        public float MaxIntensity { get; private set; }

        [field: SerializeField] [field: Min(0)]
        [field: Tooltip("震动保持完整强度的时间，单位为秒。")]
        public float SustainTime { get; private set; } = 0.1f;

        [field: SerializeField] [field: Min(0)]
        [field: Tooltip("震动从完整强度逐渐减弱到停止的时间，单位为秒。")]
        public float DecayTime { get; private set; } = 0.1f;

        /// <summary>
        /// Starts as a curve with no keys, which counts as empty, so the EffectManager default
        /// curve applies until keys are added.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("控制衰减阶段的强度变化；留空时使用 EffectManager 上的默认衰减曲线。")]
        public AnimationCurve DecayCurve { get; private set; } = new();
    }
}
