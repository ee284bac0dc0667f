using System;
using UnityEngine;
namespace NorreZo.Utility
{
    /// <summary>
    /// Serializable so Unity stores it; lightmapIndex and lightmapOffsetScale apply to either the
    /// terrain or the renderer.
    /// </summary>
    [Serializable]
    public struct RendererData
    {
        /// <summary>
        /// 地形
        /// </summary>
        public Terrain terrain;
        /// <summary>
        /// 渲染器
        /// </summary>
        public Renderer renderer;
        /// <summary>
        /// 灯光贴图索引
        /// </summary>
        public int lightmapIndex;
        /// <summary>
        /// 灯光贴图偏移值
        /// </summary>
        public Vector4 lightmapOffsetScale;
    }
}
