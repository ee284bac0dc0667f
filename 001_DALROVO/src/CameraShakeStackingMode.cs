/*
 * Three stacking choices with Additive as the zero default; InspectorName sets Inspector labels,
 * while stored values follow declaration order.
 */
namespace DALROVO
{
    /// <summary>
    /// 震动叠加机制模式
    /// </summary>
    public enum CameraShakeStackingMode
    {
        [UnityEngine.InspectorName("叠加 (Additive)")]
        Additive,
        [UnityEngine.InspectorName("取较强 (Keep Stronger)")]
        KeepStronger,
        [UnityEngine.InspectorName("覆盖 (Replace)")]
        Replace
    }
}
