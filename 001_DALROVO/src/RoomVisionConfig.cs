/*
 * Stores room look presets. Each RoomVisionSettings bundles a light setup, environment and fog
 * values, a post-processing volume profile and weather particle prefabs. EnvironmentSettings maps
 * its own ambient source choice onto Unity's AmbientMode. It also exposes private flags that tell
 * which fog and ambient fields apply to the current choices.
 */
using DALROVO.Runtime;
using Sirenix.OdinInspector;
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace DALROVO
{
    [CreateAssetMenu(menuName = "RoomVisionConfig/ConfigData/RoomVisionConfig")]
    [Manageable]
    public class RoomVisionConfig : ScriptableObject
    {
        [field: SerializeField] 
        public RoomVisionSettings[] RoomVisionSettings { get; private set; }
    }

    [Serializable]
    public class RoomVisionSettings
    {
        [field: SerializeField] public LightSettings LightSettings { get; private set; }

        [field: SerializeField] public EnvironmentSettings RenderSettings { get; private set; }
        [field: SerializeField] public VolumeProfile PostProcessingProfiles { get; private set; }
        [field: SerializeField] public GameObject[] WeatherParticles { get; private set; }
    }

    [Serializable]
    public class LightSettings
    {
        /// <summary>
        /// Default light values are white at 0.85 intensity, used until the asset stores its own.
        /// </summary>
        [field: SerializeField] public Color LightColor { get; private set; } = Color.white;
        [field: SerializeField] public float LightIntensity { get; private set; } = 0.85f;
        [field: SerializeField] public Vector3 LightDirection { get; private set; } = new Vector3(30, -15, 0);
    }

    [Serializable]
    public class EnvironmentSettings
    {
        [field: SerializeField] public Material SkyboxMaterial { get; private set; }
        [field: SerializeField] public Color RealTimeShadowColor { get; private set; } = Color.white;
        [field: SerializeField] public float SkyboxIntensityMultiplier { get; private set; } = 1;
        [field: SerializeField] public RoomVisionAmbientSource Source { get; private set; }
        /// <summary>
        /// ColorUsage(true, true) lets the inspector edit alpha and HDR values above 1 for the
        /// ambient, equator, ground and fog colours.
        /// </summary>
        [field: SerializeField][field: ColorUsage(true, true)] public Color AmbientColor { get; private set; } = Color.gray;
        [field: SerializeField][field: ColorUsage(true, true)] public Color EquatorColor { get; private set; } = Color.gray;
        [field: SerializeField][field: ColorUsage(true, true)] public Color GroundColor { get; private set; } = Color.black;
        [field: SerializeField] public FogMode FogMode { get; private set; } = FogMode.Linear;
        [field: SerializeField] public bool UseFog { get; private set; } = false;
        [field: SerializeField][field: ColorUsage(true, true)] public Color FogColor { get; private set; } = Color.gray;
        [field: SerializeField] public float FogStart { get; private set; } = 45;
        [field: SerializeField] public float FogEnd { get; private set; } = 200;
        [field: SerializeField] public float Density { get; private set; } = 0.01f;

        /// <summary>
        /// Unity's linear fog uses start and end, while the exponential modes use density. So
        /// density applies only with fog on and a non-linear mode, and start applies only with fog
        /// on and linear mode.
        /// </summary>
        private bool showDensity => UseFog && FogMode != FogMode.Linear;
        private bool showStart => UseFog && FogMode == FogMode.Linear;
        public AmbientMode AmbientMode
        {
            get
            {
                // Gradient maps to Trilight and Color maps to Flat. Skybox, or any other value,
                // falls back to Skybox.
                return Source switch
                {
                    RoomVisionAmbientSource.Gradient => AmbientMode.Trilight,
                    RoomVisionAmbientSource.Color => AmbientMode.Flat,
                    _ => AmbientMode.Skybox,
                };
            }
        }
        private bool showSkybox => Source == RoomVisionAmbientSource.Skybox;
        private bool showColor => Source == RoomVisionAmbientSource.Color;
        private bool showGradient => Source == RoomVisionAmbientSource.Gradient;
        private bool showColorOrGradient => showColor || showGradient;
        /// <summary>
        /// In gradient mode Unity's trilight ambient takes sky, equator and ground colours, so
        /// AmbientColor acts as the sky colour and the label changes to match.
        /// </summary>
        private string ambientColorLabel => showGradient ? "Sky Color" : "Ambient Color";
    }
}
