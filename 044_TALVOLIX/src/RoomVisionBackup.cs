/*
 * Takes a by-value snapshot of the global RenderSettings fog, ambient and skybox values, plus one
 * light's color, intensity and rotation and one volume's profile and global flag. Capture reads
 * all of these into a new struct with captured set, and Restore writes each value back. Each copy
 * of the struct restores on its own, and Restore can be called more than once, writing the same
 * values again.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace TALVOLIX
{
    /// <summary>
    /// What EffectManager.SetRoomVision changes (render settings, the main light and the room
    /// volume), captured before idle mode applies its own vision and put back on exit. Restore on
    /// a default (never captured) backup does nothing.
    /// </summary>
    public struct RoomVisionBackup
    {
        /// <summary>
        /// Set only by Capture, so it is false in a default struct.
        /// </summary>
        private bool captured;
        private bool fog;
        private AmbientMode ambientMode;
        private Color ambientLight, ambientSkyColor, ambientEquatorColor, ambientGroundColor;
        private Material skybox;
        private float ambientIntensity;
        private Color subtractiveShadowColor, fogColor;
        private FogMode fogMode;
        private float fogStart, fogEnd;
        /// <summary>
        /// Keeps references to the captured light and volume, so Restore writes back to those
        /// objects even if another light or volume has become the main one since.
        /// </summary>
        private Light light;
        private Color lightColor;
        private float lightIntensity;
        private Quaternion lightRotation;
        private Volume volume;
        private VolumeProfile volumeProfile;
        private bool volumeIsGlobal;

        /// <summary>
        /// Either argument may be null. Its fields are then left at their defaults, and Restore
        /// ignores them because it tests the same reference.
        /// </summary>
        public static RoomVisionBackup Capture(Light mainLight, Volume roomVolume)
        {
            var backup = new RoomVisionBackup
            {
                captured = true,
                fog = RenderSettings.fog,
                ambientMode = RenderSettings.ambientMode,
                ambientLight = RenderSettings.ambientLight,
                ambientSkyColor = RenderSettings.ambientSkyColor,
                ambientEquatorColor = RenderSettings.ambientEquatorColor,
                ambientGroundColor = RenderSettings.ambientGroundColor,
                skybox = RenderSettings.skybox,
                ambientIntensity = RenderSettings.ambientIntensity,
                subtractiveShadowColor = RenderSettings.subtractiveShadowColor,
                fogColor = RenderSettings.fogColor,
                fogMode = RenderSettings.fogMode,
                fogStart = RenderSettings.fogStartDistance,
                fogEnd = RenderSettings.fogEndDistance,
                light = mainLight,
                volume = roomVolume
            };
            // Unity's bool conversion is false for destroyed objects as well as null ones.
            if (mainLight)
            {
                backup.lightColor = mainLight.color;
                backup.lightIntensity = mainLight.intensity;
                backup.lightRotation = mainLight.transform.rotation;
            }
            if (roomVolume)
            {
                backup.volumeProfile = roomVolume.profile;
                backup.volumeIsGlobal = roomVolume.isGlobal;
            }
            return backup;
        }

        public void Restore()
        {
            if (!captured)
                return;

            RenderSettings.fog = fog;
            RenderSettings.ambientMode = ambientMode;
            RenderSettings.ambientLight = ambientLight;
            RenderSettings.ambientSkyColor = ambientSkyColor;
            RenderSettings.ambientEquatorColor = ambientEquatorColor;
            RenderSettings.ambientGroundColor = ambientGroundColor;
            // Only the material reference is restored, so edits made to that material's own
            // properties are not undone.
            RenderSettings.skybox = skybox;
            RenderSettings.ambientIntensity = ambientIntensity;
            RenderSettings.subtractiveShadowColor = subtractiveShadowColor;
            RenderSettings.fogColor = fogColor;
            RenderSettings.fogMode = fogMode;
            RenderSettings.fogStartDistance = fogStart;
            RenderSettings.fogEndDistance = fogEnd;
            // Checked again because the light may have been destroyed after Capture.
            if (light)
            {
                light.color = lightColor;
                light.intensity = lightIntensity;
                light.transform.rotation = lightRotation;
            }
            if (volume)
            {
                // Only the profile reference is restored, so changes made to the settings inside
                // that profile stay.
                volume.profile = volumeProfile;
                volume.isGlobal = volumeIsGlobal;
            }
        }
    }
}
