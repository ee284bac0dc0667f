using UnityEngine;
namespace NorreZo.Utility
{
    /// <summary>
    /// 游戏记录的shader模式
    /// </summary>
    public enum RecordShaderMode
    {
        /// <summary>
        /// 禁用
        /// </summary>
        Disable = 0,
        /// <summary>
        /// 普通的shader管理
        /// </summary>
        Enable,
        /// <summary>
        /// 自定义shader管理
        /// </summary>
        Custom,
    }
}
