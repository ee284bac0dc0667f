/*
 * Tests three NorreZo utilities: a generic singleton that is created once and can be released, a
 * component that moves its root object into the DontDestroyOnLoad scene, and a lightmap component
 * that applies its lighting when enabled and puts the previous lighting back when disabled. Each
 * test that touches engine objects calls EngineLoop.Reset first, so objects and settings from
 * earlier tests do not leak in. The last test also saves the global skybox and lightmaps and
 * restores them in finally.
 */
using NorreZo.Core;
using NorreZo.Utility;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace Tests
{
    public class NorreZoTests
    {
        [Fact]
        public void ASingletonIsMadeOnceUntilReleasedAndAKeptObjectTakesItsRootAcrossLoads()
        {
            // The first Instance access creates the builder, and the appended text marks it so its
            // identity can be checked.
            var first = Singleton<System.Text.StringBuilder>.Instance.Append("kept");
            Assert.Same(first, Singleton<System.Text.StringBuilder>.Instance);
            // After ReleaseInstance, the next Instance access must return an empty builder (length
            // 0), which is a new object and not the one holding "kept".
            Singleton<System.Text.StringBuilder>.ReleaseInstance();
            Assert.Equal(0, Singleton<System.Text.StringBuilder>.Instance.Length);

            EngineLoop.Reset();
            var root = new GameObject("Root");
            var child = new GameObject("Child");
            child.transform.SetParent(root.transform);
            // The component sits on the child, but the assertion expects the whole root to move
            // into the DontDestroyOnLoad scene.
            child.AddComponent<DontDestroyObject>();
            Assert.Equal("DontDestroyOnLoad", root.scene.name);
            // The cast selects the Transform overload, and a null transform is expected to return
            // false.
            Assert.False(DontDestroyObject.DontDestory((Transform)null));
        }

        [Fact]
        public void EnablingTheLightmapUtilityAppliesItsLightingAndDisablingPutsTheOldBack()
        {
            EngineLoop.Reset();
            var room = new GameObject("Room");
            // The room is inactive while its components are configured, so the utility's enable
            // logic runs only at SetActive(true), after its lists are filled.
            room.SetActive(false);
            var renderer = room.AddComponent<MeshRenderer>();
            var utility = room.AddComponent<LightmapUtility>();
            utility.LightMode = EnvironmentLightMode.Color;
            utility.LightMapDataList.Add(new LightmapUtility.LightMapData());
            utility.RendererDataList.Add(new LightmapUtility.RendererData { renderer = renderer });

            room.SetActive(true);
            // Color mode is expected to give flat ambient lighting, one lightmap from the single
            // LightMapData, and index 0 on the listed renderer.
            Assert.Equal((AmbientMode.Flat, 1, 0), (RenderSettings.ambientMode, LightmapSettings.lightmaps.Length, renderer.lightmapIndex));
            utility.enabled = false;
            // Disabling is expected to bring back the lighting from before enabling, which here is
            // skybox ambient and no lightmaps.
            Assert.Equal((AmbientMode.Skybox, 0), (RenderSettings.ambientMode, LightmapSettings.lightmaps.Length));
        }

        [Fact]
        public void DisablingTheLightmapUtilityKeepsTheScenesSkyboxAndTheLightmapsItAttachedTo()
        {
            EngineLoop.Reset();
            // These globals are overwritten below, so they are captured here and restored in
            // finally.
            var (skybox, lightmaps) = (RenderSettings.skybox, LightmapSettings.lightmaps);
            try
            {
                var sky = new Material(Shader.Find("Skybox/Procedural"));
                RenderSettings.skybox = sky;
                LightmapSettings.lightmaps = new[] { new LightmapData() };
                var room = new GameObject("Room");
                room.SetActive(false);
                var renderer = room.AddComponent<MeshRenderer>();
                var utility = room.AddComponent<LightmapUtility>();
                // With IsAttachLightMaps set, the utility's lightmap is expected to be appended
                // after the scene's existing one. That gives two lightmaps, and the renderer
                // points at index 1.
                utility.IsAttachLightMaps = true;
                utility.LightMapDataList.Add(new LightmapUtility.LightMapData());
                utility.RendererDataList.Add(new LightmapUtility.RendererData { renderer = renderer });

                room.SetActive(true);
                Assert.Equal((2, 1), (LightmapSettings.lightmaps.Length, renderer.lightmapIndex));
                utility.enabled = false;
                // On disable, the scene's own skybox material stays in place and the lightmap
                // count drops back to the one the scene had.
                Assert.Equal((sky, 1), (RenderSettings.skybox, LightmapSettings.lightmaps.Length));
            }
            finally
            {
                (RenderSettings.skybox, LightmapSettings.lightmaps) = (skybox, lightmaps);
            }
        }
    }
}
