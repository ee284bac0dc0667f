/*
 * Turns shader property names into integer ids once, when the class is first used, so material and
 * global shader calls can pass cached ints instead of strings. Shader.PropertyToID returns the
 * same id for the same name within a session, so these fields can be shared anywhere. The fields
 * come in groups: player position and speed, transition and fade, colours, textures and outline,
 * shockwave, unscaled time, shatter, and the J cut effect.
 */
using UnityEngine;

namespace DALROVO
{
    public static class ShaderID
    {
        public static readonly int PlayerPos = Shader.PropertyToID("_PlayerPos");
        public static readonly int PlayerSpeed = Shader.PropertyToID("_PlayerSpeed");
        public static readonly int FullScreenIntensity = Shader.PropertyToID("_FullScreenIntensity");

        public static readonly int TransitionSlider = Shader.PropertyToID("_TransitionSlider");
        public static readonly int TransitionFeatureActive = Shader.PropertyToID("_TransitionFeatureActive");
        public static readonly int Fade = Shader.PropertyToID("_Fade");
        
        public static readonly int GlowColor = Shader.PropertyToID("_GlowColor");
        
        public static readonly int BaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// The field name differs from the property: BaseTex maps to _BaseMap. MainTex is a
        /// separate id for _MainTex.
        /// </summary>
        public static readonly int BaseTex = Shader.PropertyToID("_BaseMap");
        public static readonly int MainTex = Shader.PropertyToID("_MainTex");
        public static readonly int OutlineColor = Shader.PropertyToID("_OutlineColor");
        public static readonly int OutlineThickness = Shader.PropertyToID("_OutlineThickness");
        
        /// <summary>
        /// These four short names map to properties with the _ShockWave prefix, for example Mag
        /// maps to _ShockWaveMagnification.
        /// </summary>
        public static readonly int FocalPoint = Shader.PropertyToID("_ShockWaveFocalPoint");
        public static readonly int Size = Shader.PropertyToID("_ShockWaveSize");
        public static readonly int Radius = Shader.PropertyToID("_ShockWaveRadius");
        public static readonly int Mag = Shader.PropertyToID("_ShockWaveMagnification");
        
        /// <summary>
        /// The names end in ID, unlike the other fields, and map to properties with the _POB
        /// prefix.
        /// </summary>
        public static readonly int UnscaledTimeID = Shader.PropertyToID("_POBUnscaledTime");
        public static readonly int UnscaledDtID = Shader.PropertyToID("_POBUnscaledDeltaTime");
        
        // 碎裂特效参数
        public static readonly int ShatterAmount = Shader.PropertyToID("_ShatterAmount");
        public static readonly int ChunkFallSpeed = Shader.PropertyToID("_ChunkFallSpeed");
        public static readonly int ShatterRandomSeed = Shader.PropertyToID("_ShatterRandomSeed");

        // J形裂开特效参数
        public static readonly int JCutAmount = Shader.PropertyToID("_JCutAmount");
        public static readonly int JCutProgress = Shader.PropertyToID("_JCutProgress");
        public static readonly int JCutSeed = Shader.PropertyToID("_JCutSeed");
    }
}
