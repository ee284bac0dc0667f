// Stand-in for Unity's render pipeline core (UnityEngine.Rendering.CoreUtils): destroying pipeline objects.
namespace UnityEngine.Rendering
{
    public static class CoreUtils
    {
        // In a player this is Object.Destroy; a null object is skipped.
        public static void Destroy(Object obj)
        {
            if (obj != null) Object.Destroy(obj);
        }
    }
}
