/*
 * Picks a custom hardware cursor style from a validated catalog and applies it. Its frame textures
 * load through Addressables, are optionally animated by a coroutine and can start a particle
 * trail, while the system cursor is restored whenever the feature is off, the catalog is invalid
 * or loading fails. ApplyEffectiveCursor is the central path: it checks availability, resolves the
 * session style, then either reuses frames already loaded or starts an async load guarded by
 * cursorLoadVersion and loadingCursorStyleId, so superseded loads discard their handles. Session
 * choices live in static fields that outlive any one instance, and each warning kind is logged at
 * most once per session.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.UI
{
    /// <summary>
    /// 鼠标管理器（MonoSingleton）
    /// 说明：
    /// - 负责加载鼠标图标资源
    /// - 根据鼠标类型应用对应的光标样式
    /// - 支持动态设置鼠标图标
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class CursorManager : MonoSingleton<CursorManager> , IPOBCursorPresentationService
    {
        [System.Serializable]
        [MovedFrom(true, null, "POB.Runtime")]
        public class CursorStyleDefinition
        {
            public CursorStylePreference cursorStyle;
            public Texture2D texture;
            public Texture2D[] animationFrames;
            public CursorParticleStyle particleStyle;
            /// <summary>
            /// The inspector minimum matches the 0.05 second lower bound that HasValidAnimation and
            /// LoadAndApplyCursorAsync demand of a frame interval.
            /// </summary>
            [Min(0.05f)] public float animationFrameInterval = 0.1f;
            public Vector2 hotspot;
        }
        
        [SerializeField, HideInInspector] private CursorStyleCatalog cursorStyleCatalog;
        
        [SerializeField, HideInInspector] private List<CursorAnimation> cursorAnimationList;
        
        [System.Serializable]
        [MovedFrom(true, null, "POB.Runtime")]
        public class CursorAnimation
        {
            public DALROVO.EnumList.CursorType cursorType;
            public Texture2D[] textureArray;
            public float frameRate;
            public Vector2 offset;
        }
        
        [SerializeField, HideInInspector] private List<CursorStyleDefinition> cursorStyleList;

        /// <summary>
        /// Null means no session choice was made, so GetEnabledByDefault decides; being static, the
        /// choice survives the manager being destroyed and recreated.
        /// </summary>
        private static bool? sessionEnabledOverride;
        /// <summary>
        /// Holds the catalog entry id from the last successful resolve, so later resolves and the
        /// preview UI use the catalog's id rather than the raw requested string.
        /// </summary>
        private static string sessionStyleId;
        /// <summary>
        /// One-shot flags, one per warning kind, so a repeating failure logs a single warning;
        /// ResetStaticState clears them.
        /// </summary>
        private static bool catalogFailureWarningLogged;
        private static bool applyFailureWarningLogged;
        private static bool animationFallbackWarningLogged;
        private static bool particleFailureWarningLogged;
        private static bool restoreFailureWarningLogged;
        
        /// <summary>
        /// Running frame animation, or null while the cursor is static or the system cursor is
        /// shown.
        /// </summary>
        private Coroutine cursorAnimationCoroutine;
        /// <summary>
        /// Addressables handles owned by this instance for the frames now shown; once a load
        /// completes they line up one to one with loadedCursorFrames, which HasLoadedCursorStyle
        /// checks by count.
        /// </summary>
        private readonly List<AsyncOperationHandle<Texture2D>> cursorFrameHandles = new List<AsyncOperationHandle<Texture2D>>();
        private Texture2D[] loadedCursorFrames = Array.Empty<Texture2D>();
        private CursorParticleTrail cursorParticleTrail;
        private bool cursorParticlesEnabled;
        /// <summary>
        /// Set as soon as a style's base frame is applied, and cleared by
        /// ReleaseLoadedCursorFrames.
        /// </summary>
        private string loadedCursorStyleId;
        /// <summary>
        /// Non-null while a load for that style is in flight, which stops ApplyEffectiveCursor from
        /// starting a duplicate load of the same style.
        /// </summary>
        private string loadingCursorStyleId;
        /// <summary>
        /// Incremented by every new load and every reset, so an awaiting load can compare its
        /// captured value and tell it was superseded.
        /// </summary>
        private int cursorLoadVersion;

        /// <summary>
        /// Subscriptions are forwarded to POBCursorPresentation; nothing is stored on this class.
        /// </summary>
        public static event Action<bool> FeatureAvailabilityChanged
        {
            add => POBCursorPresentation.FeatureAvailabilityChanged += value;
            remove => POBCursorPresentation.FeatureAvailabilityChanged -= value;
        }

        public static bool IsFeatureEnabled
        {
            get
            {
                // All four must hold: a live active instance, a catalog that validates (checked
                // without logging, since this is polled often), and a platform, default and
                // session override that resolve to enabled.
                return Instance != null &&
                       Instance.isActiveAndEnabled &&
                       TryGetValidatedCatalog(out _, logFailure: false) &&
                       ResolveFeatureEnabled(IsDesktopCursorSupported, GetEnabledByDefault(), sessionEnabledOverride);
            }
        }

        /// <summary>
        /// Unity's bool conversion on Instance makes a destroyed manager read as false.
        /// </summary>
        public static bool AreParticlesEnabled => Instance && Instance.cursorParticlesEnabled;

        /// <summary>
        /// SubsystemRegistration runs at the start of each play session, so these statics do not
        /// carry values over when the domain is not reloaded between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            sessionEnabledOverride = null;
            sessionStyleId = null;
            catalogFailureWarningLogged = false;
            applyFailureWarningLogged = false;
            animationFallbackWarningLogged = false;
            particleFailureWarningLogged = false;
            restoreFailureWarningLogged = false;
        }
        
        private void OnEnable()
        {
            // Only the singleton instance registers; a duplicate component does nothing here.
            if (Instance != this) return;

            // Register first, then normalise the stored style, apply it, and finally announce
            // availability so listeners read a state that is already applied.
            POBCursorPresentation.Register(this);
            EnsureSessionStyle();
            ApplyEffectiveCursor();
            POBCursorPresentation.NotifyFeatureAvailabilityChanged(IsFeatureEnabled);
        }

        private void OnDisable()
        {
            // The reset bumps the load version, and IsCurrentLoad also requires
            // isActiveAndEnabled, so any in-flight load drops its result after the component is
            // disabled.
            ResetToSystemCursor();
            POBCursorPresentation.Unregister(this);
        }

        public void SetActiveCursorType(DALROVO.EnumList.CursorType cursorType)
        {
            // Only Arrow triggers a reapply; other cursor types leave the current cursor as it is.
            if (cursorType == DALROVO.EnumList.CursorType.Arrow)
            {
                ApplyEffectiveCursor();
            }
        }

        public void ApplyEffectiveCursor()
        {
            // With the feature off the system cursor is restored, which also cancels a load in
            // flight and frees its textures.
            if (!IsFeatureEnabled)
            {
                ResetToSystemCursor();
                return;
            }

            if (!TryGetValidatedCatalog(out var catalog, logFailure: true) ||
                !catalog.TryResolveStyle(sessionStyleId, out var entry))
            {
                ResetToSystemCursor();
                return;
            }

            // Stores the resolved entry's id back into the session, so the next resolve starts
            // from the catalog's id for this entry.
            sessionStyleId = entry.Id;
            if (entry.UseSystemCursor)
            {
                ResetToSystemCursor();
                return;
            }

            // Cached frames are reapplied without reloading; if the same style is already loading,
            // nothing is done and that load finishes on its own.
            if (HasLoadedCursorStyle(entry.Id))
            {
                ApplyLoadedCursor(entry);
            }
            else if (!string.Equals(loadingCursorStyleId, entry.Id, StringComparison.Ordinal))
            {
                BeginCursorFrameLoad(entry);
            }
        }

        /// <summary>
        /// Example: supported, default false, override null gives false; override true gives true;
        /// an unsupported platform gives false whatever the override is.
        /// </summary>
        internal static bool ResolveFeatureEnabled(
            bool desktopSupported, bool enabledByDefault, bool? sessionOverride)
        {
            return desktopSupported && (sessionOverride ?? enabledByDefault);
        }

        /// <summary>
        /// Only Windows, macOS and Linux players and editors count as supporting a custom cursor.
        /// </summary>
        internal static bool SupportsCustomCursor(RuntimePlatform platform)
        {
            return platform switch
            {
                RuntimePlatform.WindowsPlayer or RuntimePlatform.WindowsEditor or
                RuntimePlatform.OSXPlayer or RuntimePlatform.OSXEditor or
                RuntimePlatform.LinuxPlayer or RuntimePlatform.LinuxEditor => true,
                _ => false
            };
        }

        /// <summary>
        /// A single frame is not an animation. Example: three 32x32 frames at 0.1 give true; the
        /// same frames at 0.04 give false; one 64x64 frame among 32x32 ones gives false.
        /// </summary>
        internal static bool HasValidAnimation(Texture2D[] animationFrames, float frameInterval)
        {
            if (animationFrames == null || animationFrames.Length < 2 ||
                float.IsNaN(frameInterval) || float.IsInfinity(frameInterval) ||
                frameInterval < 0.05f || animationFrames[0] == null)
            {
                return false;
            }

            var firstFrame = animationFrames[0];
            foreach (var frame in animationFrames)
            {
                if (frame == null || frame.width != firstFrame.width || frame.height != firstFrame.height)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The override is stored even with no instance, so a later OnEnable picks it up; listeners
        /// are notified with the recomputed availability either way.
        /// </summary>
        public static void SetSessionPreviewEnabled(bool enabled)
        {
            sessionEnabledOverride = enabled;
            if (Instance) Instance.ApplyEffectiveCursor();
            POBCursorPresentation.NotifyFeatureAvailabilityChanged(IsFeatureEnabled);
        }

        public static string GetSessionPreviewStatus()
        {
            // Builds a one-line diagnostic; its catalog check does not log, so asking for the
            // status never spends the one-time catalog warning.
            var sessionOverride = sessionEnabledOverride.HasValue ? sessionEnabledOverride.Value.ToString() : "unset";
            var manager = Instance && Instance.isActiveAndEnabled ? "ready" : "unavailable";
            var catalog = TryGetValidatedCatalog(out _, logFailure: false) ? "ready" : "unavailable";
            // With an instance present, GetActiveStyleId also normalises sessionStyleId as a side
            // effect of reading it.
            var style = Instance ? Instance.GetActiveStyleId() : sessionStyleId;
            return $"[CursorManager] supported={IsDesktopCursorSupported}, manager={manager}, " +
                   $"catalog={catalog}, default={GetEnabledByDefault()}, session={sessionOverride}, " +
                   $"effective={IsFeatureEnabled}, style={style ?? "unavailable"}, " +
                   $"particles={AreParticlesEnabled}.";
        }

        bool IPOBCursorPresentationService.IsFeatureEnabled => IsFeatureEnabled;

        bool IPOBCursorPresentationService.AreParticlesEnabled => AreParticlesEnabled;

        IReadOnlyList<POBCursorStyleOption> IPOBCursorPresentationService.AvailableStyles =>
            BuildStyleOptions();

        string IPOBCursorPresentationService.ActiveStyleId => GetActiveStyleId();

        string IPOBCursorPresentationService.ActiveStyleDisplayName => GetActiveStyleDisplayName();

        string IPOBCursorPresentationService.StyleSettingTitle => GetStyleSettingTitle();

        string IPOBCursorPresentationService.ParticlesSettingTitle => GetParticlesSettingTitle();

        void IPOBCursorPresentationService.SetSessionPreviewEnabled(bool enabled)
        {
            SetSessionPreviewEnabled(enabled);
        }

        void IPOBCursorPresentationService.SetSessionStyle(string styleId)
        {
            SetSessionStyle(styleId);
        }

        void IPOBCursorPresentationService.SetSessionParticlesEnabled(bool enabled)
        {
            // The particle choice lives on the instance, not in a static; reapplying restarts
            // effects on cached frames, and an in-flight load reads the flag when its base frame
            // is applied.
            cursorParticlesEnabled = enabled;
            ApplyEffectiveCursor();
        }

        string IPOBCursorPresentationService.GetSessionPreviewStatus()
        {
            return GetSessionPreviewStatus();
        }

        /// <summary>
        /// An id the catalog cannot resolve is ignored, so the previous style stays in effect.
        /// </summary>
        private void SetSessionStyle(string styleId)
        {
            if (!TryGetValidatedCatalog(out var catalog, logFailure: true) ||
                !catalog.TryResolveStyle(styleId, out var entry)) return;

            sessionStyleId = entry.Id;
            ApplyEffectiveCursor();
        }

        /// <summary>
        /// Leaves sessionStyleId unchanged when the catalog is unavailable or the id does not
        /// resolve.
        /// </summary>
        private void EnsureSessionStyle()
        {
            if (TryGetValidatedCatalog(out var catalog, logFailure: true) &&
                catalog.TryResolveStyle(sessionStyleId, out var entry))
            {
                sessionStyleId = entry.Id;
            }
        }

        private string GetActiveStyleId()
        {
            EnsureSessionStyle();
            // Returns an empty string instead of null for the interface.
            return sessionStyleId ?? string.Empty;
        }

        private string GetActiveStyleDisplayName()
        {
            // Falls back to the raw stored id, or an empty string, when no entry can be resolved.
            if (!TryGetValidatedCatalog(out var catalog, logFailure: false) ||
                !catalog.TryResolveStyle(sessionStyleId, out var entry)) return sessionStyleId ?? string.Empty;

            return entry.GetDisplayName(GetLanguageCode());
        }

        /// <summary>
        /// One option per catalog entry in catalog order, using the current language; an invalid
        /// catalog yields an empty list.
        /// </summary>
        private static IReadOnlyList<POBCursorStyleOption> BuildStyleOptions()
        {
            if (!TryGetValidatedCatalog(out var catalog, logFailure: false))
            {
                return Array.Empty<POBCursorStyleOption>();
            }

            var languageCode = GetLanguageCode();
            var result = new POBCursorStyleOption[catalog.CursorStyles.Count];
            for (int i = 0; i < catalog.CursorStyles.Count; i++)
            {
                var entry = catalog.CursorStyles[i];
                result[i] = new POBCursorStyleOption(entry.Id, entry.GetDisplayName(languageCode));
            }

            return result;
        }

        /// <summary>
        /// The literal is the built-in title used when the catalog is unavailable; the same applies
        /// to the particles title below.
        /// </summary>
        private static string GetStyleSettingTitle()
        {
            return TryGetValidatedCatalog(out var catalog, logFailure: false)
                ? catalog.GetStyleSettingTitle(GetLanguageCode())
                : "鼠标样式";
        }

        private static string GetParticlesSettingTitle()
        {
            return TryGetValidatedCatalog(out var catalog, logFailure: false)
                ? catalog.GetParticlesSettingTitle(GetLanguageCode())
                : "鼠标粒子";
        }

        private static string GetLanguageCode()
        {
            return RuntimeUserSettings.Current.LanguageCode;
        }

        /// <summary>
        /// Unity's bool conversion rejects both a null and a destroyed catalog. Callers that poll
        /// pass logFailure false so routine reads produce no warnings.
        /// </summary>
        private static bool TryGetValidatedCatalog(out CursorStyleCatalog catalog, bool logFailure)
        {
            catalog = ConfigInitSingleton<CursorStyleCatalog>.Current;
            if (!catalog)
            {
                if (logFailure) LogCatalogFailureOnce("Addressable catalog is not initialized");
                return false;
            }

            if (catalog.ValidateConfiguration(out var error)) return true;
            if (logFailure) LogCatalogFailureOnce(error);
            return false;
        }

        private void BeginCursorFrameLoad(CursorStyleCatalogEntry entry)
        {
            // Bumping the version first makes any earlier load stale; the old effects and textures
            // are then dropped, so the system cursor shows until the new base frame arrives.
            cursorLoadVersion++;
            loadingCursorStyleId = entry.Id;
            StopCursorEffects();
            RestoreSystemCursor();
            ReleaseLoadedCursorFrames();
            LoadAndApplyCursorAsync(entry, cursorLoadVersion).Forget();
        }

        /// <summary>
        /// Loads the base frame and shows it at once, then loads the remaining frames one by one
        /// and animates them only if every one succeeds. The base handle moves into
        /// cursorFrameHandles once applied, while the extra handles stay local until all are
        /// loaded, so each path releases exactly what it still owns.
        /// </summary>
        private async UniTask LoadAndApplyCursorAsync(CursorStyleCatalogEntry entry, int loadVersion)
        {
            // A default handle is invalid, so releasing it in the catch block does nothing when no
            // load was started.
            var baseHandle = default(AsyncOperationHandle<Texture2D>);
            var baseHandleTransferred = false;
            var additionalHandles = new List<AsyncOperationHandle<Texture2D>>();
            try
            {
                var frameReferences = entry.FrameReferences;
                if (frameReferences.Count == 0 || frameReferences[0] == null ||
                    !frameReferences[0].RuntimeKeyIsValid())
                {
                    throw new InvalidOperationException($"{entry.Id} base frame reference is missing");
                }

                baseHandle = Addressables.LoadAssetAsync<Texture2D>(frameReferences[0].RuntimeKey);
                await baseHandle.Task;

                // After every await the manager may be disabled, reset or superseded, so the
                // handle is freed and the cursor left untouched.
                if (!IsCurrentLoad(loadVersion, entry.Id))
                {
                    ReleaseFrameHandle(baseHandle);
                    return;
                }
                if (baseHandle.Status != AsyncOperationStatus.Succeeded || !baseHandle.Result)
                {
                    var reason = baseHandle.OperationException?.Message ?? baseHandle.Status.ToString();
                    ReleaseFrameHandle(baseHandle);
                    // Cleared after release so the catch block does not release the same handle
                    // again.
                    baseHandle = default;
                    throw new InvalidOperationException($"{entry.Id} base frame failed to load: {reason}");
                }

                var baseFrame = baseHandle.Result;
                if (!IsHotspotWithinFrame(entry.Hotspot, baseFrame))
                {
                    ReleaseFrameHandle(baseHandle);
                    baseHandle = default;
                    throw new InvalidOperationException($"{entry.Id} hotspot is outside its loaded base frame");
                }

                // The static base frame is shown before any further frame loads, so the cursor
                // changes as soon as one texture is ready.
                Cursor.SetCursor(baseFrame, entry.Hotspot, CursorMode.Auto);
                cursorFrameHandles.Add(baseHandle);
                baseHandleTransferred = true;
                loadedCursorFrames = new[] { baseFrame };
                loadedCursorStyleId = entry.Id;
                if (cursorParticlesEnabled)
                {
                    TryStartCursorParticles(entry.ParticleProfile);
                }

                if (frameReferences.Count == 1)
                {
                    CompleteCurrentLoad(loadVersion, entry.Id);
                    return;
                }

                // An unusable interval keeps the static base frame and reports it as an animation
                // fallback, using the same bound as HasValidAnimation.
                if (float.IsNaN(entry.FrameInterval) || float.IsInfinity(entry.FrameInterval) ||
                    entry.FrameInterval < 0.05f)
                {
                    CompleteCurrentLoad(loadVersion, entry.Id);
                    LogAnimationFallbackOnce(entry.Id);
                    return;
                }

                // The list starts with the base frame so index 0 is the static frame and the
                // animation can begin at index 1.
                var frames = new List<Texture2D>(frameReferences.Count) { baseFrame };
                for (var i = 1; i < frameReferences.Count; i++)
                {
                    var reference = frameReferences[i];
                    if (reference == null || !reference.RuntimeKeyIsValid())
                    {
                        // A missing extra frame keeps the base frame on screen; its handle is
                        // already owned by cursorFrameHandles and is not released here.
                        FallBackToStaticBase(additionalHandles, default, loadVersion, entry.Id);
                        return;
                    }

                    // Declared outside the try so the catch can pass on whatever handle was
                    // assigned before the failure.
                    var frameHandle = default(AsyncOperationHandle<Texture2D>);
                    try
                    {
                        frameHandle = Addressables.LoadAssetAsync<Texture2D>(reference.RuntimeKey);
                        await frameHandle.Task;
                    }
                    catch (Exception)
                    {
                        FallBackToStaticBase(additionalHandles, frameHandle, loadVersion, entry.Id);
                        return;
                    }

                    if (!IsCurrentLoad(loadVersion, entry.Id))
                    {
                        ReleaseFrameHandle(frameHandle);
                        ReleaseFrameHandles(additionalHandles);
                        return;
                    }

                    var frame = frameHandle.Result;
                    // Every frame must match the base size; for example a 48x48 frame after a
                    // 32x32 base makes the style fall back to its static frame.
                    if (frameHandle.Status != AsyncOperationStatus.Succeeded || !frame ||
                        frame.width != baseFrame.width || frame.height != baseFrame.height)
                    {
                        FallBackToStaticBase(additionalHandles, frameHandle, loadVersion, entry.Id);
                        return;
                    }

                    additionalHandles.Add(frameHandle);
                    frames.Add(frame);
                    frameHandle = default;
                }

                if (!IsCurrentLoad(loadVersion, entry.Id))
                {
                    ReleaseFrameHandles(additionalHandles);
                    return;
                }

                // Moving the handles here keeps the handle count equal to the frame count that
                // HasLoadedCursorStyle checks.
                cursorFrameHandles.AddRange(additionalHandles);
                additionalHandles.Clear();
                loadedCursorFrames = frames.ToArray();
                cursorAnimationCoroutine = StartCoroutine(
                    AnimateCursor(loadedCursorFrames, entry.Hotspot, entry.FrameInterval));
                CompleteCurrentLoad(loadVersion, entry.Id);
            }
            catch (Exception exception)
            {
                // Releases only handles not yet handed over; the cursor is reset only if this load
                // is still current, since otherwise a newer load or reset owns the cursor state.
                ReleaseFrameHandles(additionalHandles);
                if (!baseHandleTransferred)
                {
                    ReleaseFrameHandle(baseHandle);
                }

                if (!IsCurrentLoad(loadVersion, entry.Id)) return;
                ResetToSystemCursor();
                LogApplyFailureOnce(exception.Message);
            }
        }

        private bool HasLoadedCursorStyle(string styleId)
        {
            // The cache is reusable only for the same style with a live base frame and exactly one
            // valid handle per frame; a static fallback of one frame and one handle passes.
            if (!string.Equals(loadedCursorStyleId, styleId, StringComparison.Ordinal) ||
                loadedCursorFrames == null || loadedCursorFrames.Length == 0 ||
                !loadedCursorFrames[0] || cursorFrameHandles.Count != loadedCursorFrames.Length)
            {
                return false;
            }

            foreach (var handle in cursorFrameHandles)
            {
                if (!handle.IsValid()) return false;
            }

            return true;
        }

        private void ApplyLoadedCursor(CursorStyleCatalogEntry entry)
        {
            // Effects are stopped first so a previous coroutine or particle trail does not keep
            // running alongside the reapplied cursor.
            StopCursorEffects();
            var baseFrame = loadedCursorFrames[0];
            if (!IsHotspotWithinFrame(entry.Hotspot, baseFrame))
            {
                ResetToSystemCursor();
                LogApplyFailureOnce($"{entry.Id} hotspot is outside its loaded base frame");
                return;
            }

            try
            {
                Cursor.SetCursor(baseFrame, entry.Hotspot, CursorMode.Auto);
                if (cursorParticlesEnabled)
                {
                    TryStartCursorParticles(entry.ParticleProfile);
                }

                if (!HasValidAnimation(loadedCursorFrames, entry.FrameInterval))
                {
                    // A single frame is an expected static cursor, so only multi-frame styles that
                    // fail validation warn.
                    if (loadedCursorFrames.Length > 1) LogAnimationFallbackOnce(entry.Id);
                    return;
                }

                cursorAnimationCoroutine = StartCoroutine(
                    AnimateCursor(loadedCursorFrames, entry.Hotspot, entry.FrameInterval));
            }
            catch (Exception exception)
            {
                ResetToSystemCursor();
                LogApplyFailureOnce(exception.Message);
            }
        }

        private bool IsCurrentLoad(int loadVersion, string styleId)
        {
            // The `this` check catches a destroyed component. Example: a load captured version 5
            // for style a; a reset bumps the counter to 6, so the load is stale.
            return this && Instance == this && isActiveAndEnabled &&
                   cursorLoadVersion == loadVersion &&
                   string.Equals(loadingCursorStyleId, styleId, StringComparison.Ordinal);
        }

        private void CompleteCurrentLoad(int loadVersion, string styleId)
        {
            if (IsCurrentLoad(loadVersion, styleId))
            {
                // Clearing the loading id lets a later ApplyEffectiveCursor start a fresh load for
                // this style if the cache is invalid.
                loadingCursorStyleId = null;
            }
        }

        private void FallBackToStaticBase(
            List<AsyncOperationHandle<Texture2D>> additionalHandles,
            AsyncOperationHandle<Texture2D> failedHandle,
            int loadVersion,
            string styleId)
        {
            // Partial extra frames are discarded while the base frame and its owned handle stay,
            // so the cache still pairs one frame with one handle.
            ReleaseFrameHandle(failedHandle);
            ReleaseFrameHandles(additionalHandles);
            additionalHandles.Clear();
            if (!IsCurrentLoad(loadVersion, styleId)) return;

            loadingCursorStyleId = null;
            LogAnimationFallbackOnce(styleId);
        }

        /// <summary>
        /// The hotspot is in pixels and must lie inside the texture; for a 32x32 frame (31, 31)
        /// passes and (32, 0) fails.
        /// </summary>
        private static bool IsHotspotWithinFrame(Vector2 hotspot, Texture2D frame)
        {
            return frame &&
                   !float.IsNaN(hotspot.x) && !float.IsNaN(hotspot.y) &&
                   !float.IsInfinity(hotspot.x) && !float.IsInfinity(hotspot.y) &&
                   hotspot.x >= 0f && hotspot.y >= 0f &&
                   hotspot.x < frame.width && hotspot.y < frame.height;
        }

        private IEnumerator AnimateCursor(Texture2D[] animationFrames, Vector2 hotspot, float frameInterval)
        {
            // Realtime waiting keeps the animation speed independent of Time.timeScale, and the
            // single wait object is reused each step.
            var waitForSeconds = new WaitForSecondsRealtime(frameInterval);
            // Frame 0 is already shown, so with three frames the order is 1, 2, 0, 1 and so on.
            var frameIndex = 1;
            while (true)
            {
                yield return waitForSeconds;

                try
                {
                    Cursor.SetCursor(animationFrames[frameIndex], hotspot, CursorMode.Auto);
                }
                catch (Exception exception)
                {
                    // Cleared before the reset so StopCursorAnimation skips stopping this
                    // coroutine from inside itself; yield break then ends it.
                    cursorAnimationCoroutine = null;
                    ResetToSystemCursor();
                    LogApplyFailureOnce(exception.Message);
                    yield break;
                }

                frameIndex = (frameIndex + 1) % animationFrames.Length;
            }
        }

        private void StopCursorAnimation()
        {
            if (cursorAnimationCoroutine == null) return;
            StopCoroutine(cursorAnimationCoroutine);
            cursorAnimationCoroutine = null;
        }

        private void StopCursorEffects()
        {
            StopCursorAnimation();
            StopCursorParticles();
        }
        
        private void ResetToSystemCursor()
        {
            // Bumping the version and clearing the loading id cancels any in-flight load before
            // effects stop, the system cursor returns and the textures are released.
            cursorLoadVersion++;
            loadingCursorStyleId = null;
            StopCursorEffects();
            RestoreSystemCursor();
            ReleaseLoadedCursorFrames();
        }

        private void ReleaseLoadedCursorFrames()
        {
            // After this HasLoadedCursorStyle returns false, so the next apply reloads from
            // Addressables.
            ReleaseFrameHandles(cursorFrameHandles);
            cursorFrameHandles.Clear();
            loadedCursorFrames = Array.Empty<Texture2D>();
            loadedCursorStyleId = null;
        }

        private static void ReleaseFrameHandles(IReadOnlyList<AsyncOperationHandle<Texture2D>> handles)
        {
            for (var index = 0; index < handles.Count; index++)
            {
                ReleaseFrameHandle(handles[index]);
            }
        }

        private static void ReleaseFrameHandle(AsyncOperationHandle<Texture2D> handle)
        {
            // The IsValid guard turns default or already released handles into no-ops.
            if (handle.IsValid()) Addressables.Release(handle);
        }

        private void TryStartCursorParticles(CursorParticleProfile profile)
        {
            // The trail component is reused if present and added only when missing; any failure
            // stops the trail and logs once while the hardware cursor stays.
            if (profile == null || !profile.Enabled) return;

            try
            {
                if (!cursorParticleTrail)
                {
                    cursorParticleTrail = GetComponent<CursorParticleTrail>();
                }

                if (!cursorParticleTrail)
                {
                    cursorParticleTrail = gameObject.AddComponent<CursorParticleTrail>();
                }

                cursorParticleTrail.Play(profile);
            }
            catch (Exception exception)
            {
                StopCursorParticles();
                LogParticleFailureOnce(exception.Message);
            }
        }

        private void StopCursorParticles()
        {
            if (cursorParticleTrail)
            {
                cursorParticleTrail.Stop();
            }
        }

        private static bool GetEnabledByDefault()
        {
            var assetsData = ConfigInitSingleton<POBAssetsData>.Current;
            // Missing assets data counts as disabled by default.
            return assetsData != null && assetsData.CustomCursorEnabledByDefault;
        }

        private static bool IsDesktopCursorSupported => SupportsCustomCursor(Application.platform);

        private static void RestoreSystemCursor()
        {
            // A null texture returns the operating system cursor; a failure is logged only once.
            try { Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto); }
            catch (Exception exception)
            {
                if (restoreFailureWarningLogged) return;
                restoreFailureWarningLogged = true;
                Debug.LogWarning($"[CursorManager] Failed to restore the system cursor: {exception.Message}");
            }
        }

        private static void LogCatalogFailureOnce(string reason)
        {
            // Each log helper sets its flag before logging, so at most one warning per kind
            // appears until ResetStaticState runs.
            if (catalogFailureWarningLogged) return;
            catalogFailureWarningLogged = true;
            Debug.LogWarning($"[CursorManager] Cursor catalog is unavailable ({reason}); using the system cursor.");
        }

        private static void LogApplyFailureOnce(string reason)
        {
            if (applyFailureWarningLogged) return;
            applyFailureWarningLogged = true;
            Debug.LogWarning($"[CursorManager] Failed to apply custom cursor ({reason}); using the system cursor.");
        }

        private static void LogAnimationFallbackOnce(string styleId)
        {
            if (animationFallbackWarningLogged) return;
            animationFallbackWarningLogged = true;
            Debug.LogWarning($"[CursorManager] {styleId} animation is incomplete; using its static first frame.");
        }

        private static void LogParticleFailureOnce(string reason)
        {
            if (particleFailureWarningLogged) return;
            particleFailureWarningLogged = true;
            Debug.LogWarning($"[CursorManager] Cursor particles are unavailable ({reason}); keeping the hardware cursor.");
        }
    }
}
