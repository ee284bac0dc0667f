/*
 * Supplies per-level multipliers and caps for combat feedback: shake, hit stop, model, flash,
 * particles, audio pitch and haptics. The effective level is the level saved in SettingPanel, but
 * it is forced to Standard unless the feature is enabled. Enablement comes from a session preview
 * override when set, otherwise from the effects config default. SetSessionPreviewEnabled writes
 * that override, refreshes the settings feedback and raises FeatureAvailabilityChanged with the
 * resulting state.
 */
using DG.Tweening;
using LeTai.TrueShadow;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;

namespace DALROVO
{
    public readonly struct CombatImpactProfile
    {
        /// <summary>
        /// Raised by SetSessionPreviewEnabled with the resulting enabled state, which may differ
        /// from the value passed in.
        /// </summary>
        public static event System.Action<bool> FeatureAvailabilityChanged;

        public static bool IsFeatureEnabled
        {
            get
            {
                // ?? binds looser than &&, so this reads override ?? (config && default). A
                // missing config with no override means disabled.
                return sessionEnabledOverride ?? ConfigInitSingleton<EffectsConfig>.Current
                    && ConfigInitSingleton<EffectsConfig>.Current.CombatImpactEnabledByDefault;
            }
        }

        public static CombatImpactLevel EffectiveLevel
        {
            get { return ResolveLevel(SettingPanel.ImpactLevel, IsFeatureEnabled); }
        }

        public static CombatImpactProfile Current
        {
            get { return For(EffectiveLevel); }
        }

        public static bool IsStandard
        {
            get { return EffectiveLevel == CombatImpactLevel.Standard; }
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetSessionPreview() { sessionEnabledOverride = null; }

        public static CombatImpactLevel ResolveLevel(
            CombatImpactLevel savedLevel,
            bool featureEnabled)
        {
            // Only Gentle, Strong and Ultra pass through, and only while enabled. For example, a
            // saved Strong with the feature off resolves to Standard, as does any unlisted or
            // undefined saved value.
            return featureEnabled
                && (savedLevel == CombatImpactLevel.Gentle
                || savedLevel == CombatImpactLevel.Strong
                || savedLevel == CombatImpactLevel.Ultra)
                ? savedLevel
                : CombatImpactLevel.Standard;
        }

        public static void SetSessionPreviewEnabled(bool enabled)
        {
            sessionEnabledOverride = enabled;
            SettingPanel.RefreshImpactFeedback();
            FeatureAvailabilityChanged?.Invoke(IsFeatureEnabled);
        }

        public static string GetSessionPreviewStatus()
        {
            bool defaultEnabled = ConfigInitSingleton<EffectsConfig>.Current
                && ConfigInitSingleton<EffectsConfig>.Current.CombatImpactEnabledByDefault;
            return
                $"[CombatImpact] default={defaultEnabled}, " +
                $"session={sessionEnabledOverride?.ToString() ?? "unset"}, enabled={IsFeatureEnabled}, " +
                $"saved={SettingPanel.ImpactLevel}, effective={EffectiveLevel}.";
        }

        public static CombatImpactLevel Parse(string value)
        {
            // TryParse also accepts numeric strings. IsDefined rejects numbers outside the enum,
            // so "99" falls back to Standard.
            return System.Enum.TryParse(value, out CombatImpactLevel level)
                && System.Enum.IsDefined(typeof(CombatImpactLevel), level)
                ? level : CombatImpactLevel.Standard;
        }

        public static CombatImpactProfile For(CombatImpactLevel level)
        {
            // Arguments follow the constructor order: shake, hitStop, model, flash, particle,
            // audioPitch, haptic, maxShake, maxHitStop, hitStopRest. Standard is all 1 multipliers
            // with zero caps, and a zero cap means uncapped in the resolve methods below.
            switch (level)
            {
                case CombatImpactLevel.Gentle:
                    return new CombatImpactProfile(
                        0.35f, 0.4f, 0.5f, 0.45f, 0.85f, 1f, 0.4f,
                        0.6f, 0.06f, 0.16f);
                case CombatImpactLevel.Strong:
                    return new CombatImpactProfile(
                        1.65f, 1.4f, 1.4f, 1.15f, 1.15f, 0.95f, 1.4f,
                        1.5f, 0.1f, 0.14f);
                case CombatImpactLevel.Ultra:
                     return new CombatImpactProfile(
                         2.8f, 2f, 1.9f, 1.35f, 1.4f, 0.88f, 1.9f,
                         2.4f, 0.14f, 0.14f);
                default:
                    return new CombatImpactProfile(
                        1f, 1f, 1f, 1f, 1f, 1f, 1f, 0f, 0f, 0f);
            }
        }

        public float ResolveHitStop(float duration, float personalIntensity, bool keyHit)
        {
            // Negative inputs are clamped to 0. Worked example at Ultra: duration 0.05 × intensity
            // 1 × 2 = 0.1, a key hit gives 0.135, and the cap 0.14 leaves 0.135.
            float value = Mathf.Max(0f, duration)
                * Mathf.Max(0f, personalIntensity) * HitStop;
            // Key hits slightly strengthen the already-bounded opt-in freeze.
            if (HitStop > 1f && keyHit) value *= 1.35f;
            return MaxHitStop <= 0f ? value : Mathf.Min(value, MaxHitStop);
        }

        public float ResolveShakeLimit(float authoredLimit)
        {
            // A non-positive authored limit is treated as unlimited, so the level cap alone
            // applies. For example, at Gentle an authored 1.0 becomes min(1.0, 0.6) = 0.6 and an
            // authored 0 becomes 0.6.
            return MaxShake <= 0f ? authoredLimit
                : authoredLimit <= 0f ? MaxShake
                : Mathf.Min(authoredLimit, MaxShake);
        }

        public readonly float Shake;
        public readonly float HitStop;
        public readonly float Model;
        public readonly float Flash;
        public readonly float Particle;
        public readonly float AudioPitch;
        public readonly float Haptic;
        public readonly float MaxShake;
        public readonly float MaxHitStop;
        public readonly float HitStopRest;

        private CombatImpactProfile(
            float shake, float hitStop, float model, float flash,
            float particle, float audioPitch, float haptic,
            float maxShake, float maxHitStop, float hitStopRest)
        {
            Shake = shake;
            HitStop = hitStop;
            Model = model;
            Flash = flash;
            Particle = particle;
            AudioPitch = audioPitch;
            Haptic = haptic;
            MaxShake = maxShake;
            MaxHitStop = maxHitStop;
            HitStopRest = hitStopRest;
        }
        /// <summary>
        /// Null means no session preview is active, so the config default decides.
        /// </summary>
        private static bool? sessionEnabledOverride;
    }
}
