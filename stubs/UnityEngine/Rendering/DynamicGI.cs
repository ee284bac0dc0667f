// Stand-in for Unity's engine (UnityEngine): global illumination. Lighting is only drawn, so refreshing the
// environment lighting does nothing here.
namespace UnityEngine
{
    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }
}
