/*
 * Serializable struct that holds three texture references, named for lightmap color, direction and
 * shadow mask.
 */
using System;
using UnityEngine;
namespace NorreZo.Utility
{
    [Serializable]
    public struct LightMapData
    {
        public Texture2D LightMapColor;
        public Texture2D LightmapDir;
        public Texture2D ShadowMask;
    }
}
