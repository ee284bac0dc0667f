/*
 * Holds the inspector-set parameters that MoveTo reads to aim and clamp its ballistic launch.
 */
using UnityEngine;

namespace DALROVO.FSMSystem
{
    public class MoveToData : StateComponentData<MoveTo>
    {
        /// <summary>
        /// Added to the start position, and the sum is converted to a Vector2, so the z component
        /// does not affect the target.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("相对于出生位置的坐标")]
        public Vector3 RelevantPos { get; private set; }

        [field: SerializeField]
        [field: Tooltip("目标位置偏移")]
        public Vector2 Offset { get; private set; }

        [field: SerializeField]
        [field: Tooltip("不转身也按目标左右方向移动；关闭时沿当前朝向移动以兼容旧配置")]
        public bool MoveTowardTargetWithoutFacing { get; private set; }

        [field: SerializeField]
        [field: Tooltip("角度，0度为水平")]
        public float AngleDeg { get; private set; }

        /// <summary>
        /// MoveTo clamps the computed launch speed into this range, and ForceMove launches at its
        /// Min.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("最大速度")]
        public MinMaxFloat MinMaxSpeed { get; private set; } = new(10, 50);

        [field: SerializeField]
        [field: Tooltip("玩家为目标")]
        public bool UsePlayerAsTarget { get; private set; } = true;

        /// <summary>
        /// MoveTo applies this threshold to both the signed horizontal distance and the absolute
        /// vertical gap.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("判定过近的阈值")]
        public float MinDistance { get; private set; } = .05f;

        /// <summary>
        /// When set, the vertical gap is taken as 0, so only the horizontal distance shapes the
        /// arc.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("仅追踪 X；Y 固定为自身当前位置")]
        public bool IgnoreTargetY { get; private set; } = true;

        [field: SerializeField]
        [field: Tooltip("如果过进以当前角度和最低速度移动")]
        public bool ForceMove { get; private set; } = true;
    }
}
