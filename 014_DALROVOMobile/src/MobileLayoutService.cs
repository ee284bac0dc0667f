/*
 * Every settings change goes through Save, which takes the current config, lets the caller's
 * delegate edit it in place and passes it to MobileLayoutPersistence.SaveLayout. Reads use Config,
 * which loads the layout only when none is current yet. Scale and opacity are stored per control
 * as absolute values. GetSettings turns them back into factors by dividing the joystick's values
 * by the defaults that NormalizeConfig(null) produces. ScaleFromDefaults always rebuilds the
 * values from those defaults, so repeated changes do not compound.
 */
using System;
using UnityEngine;

namespace DALROVO.Mobile
{
    /// <summary>
    /// The settings screen's view of the mobile layout: every change edits the current layout
    /// config and saves it through MobileLayoutPersistence, which raises OnLayoutLoaded so the
    /// controls reapply it. Control scale and opacity are factors on the default layout; the preset
    /// is kept in the config's profile name.
    /// </summary>
    public sealed class MobileLayoutService : IMobileLayoutService
    {
        /// <summary>
        /// The private constructor below stops code outside the class from creating other
        /// instances.
        /// </summary>
        public static MobileLayoutService Instance { get; } = new MobileLayoutService();

        private MobileLayoutService() { }

        private static MobileLayoutConfig Config => MobileLayoutPersistence.CurrentConfig ?? MobileLayoutPersistence.LoadLayout();

        private static void Save(Action<MobileLayoutConfig> edit)
        {
            MobileLayoutConfig config = Config;
            edit(config);
            MobileLayoutPersistence.SaveLayout(config);
        }

        public MobileLayoutSettingsSnapshot GetSettings()
        {
            MobileLayoutConfig config = Config;
            // NormalizeConfig(null) supplies the default layout, which is both the fallback for a
            // missing joystick and the divisor for the factors. Example: default scale 2 and
            // stored scale 1.7 give a factor of 0.85. A zero default reports 1 instead of dividing
            // by zero.
            JoystickLayoutData defaults = MobileLayoutPersistence.NormalizeConfig(null).joystick;
            JoystickLayoutData joystick = config.joystick ?? defaults;
            // A profile name that does not parse as a preset is reported as Default.
            return new MobileLayoutSettingsSnapshot(
                defaults.scale > 0f ? joystick.scale / defaults.scale : 1f,
                defaults.opacity > 0f ? joystick.opacity / defaults.opacity : 1f,
                Enum.TryParse(config.profileName, out MobileLayoutPreset preset) ? preset : MobileLayoutPreset.Default,
                config.hapticsEnabled,
                config.joystickFloating,
                config.reduceJuice,
                config.joystickDeadZone,
                config.homeGhostAlpha,
                config.mirrorLayout);
        }

        /// <summary>Each control's scale becomes its default scale times the factor (clamped on save).</summary>
        public void ApplyControlScale(float scale) => Save(config => ScaleFromDefaults(config, scale, null));

        /// <summary>
        /// Only the joystick's resulting opacity is clamped to 0..1, inside ScaleFromDefaults.
        /// </summary>
        public void ApplyControlOpacity(float opacity) => Save(config => ScaleFromDefaults(config, null, opacity));

        /// <summary>
        /// Default, Compact and Large put the controls at their default places at scale 1, 0.85
        /// and 1.15; the one-handed presets keep the default layout for the right hand and mirror
        /// it for the left.
        /// </summary>
        public void ApplyPreset(MobileLayoutPreset preset)
        {
            Save(config =>
            {
                MobileLayoutConfig defaults = MobileLayoutPersistence.NormalizeConfig(null);
                // Buttons and joystick are replaced with fresh defaults first, so any placement or
                // opacity the player set is discarded before the preset scale is applied.
                config.buttons = defaults.buttons;
                config.joystick = defaults.joystick;
                // Example: Compact turns a default control scale of 1 into 0.85. Every other
                // preset except Large, including both one-handed ones, uses 1.
                float scale = preset == MobileLayoutPreset.Compact ? 0.85f : preset == MobileLayoutPreset.Large ? 1.15f : 1f;
                ScaleFromDefaults(config, scale, null);
                // Only OneHandedLeft mirrors the layout; every other preset clears mirroring that
                // was set earlier.
                config.mirrorLayout = preset == MobileLayoutPreset.OneHandedLeft;
                config.profileName = preset.ToString();
            });
        }

        /// <summary>
        /// This calls persistence directly and does not go through Save.
        /// </summary>
        public void ResetToDefault() => MobileLayoutPersistence.ResetToDefault();

        public void SetHaptics(bool enabled)
        {
            // The haptic service is switched at once, separately from the value that gets saved.
            HapticService.IsEnabled = enabled;
            Save(config => config.hapticsEnabled = enabled);
        }

        public void TriggerHaptic(float strength, float duration) => HapticService.TriggerCombat(strength, duration);

        public void StopHaptics() => HapticService.Stop();

        public bool GetJoystickFloating() => Config.joystickFloating;

        public void SetJoystickFloating(bool floating) => Save(config => config.joystickFloating = floating);

        public bool GetReduceJuice() => Config.reduceJuice;

        public void SetReduceJuice(bool enabled) => Save(config => config.reduceJuice = enabled);

        public float GetJoystickDeadZone() => Config.joystickDeadZone;

        public void SetJoystickDeadZone(float deadZone) => Save(config => config.joystickDeadZone = deadZone);

        public float GetHomeGhostAlpha() => Config.homeGhostAlpha;

        public void SetHomeGhostAlpha(float alpha) => Save(config => config.homeGhostAlpha = alpha);

        private static void ScaleFromDefaults(MobileLayoutConfig config, float? scale, float? opacity)
        {
            MobileLayoutConfig defaults = MobileLayoutPersistence.NormalizeConfig(null);
            if (config.buttons != null)
            {
                foreach (ButtonLayoutData button in config.buttons)
                {
                    // Controls are matched to their defaults by buttonID. A null entry, or one
                    // with no default counterpart, is left unchanged.
                    ButtonLayoutData fallback = button == null ? null : defaults.buttons.Find(item => item.buttonID == button.buttonID);
                    if (fallback == null)
                        continue;
                    // A null scale or opacity leaves that property as it is, so ApplyControlScale
                    // and ApplyControlOpacity can each change one without touching the other.
                    if (scale.HasValue) button.scale = fallback.scale * scale.Value;
                    if (opacity.HasValue) button.opacity = fallback.opacity * opacity.Value;
                }
            }

            // A missing joystick is filled from the defaults so the scaling below never works on
            // null.
            if (config.joystick == null)
                config.joystick = defaults.joystick;
            if (scale.HasValue) config.joystick.scale = defaults.joystick.scale * scale.Value;
            if (opacity.HasValue) config.joystick.opacity = Mathf.Clamp01(defaults.joystick.opacity * opacity.Value);
        }
    }
}
