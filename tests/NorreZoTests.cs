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
            var first = Singleton<System.Text.StringBuilder>.Instance.Append("kept");
            Assert.Same(first, Singleton<System.Text.StringBuilder>.Instance);
            Singleton<System.Text.StringBuilder>.ReleaseInstance();
            Assert.Equal(0, Singleton<System.Text.StringBuilder>.Instance.Length);

            EngineLoop.Reset();
            var root = new GameObject("Root");
            var child = new GameObject("Child");
            child.transform.SetParent(root.transform);
            child.AddComponent<DontDestroyObject>();
            Assert.Equal("DontDestroyOnLoad", root.scene.name);
            Assert.False(DontDestroyObject.DontDestory((Transform)null));
        }

        [Fact]
        public void EnablingTheLightmapUtilityAppliesItsLightingAndDisablingPutsTheOldBack()
        {
            EngineLoop.Reset();
            var room = new GameObject("Room");
            room.SetActive(false);
            var renderer = room.AddComponent<MeshRenderer>();
            var utility = room.AddComponent<LightmapUtility>();
            utility.LightMode = EnvironmentLightMode.Color;
            utility.LightMapDataList.Add(new LightmapUtility.LightMapData());
            utility.RendererDataList.Add(new LightmapUtility.RendererData { renderer = renderer });

            room.SetActive(true);
            Assert.Equal((AmbientMode.Flat, 1, 0), (RenderSettings.ambientMode, LightmapSettings.lightmaps.Length, renderer.lightmapIndex));
            utility.enabled = false;
            Assert.Equal((AmbientMode.Skybox, 0), (RenderSettings.ambientMode, LightmapSettings.lightmaps.Length));
        }
    }
}
