/*
 * Environment lighting choices that LightmapUtility maps onto Unity's AmbientMode values.
 */
namespace NorreZo.Utility
{
    public enum EnvironmentLightMode
    {
        Skybox=0,
        Gradient=1,
        Color=3,
    }
}
