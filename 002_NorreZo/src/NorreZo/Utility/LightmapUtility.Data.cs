/*
 * Serializable records for LightmapUtility: each renderer's or terrain's lightmap slot and
 * scale-offset, and the textures that make up each lightmap.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace NorreZo.Utility
{
    public enum RecordShaderMode
    {
        Ignore,
        Record,
    }

    public partial class LightmapUtility
    {
        [Serializable]
        public class RendererData
        {
            public Renderer renderer;
            public Terrain terrain;
            /// <summary>
            /// Position in LightMapDataList; Apply shifts it by the count of existing lightmaps
            /// when IsAttachLightMaps is set.
            /// </summary>
            public int lightmapIndex;
            public Vector4 lightmapOffsetScale;
        }

        [Serializable]
        public class LightMapData
        {
            public Texture2D LightMapColor;
            public Texture2D LightmapDir;
            public Texture2D ShadowMask;
        }
    }
}
