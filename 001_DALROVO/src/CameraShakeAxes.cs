/*
 * Four axis choices numbered 0 to 3; Original is the zero default, and InspectorName changes only
 * the labels shown in the Inspector.
 */
namespace DALROVO
{
    /// <summary>
    /// 震动作用轴向选项
    /// </summary>
    public enum CameraShakeAxes
    {
        [UnityEngine.InspectorName("完整 6D (Full 6D)")]
        Original,
        [UnityEngine.InspectorName("仅水平 X (Horizontal X)")]
        X,
        [UnityEngine.InspectorName("仅垂直 Y (Vertical Y)")]
        Y,
        [UnityEngine.InspectorName("平面 XY (XY Plane)")]
        XY
    }
}
