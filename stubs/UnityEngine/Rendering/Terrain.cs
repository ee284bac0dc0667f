// Stand-in for Unity's engine (UnityEngine): a terrain keeps its material and lightmap settings, and a
// reflection probe stands where it is put; nothing is drawn or reflected.
namespace UnityEngine
{
    public class Terrain : Behaviour
    {
        public Material materialTemplate { get; set; }
        public int lightmapIndex { get; set; } = -1;
        public Vector4 lightmapScaleOffset { get; set; } = new Vector4(1, 1, 0, 0);
    }

    public class ReflectionProbe : Behaviour { }
}
