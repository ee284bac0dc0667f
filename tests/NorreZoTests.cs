using NorreZo.Core;
using UnityEngine;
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
    }
}
