using UnityEngine;

namespace DALROVO.Utilities
{
    /// <summary>
    /// Layer checks treat the mask as a bit set with one bit per layer.
    /// </summary>
    public static class LayerMaskUtilities
    {
        /// <summary>
        /// 判断 1 << layer (并集) 是否 包含指定 layer mask
        /// </summary>
        /// <param name="hit">gameObject</param>
        /// <param name="mask">类型</param>
        /// <returns></returns>
        public static bool IsLayerInLayerMask(GameObject hit, LayerMask mask)
        {
            // hit must not be null; unlike the collider overloads, this one does not check.
            return IsLayerInLayerMask(hit.layer, mask);
        }
    
        /// <summary>
        /// 判断 1 << layer (并集) 是否 包含指定 layer mask
        /// </summary>
        /// <param name="hit">被射线检测的 gameObject</param>
        /// <param name="mask"> 类型</param>
        /// <returns></returns>
        public static bool IsLayerInLayerMask(this RaycastHit2D hit, LayerMask mask)
        {
            // A default hit with no collider returns false.
            return (!!hit.collider) && (IsLayerInLayerMask(hit.collider.gameObject.layer, mask));
        }
    
        /// <summary>
        /// 判断 1 << layer (并集) 是否 包含指定 layer mask
        /// </summary>
        /// <param name="hit">被射线检测的 collider</param>
        /// <param name="mask"> 类型</param>
        /// <returns></returns>
        public static bool IsLayerInLayerMask(this Collider2D hit, LayerMask mask)
        {
            return (!!hit) && (IsLayerInLayerMask(hit.gameObject.layer, mask));
        }
    
        /// <summary>
        /// 原始接口
        /// </summary>
        /// <param name="layer"></param>
        /// <param name="mask"></param>
        /// <returns></returns>
        public static bool IsLayerInLayerMask(int layer, int mask)
        {
            // For example, layer 3 gives bit 8, so a mask of 8 contains it and a mask of 4 does
            // not.
            return ((1 << layer) & mask) != 0;
        }
    
    }
}
