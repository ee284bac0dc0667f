namespace DALROVO.Utilities
{
    /// <summary>
    /// 控制矩形区域的垂直打击方向
    /// </summary>
    public enum VerticalRayPattern
    {
        /// <summary>
        /// Selects where vertical hits start inside the rectangle.
        /// </summary>
        Centered,  // 中网式：以矩形中心为参考，向上下双向打击
        Downward,  // 郁金香式：从矩形顶部向下打击
        Upward     // 喷泉式：从矩形底部向上打击
    }
}
