/*
 * A static facade forwards cursor queries and commands to whichever IPOBCursorPresentationService
 * is registered, and falls back to a shared no-op service that reports the feature as off. The
 * session choices for preview, style and particles are recorded here before they are forwarded. A
 * service registered later is therefore brought up to date by Register. Subscribers to
 * FeatureAvailabilityChanged hear about registration, unregistration and explicit notifications.
 * Reset clears all of this state, subscribers included, when Unity registers subsystems at
 * startup.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    public readonly struct POBCursorStyleOption
    {
        public POBCursorStyleOption(string id, string displayName)
        {
            // A null id becomes an empty string, and a null display name falls back to the id. For
            // example, ("neon", null) displays as "neon".
            Id = id ?? string.Empty;
            DisplayName = displayName ?? Id;
        }

        /// <summary>稳定程序标识；预览配置必须保存此值，而不是展示名称。</summary>
        public string Id { get; }

        /// <summary>本地化后的展示名称。</summary>
        public string DisplayName { get; }
    }

    public static class POBCursorPresentation
    {
        /// <summary>
        /// One shared instance stands in whenever no real service is registered. Register swaps it
        /// in for null, so service is never null and no call through it needs a null check.
        /// </summary>
        private static readonly IPOBCursorPresentationService NoOpService = new NoOpCursorPresentationService();
        private static IPOBCursorPresentationService service = NoOpService;
        /// <summary>
        /// Nullable so that "never set" differs from false. Register only replays the preview flag
        /// once a value has been recorded.
        /// </summary>
        private static bool? sessionPreviewEnabled;
        private static string sessionStyleId;
        /// <summary>
        /// Unlike the preview flag, this is always replayed on Register, so a new service receives
        /// false even if nothing was ever set.
        /// </summary>
        private static bool sessionParticlesEnabled;

        public static event Action<bool> FeatureAvailabilityChanged;

        public static bool IsFeatureEnabled => service.IsFeatureEnabled;

        /// <summary>有效的粒子表现。</summary>
        public static bool AreParticlesEnabled => service.AreParticlesEnabled;

        public static IReadOnlyList<POBCursorStyleOption> AvailableStyles => service.AvailableStyles;

        public static string ActiveStyleId => service.ActiveStyleId;

        public static string ActiveStyleDisplayName => service.ActiveStyleDisplayName;

        public static string StyleSettingTitle => service.StyleSettingTitle;

        public static string ParticlesSettingTitle => service.ParticlesSettingTitle;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            service = NoOpService;
            sessionPreviewEnabled = null;
            sessionStyleId = null;
            sessionParticlesEnabled = false;
            // Dropping the subscribers here means listeners must subscribe again after a reset.
            FeatureAvailabilityChanged = null;
        }

        public static void Register(IPOBCursorPresentationService cursorService)
        {
            service = cursorService ?? NoOpService;
            // The recorded values are replayed in this order: preview, then style (skipped when
            // blank), then particles. Availability is raised last with the new service's flag.
            if (sessionPreviewEnabled.HasValue) service.SetSessionPreviewEnabled(sessionPreviewEnabled.Value);
            if (!string.IsNullOrWhiteSpace(sessionStyleId)) service.SetSessionStyle(sessionStyleId);
            service.SetSessionParticlesEnabled(sessionParticlesEnabled);
            FeatureAvailabilityChanged?.Invoke(service.IsFeatureEnabled);
        }

        public static void Unregister(IPOBCursorPresentationService cursorService)
        {
            // Only the instance that is currently registered can remove itself. A late call from a
            // replaced service is ignored, so a newer registration is not torn down.
            if (!ReferenceEquals(service, cursorService)) return;
            service = NoOpService;
            FeatureAvailabilityChanged?.Invoke(false);
        }

        /// <summary>
        /// Lets the registered service announce an availability change without registering again.
        /// </summary>
        public static void NotifyFeatureAvailabilityChanged(bool available) => FeatureAvailabilityChanged?.Invoke(available);

        public static void ApplyEffectiveCursor() => service.ApplyEffectiveCursor();

        public static void SetActiveCursorType(EnumList.CursorType cursorType) => service.SetActiveCursorType(cursorType);

        public static void SetSessionPreviewEnabled(bool enabled)
        {
            // The value is stored before it is forwarded, so a service registered afterwards still
            // gets the choice.
            sessionPreviewEnabled = enabled;
            service.SetSessionPreviewEnabled(enabled);
        }

        public static void SetSessionParticlesEnabled(bool enabled)
        {
            sessionParticlesEnabled = enabled;
            service.SetSessionParticlesEnabled(enabled);
        }

        public static void SetSessionStyle(string styleId)
        {
            sessionStyleId = styleId;
            service.SetSessionStyle(styleId);
        }

        public static string GetSessionPreviewStatus() => service.GetSessionPreviewStatus();

        /// <summary>默认服务：不产生鼠标影响。</summary>
        private sealed class NoOpCursorPresentationService : IPOBCursorPresentationService
        {
            private static readonly IReadOnlyList<POBCursorStyleOption> NoStyles = Array.Empty<POBCursorStyleOption>();

            public bool IsFeatureEnabled => false;
            /// <summary>
            /// The no-op service reads the facade's recorded session fields, so the getters still
            /// reflect the player's choices while no real service exists.
            /// </summary>
            public bool AreParticlesEnabled => sessionParticlesEnabled;
            public IReadOnlyList<POBCursorStyleOption> AvailableStyles => NoStyles;
            public string ActiveStyleId => sessionStyleId ?? string.Empty;
            public string ActiveStyleDisplayName => ActiveStyleId;
            public string StyleSettingTitle => "鼠标样式";
            public string ParticlesSettingTitle => "鼠标粒子";
            public void ApplyEffectiveCursor() { }
            public void SetActiveCursorType(EnumList.CursorType cursorType) { }
            public void SetSessionPreviewEnabled(bool enabled) { }
            public void SetSessionStyle(string styleId) { }
            public void SetSessionParticlesEnabled(bool enabled) { }

            public string GetSessionPreviewStatus()
            {
                // Shows "unset" until a preview value is recorded, e.g. "session=unset" in the
                // status line.
                string preview = sessionPreviewEnabled.HasValue ? sessionPreviewEnabled.Value.ToString() : "unset";
                return $"[CursorManager] supported=false, manager=unavailable, session={preview}, " +
                       $"effective=false, particles={sessionParticlesEnabled}.";
            }
        }
    }
}
