/*
 * Applies a stored lighting setup while the component is enabled and puts the previous setup back
 * when it is disabled. Apply reads each RenderSettings value it overrides into a matching last*
 * field and then writes the inspector value. It then builds a new lightmap array from
 * LightMapDataList, optionally after the lightmaps already loaded, and points each listed renderer
 * or terrain at its entry. Release writes the saved values back, so it depends on Apply having run
 * first. Apply ends by rebinding shaders under this object to ones looked up by name and by
 * re-toggling its reflection probes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Object = UnityEngine.Object;
using NorreZo.Core;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Random = UnityEngine.Random;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;

namespace NorreZo.Utility
{
    [DisallowMultipleComponent, ExecuteInEditMode]
    public partial class LightmapUtility : MonoBehaviour
    {
        /// <summary>
        /// Written to RenderSettings.subtractiveShadowColor by Apply.
        /// </summary>
        public Color ShadowColor = new(107f / 255, 122f / 255, 160f / 255, 1);
        [Range(0f, 8f)] public float LightIntensity = 1;
        public Color SkyColor = new(54f / 255, 58f / 255, 66f / 255, 1);
        public Color EquatorColor = new(29f / 255, 32f / 255, 34f / 255, 1);
        public Color GroundColor = new(12f / 255, 11f / 255, 9f / 255, 1);
        public int ReflectionResolution = 128;
        [Range(0f, 1)] public float ReflectionIntensity = 1;
        [Range(1, 5)] public int ReflectionBounces = 1;
        /// <summary>
        /// Apply rebuilds LightmapSettings.lightmaps only when this list is non-empty; an empty
        /// list leaves the lightmaps untouched even if LightMapDataList has entries.
        /// </summary>
        public List<RendererData> RendererDataList = new();
        /// <summary>
        /// Entry i becomes lightmap i + offset, where offset is the number of existing lightmaps
        /// when IsAttachLightMaps is set, and 0 otherwise.
        /// </summary>
        public List<LightMapData> LightMapDataList = new();
        /// <summary>
        /// RefreshMapShader searches this list by shader name before calling Shader.Find, so a
        /// shader listed here wins over the one Shader.Find would return.
        /// </summary>
        public List<Shader> UsingShaderList = new();

        /// <summary>
        /// Apply overwrites these with the live RenderSettings values, and Release writes them
        /// back; the initializers match the public defaults.
        /// </summary>
        private Color32 lastShadowColor = new(107, 122, 160, 255);
        [Range(0f, 8f)] private float lastLightIntensity = 1;
        private Color32 lastSkyColor = new(54, 58, 66, 255);
        private Color32 lastEquatorColor = new(29, 32, 34, 255);
        private Color32 lastGroundColor = new(12, 11, 9, 255);
        private int lastReflectionResolution = 128;
        [Range(0f, 1)] private float lastReflectionIntensity = 1;
        [Range(1, 5)] private int lastReflectionBounces = 1;

        /// <summary>
        /// When true, the lightmaps already in LightmapSettings stay at the front of the new array,
        /// and every stored index is shifted past them.
        /// </summary>
        public bool IsAttachLightMaps;
        public RecordShaderMode RecordShaderMode;
        /// <summary>
        /// Left null, the skybox is neither replaced in Apply nor restored in Release; GlobalLight
        /// and the sun work the same way.
        /// </summary>
        public Material SkyboxMaterial;
        public Light GlobalLight;
        [Space] public EnvironmentLightMode LightMode;
        [Space] public DefaultReflectionMode ReflectionMode;

        private Material lastSkyboxMaterial;
        private Light lastLight;
        private EnvironmentLightMode lastLightMode;
        private DefaultReflectionMode lastReflectionMode;
        /// <summary>
        /// Stays null unless Apply rebuilt the lightmaps; in that case Release puts this array
        /// back.
        /// </summary>
        private LightmapData[] lastLightmaps;

        /// <summary>
        /// With ExecuteInEditMode this also runs in the editor, so enabling the component changes
        /// the open scene's lighting settings there as well.
        /// </summary>
        void OnEnable()
        {
            Apply();
        }

        void OnDisable()
        {
            Release();
        }

        /// <summary>
        /// Each setting's current value is read into its last* field before it is overwritten;
        /// reversing that order would make Release restore the new values instead of the old ones.
        /// </summary>
        private void Apply()
        {
            // The skybox and sun are saved only when a replacement is set, which matches the same
            // conditions in Release.
            if (SkyboxMaterial != null)
            {
                lastSkyboxMaterial = RenderSettings.skybox;
                RenderSettings.skybox = SkyboxMaterial;
            }

            if (GlobalLight != null)
            {
                lastLight = RenderSettings.sun;
                RenderSettings.sun = GlobalLight;
            }

            lastShadowColor = RenderSettings.subtractiveShadowColor;
            RenderSettings.subtractiveShadowColor = ShadowColor;

            // Translates the current ambientMode into the enum. Any mode other than Skybox,
            // Trilight or Flat, such as Custom, is recorded as Skybox, so Release restores Skybox
            // for it.
            switch (RenderSettings.ambientMode)
            {
                case AmbientMode.Skybox:
                    lastLightMode = EnvironmentLightMode.Skybox;
                    break;
                case AmbientMode.Trilight:
                    lastLightMode = EnvironmentLightMode.Gradient;
                    break;
                case AmbientMode.Flat:
                    lastLightMode = EnvironmentLightMode.Color;
                    break;
                default:
                    lastLightMode = EnvironmentLightMode.Skybox;
                    break;
            }

            // The default branch is reached only for values outside the three named members, for
            // example (EnvironmentLightMode)2, and it selects Custom.
            switch (LightMode)
            {
                case EnvironmentLightMode.Skybox:
                    RenderSettings.ambientMode = AmbientMode.Skybox;
                    break;
                case EnvironmentLightMode.Gradient:
                    RenderSettings.ambientMode = AmbientMode.Trilight;
                    break;
                case EnvironmentLightMode.Color:
                    RenderSettings.ambientMode = AmbientMode.Flat;
                    break;
                default:
                    RenderSettings.ambientMode = AmbientMode.Custom;
                    break;
            }

            lastLightIntensity = RenderSettings.ambientIntensity;
            RenderSettings.ambientIntensity = LightIntensity;

            lastSkyColor = RenderSettings.ambientSkyColor;
            RenderSettings.ambientSkyColor = SkyColor;

            lastEquatorColor = RenderSettings.ambientEquatorColor;
            RenderSettings.ambientEquatorColor = EquatorColor;

            lastGroundColor = RenderSettings.ambientGroundColor;
            RenderSettings.ambientGroundColor = GroundColor;

            lastReflectionMode = RenderSettings.defaultReflectionMode;
            RenderSettings.defaultReflectionMode = ReflectionMode;
            lastReflectionResolution = RenderSettings.defaultReflectionResolution;
            RenderSettings.defaultReflectionResolution = ReflectionResolution;
            lastReflectionIntensity = RenderSettings.reflectionIntensity;
            RenderSettings.reflectionIntensity = ReflectionIntensity;
            lastReflectionBounces = RenderSettings.reflectionBounces;
            RenderSettings.reflectionBounces = ReflectionBounces;

            // Lightmaps are rebuilt only when there is renderer data to point at them.
            if (RendererDataList != null && RendererDataList.Count > 0)
            {
                var newLightMaps = new List<LightmapData>();
                var length = 0;
                if (IsAttachLightMaps)
                {
                    // Example: with 2 lightmaps already loaded and IsAttachLightMaps true, length
                    // is 2, so a stored lightmapIndex of 0 becomes 2, which is the first entry
                    // taken from LightMapDataList.
                    var lightmapDatas = LightmapSettings.lightmaps;
                    newLightMaps.AddRange(lightmapDatas);
                    length = lightmapDatas.Length;
                }

                for (var i = 0; i < LightMapDataList.Count; i++)
                {
                    // A new LightmapData is made for each stored entry; null textures are copied
                    // over as null.
                    var newLightmapData = new LightmapData
                    {
                        lightmapColor = LightMapDataList[i].LightMapColor,
                        lightmapDir = LightMapDataList[i].LightmapDir,
                        shadowMask = LightMapDataList[i].ShadowMask
                    };
                    newLightMaps.Add(newLightmapData);
                }

                for (int i = 0; i < RendererDataList.Count; i++)
                {
                    var rendererData = RendererDataList[i];
                    // The renderer takes precedence. The terrain is used only when renderer is
                    // null, and an entry with neither is skipped.
                    if (rendererData.renderer != null)
                    {
                        rendererData.renderer.lightmapIndex = rendererData.lightmapIndex + length;
                        rendererData.renderer.lightmapScaleOffset = rendererData.lightmapOffsetScale;
                    }
                    else if (rendererData.terrain != null)
                    {
                        rendererData.terrain.lightmapIndex = rendererData.lightmapIndex + length;
                        rendererData.terrain.lightmapScaleOffset = rendererData.lightmapOffsetScale;
                    }
                }

                // LightmapSettings.lightmaps is read and replaced as a whole array, so the old
                // array is kept here for Release before the new one is assigned.
                lastLightmaps = LightmapSettings.lightmaps;
                LightmapSettings.lightmaps = newLightMaps.ToArray();
            }

            // Runs even when no lightmaps were rebuilt, and only for objects under this
            // component's own transform.
            RefreshMapShader(transform, UsingShaderList);
        }

        private void Release()
        {
            if (SkyboxMaterial != null) RenderSettings.skybox = lastSkyboxMaterial;
            if (GlobalLight != null) RenderSettings.sun = lastLight;
            RenderSettings.subtractiveShadowColor = lastShadowColor;
            // Mirrors the second switch in Apply, turning the saved enum back into an AmbientMode.
            switch (lastLightMode)
            {
                case EnvironmentLightMode.Skybox:
                    RenderSettings.ambientMode = AmbientMode.Skybox;
                    break;
                case EnvironmentLightMode.Gradient:
                    RenderSettings.ambientMode = AmbientMode.Trilight;
                    break;
                case EnvironmentLightMode.Color:
                    RenderSettings.ambientMode = AmbientMode.Flat;
                    break;
                default:
                    RenderSettings.ambientMode = AmbientMode.Custom;
                    break;
            }

            RenderSettings.ambientIntensity = lastLightIntensity;
            RenderSettings.ambientSkyColor = lastSkyColor;
            RenderSettings.ambientEquatorColor = lastEquatorColor;
            RenderSettings.ambientGroundColor = lastGroundColor;
            RenderSettings.defaultReflectionMode = lastReflectionMode;
            RenderSettings.defaultReflectionResolution = lastReflectionResolution;
            RenderSettings.reflectionIntensity = lastReflectionIntensity;
            RenderSettings.reflectionBounces = lastReflectionBounces;
            // Restored only when Apply actually swapped the array.
            if (lastLightmaps != null) LightmapSettings.lightmaps = lastLightmaps;
        }

        /// <summary>
        /// For the skybox and for each material, looks up a shader with the same name, first in
        /// otherShader and then through Shader.Find. If one is found it is assigned to the
        /// material; otherwise the material keeps its shader. With a null rootObject,
        /// isNullRefreshAll chooses between scanning every Renderer, Terrain and ReflectionProbe
        /// from Resources.FindObjectsOfTypeAll, which includes assets and inactive objects, and
        /// skipping those three passes. The skybox pass runs either way.
        /// </summary>
        public static void RefreshMapShader(Transform rootObject, List<Shader> otherShader = null, bool isNullRefreshAll = true)
        {
            if (RenderSettings.skybox != null)
            {
                Shader urpShader = null;
                if (otherShader != null)
                {
                    // Matches on the exact shader name; null entries in the list are skipped.
                    urpShader = otherShader.Find(p => p != null && p.name == RenderSettings.skybox.shader.name);
                }

                if (urpShader == null)
                {
                    urpShader = Shader.Find(RenderSettings.skybox.shader.name);
                }

                if (urpShader != null)
                {
                    RenderSettings.skybox.shader = urpShader;
                }
            }

            // With a rootObject, this collects the root itself and all its descendants, inactive
            // ones included. With a null root and isNullRefreshAll false, the result is null and
            // the loop below is skipped.
            var renderers = rootObject != null
                ? rootObject.GetComponentsInChildren<Renderer>(true)
                : isNullRefreshAll
                    ? Resources.FindObjectsOfTypeAll<Renderer>()
                    : null;
            if (renderers != null)
            {
                foreach (var renderer in renderers)
                {
                    // Uses sharedMaterials, so the shader change applies to the material itself
                    // and to every renderer that uses it, not to per-renderer copies.
                    foreach (var material in renderer.sharedMaterials)
                    {
                        if (material != null && material.shader != null)
                        {
                            var shaderName = material.shader.name ?? "";
                            Shader urpShader = null;
                            if (otherShader != null)
                            {
                                urpShader = otherShader.Find(p => p != null && p.name == shaderName);
                            }

                            if (urpShader == null)
                            {
                                urpShader = Shader.Find(shaderName);
                            }

                            if (urpShader != null)
                            {
                                material.shader = urpShader;
                            }
                        }
                    }
                }
            }

            var terrains = rootObject != null
                ? rootObject.GetComponentsInChildren<Terrain>(true)
                : isNullRefreshAll
                    ? Resources.FindObjectsOfTypeAll<Terrain>()
                    : null;
            if (terrains != null)
            {
                foreach (var terrain in terrains)
                {
                    // Terrains without a material template, or whose template has no shader, are
                    // skipped.
                    if (terrain.materialTemplate != null && terrain.materialTemplate.shader != null)
                    {
                        var shaderName = terrain.materialTemplate.shader.name ?? "";
                        Shader urpShader = null;
                        if (otherShader != null)
                        {
                            urpShader = otherShader.Find(p => p != null && p.name == shaderName);
                        }

                        if (urpShader == null)
                        {
                            urpShader = Shader.Find(shaderName);
                        }

                        if (urpShader != null)
                        {
                            terrain.materialTemplate.shader = urpShader;
                        }
                    }
                }
            }

            // Chosen the same way as renderers and terrains: children of rootObject, all loaded
            // probes, or none.
            var reflectionProbes = rootObject != null
                ? rootObject.GetComponentsInChildren<ReflectionProbe>(true)
                : isNullRefreshAll
                    ? Resources.FindObjectsOfTypeAll<ReflectionProbe>()
                    : null;
            if (reflectionProbes != null)
            {
                foreach (var reflectionProbe in reflectionProbes)
                {
                    // Turning the GameObject off and on runs the probe's disable and enable. This
                    // also toggles every other component and child on that object; one that was
                    // inactive is left inactive.
                    var wasActive = reflectionProbe.gameObject.activeSelf;
                    reflectionProbe.gameObject.SetActive(false);
                    reflectionProbe.gameObject.SetActive(wasActive);
                }
            }
        }
    }
}
