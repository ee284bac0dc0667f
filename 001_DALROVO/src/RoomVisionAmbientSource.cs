namespace DALROVO
{
    /// <summary>
    /// Color is pinned to 3, so 2 is unused. Keep 3 to preserve configured rooms.
    /// </summary>
    public enum RoomVisionAmbientSource
    {
        /// <summary>沿用 Project Settings 内置的天空盒或当前 Lighting 配置。</summary>
        Skybox,

        /// <summary>按房间自动应用场景中已配置好的 Gradient 环境材质。</summary>
        Gradient,

        /// <summary>恢复为四组 Fog 合并到整块 Color 的旧式 Ambient 方式。</summary>
        Color = 3,
    }
}
