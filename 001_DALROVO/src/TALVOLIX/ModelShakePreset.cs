/*
 * Describes a single shake as a ScriptableObject. It sets how long the shake lasts, which time
 * mode it runs in, curves that give amplitude and frequency over normalized time, and per-axis
 * strengths for position and rotation.
 */
using UnityEngine;

namespace TALVOLIX
{
    [CreateAssetMenu(menuName = "TALVOLIX/Shake/ModelShakePreset")]
    public class ModelShakePreset : ScriptableObject
    {
        [field: SerializeField] public TimeMode TimeMode { get; private set; } = TimeMode.Unscaled;
        /// <summary>
        /// Min(0.1) keeps inspector edits at 0.1 or more, and the default is 0.4. By default the
        /// amplitude curve eases from 1 down to 0, and the frequency curve falls linearly from 30
        /// to 10.
        /// </summary>
        [field: SerializeField, Min(0.1f)] public float Duration { get; private set; } = 0.4f;

        // 归一化曲线：0..1, 输出乘以 strength
        [field: SerializeField] public AnimationCurve Amplitude { get; private set; } =
            AnimationCurve.EaseInOut(0, 1, 1, 0);

        // 频率（Hz）随时间段落化曲线，可定义节拍密度。
        [field: SerializeField] public AnimationCurve Frequency { get; private set; } =
            AnimationCurve.Linear(0, 30f, 1, 10f);

        // 各轴方向强度（可调整被抖方向比重）
        [field: SerializeField] public Vector3 PositionStrength { get; private set; } = new Vector3(1f, 1f, 0f);

        // 角度抖动强度（单位：度）
        [field: SerializeField] public Vector3 RotationStrength { get; private set; } = new Vector3(0f, 0f, 15f);
    }
}
