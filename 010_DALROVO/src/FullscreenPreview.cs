/*
 * Runs one fullscreen effect preview at a time on the game camera, started from console helpers.
 * FullscreenPreviewLauncher checks the inputs, finds the camera and render feature, adds a
 * FullscreenEffectPreview component to the camera's GameObject and calls one of its Begin methods.
 * The component waits until the console panel closes, then moves a clock forward in Update and
 * either drives material properties or runs a one-shot tween sequence until its duration ends.
 * PreviewLease places a PreviewPass in the Blit feature's single RuntimePreviewPass slot and gives
 * the slot back on Dispose. The static Current marks the live preview; starting a new one stops
 * the previous one, and any production effect detected through global shader floats cancels it.
 */
using System;
using DG.Tweening;
using QFSW.QC;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace DALROVO
{
    /// <summary>
    /// One instance per preview; Stop tears down its state and destroys the component, so a
    /// finished or cancelled preview leaves nothing behind on the camera.
    /// </summary>
    public sealed class FullscreenEffectPreview : MonoBehaviour
    {
        public const string ShaderResource = "FullscreenEffectPreview";
        /// <summary>
        /// Assigned as the last step of each Begin method, so a Begin that throws never registers
        /// the instance; Cleanup clears it only when it still points at this instance.
        /// </summary>
        public static FullscreenEffectPreview Current { get; private set; }
        /// <summary>
        /// Property IDs are cached once so the per-frame SetFloat and SetVector calls do not hash
        /// strings.
        /// </summary>
        static readonly int StyleId = Shader.PropertyToID("_Style");
        static readonly int ProgressId = Shader.PropertyToID("_Progress");
        static readonly int PhaseId = Shader.PropertyToID("_Phase");
        static readonly int DurationId = Shader.PropertyToID("_Duration");
        static readonly int StrengthId = Shader.PropertyToID("_Strength");
        static readonly int CenterId = Shader.PropertyToID("_Center");
        static readonly int AspectId = Shader.PropertyToID("_Aspect");
        /// <summary>
        /// Set only for material-driven previews (Begin, BeginImpact, BeginShockwave); the shatter
        /// path runs with a null lease.
        /// </summary>
        PreviewLease lease;
        Camera targetCamera;
        int style;
        float duration;
        /// <summary>
        /// Set to -0.25 when playback starts, which gives a quarter-second lead-in; time-driven
        /// effects clamp negative values to 0.
        /// </summary>
        float elapsed;
        /// <summary>
        /// Counts the time spent before playback starts, while the console is still open; once it
        /// reaches 15 seconds the preview cancels.
        /// </summary>
        float waiting;
        bool started;
        /// <summary>
        /// Factory run once, on the first frame where elapsed reaches 0; Cleanup nulls it so a
        /// stopped preview never starts the sequence.
        /// </summary>
        Func<Sequence> startShatter;
        Sequence shatterSequence;
        /// <summary>
        /// Used as the DOTween id of the shatter sequence, so DOTween.Kill(shatterOwner) kills only
        /// this preview's tweens.
        /// </summary>
        readonly object shatterOwner = new object();
        ScreenImpactPreviewLibrary.Entry impactEntry;
        /// <summary>
        /// Scratch arrays filled by ScreenImpactPreviewLibrary.Apply; element 0 also sets the
        /// direction of impact camera shakes.
        /// </summary>
        readonly Vector4[] impactCuts = new Vector4[8];
        readonly Vector4[] glassRays = new Vector4[17];
        float impactStrength;
        ShockwavePreviewSettings shockwave;
        Vector3 shockwaveOrigin;
        float shockwaveRadius;
        float shockwaveStrength;
        bool firstShakePlayed;
        bool finishShakePlayed;
        /// <summary>
        /// Owned shakes are kept so Cleanup can dispose them if the preview stops early.
        /// </summary>
        EffectManager.OwnedCameraShake firstShake;
        EffectManager.OwnedCameraShake finishShake;

        public Material PreviewMaterial => lease?.Material;
        /// <summary>
        /// Lets shatter and J-cut globals raised by this preview's own sequence be told apart from
        /// a production shatter.
        /// </summary>
        bool OwnsShatter => shatterSequence != null && shatterSequence.IsActive();
        /// <summary>
        /// Any transition or fullscreen intensity above 0.0001 counts as production. Shatter or
        /// J-cut amounts count only when no preview is current or the current one has no live
        /// sequence of its own. Otherwise a shatter preview would cancel itself.
        /// </summary>
        public static bool IsProductionEffectPlaying =>
            Shader.GetGlobalFloat(ShaderID.TransitionFeatureActive) > 0.0001f ||
            Shader.GetGlobalFloat(ShaderID.FullScreenIntensity) > 0.0001f ||
            ((Shader.GetGlobalFloat(ShaderID.ShatterAmount) > 0.0001f ||
              Shader.GetGlobalFloat(ShaderID.JCutAmount) > 0.0001f) && (!Current || !Current.OwnsShatter));

        /// <summary>
        /// Style must be 0 to 5, duration finite and between 0.5 and 10 seconds, strength finite
        /// and between 0 and 1. For example, (6, 1, 0.5) fails on the style, and (0, 0.4, 0.5)
        /// fails on the duration.
        /// </summary>
        public static bool AreParametersValid(int style, float duration, float strength) =>
            style >= 0 && style < 6 &&
            !float.IsNaN(duration) && !float.IsInfinity(duration) &&
            duration >= 0.5f && duration <= 10f &&
            !float.IsNaN(strength) && !float.IsInfinity(strength) && strength >= 0f && strength <= 1f;

        /// <summary>
        /// Styles below 3, negative ones included, ease in over the first 40%, hold until 60% and
        /// ease out over the last 40%. Higher styles rise over 12%, hold until 72% and fade over
        /// 28%. Examples: style 0 at t=0.2 gives SmoothStep(0,1,0.5)=0.5; style 4 at t=0.86 gives
        /// SmoothStep(1,0,0.5)=0.5. Time is clamped first, so the negative lead-in returns 0.
        /// </summary>
        public static float EvaluateEnvelope(int style, float normalizedTime)
        {
            float progress = Mathf.Clamp01(normalizedTime);
            if (style < 3)
            {
                if (progress < 0.4f) return Mathf.SmoothStep(0f, 1f, progress / 0.4f);
                if (progress < 0.6f) return 1f;
                return Mathf.SmoothStep(1f, 0f, (progress - 0.6f) / 0.4f);
            }
            if (progress < 0.12f) return Mathf.SmoothStep(0f, 1f, progress / 0.12f);
            if (progress < 0.72f) return 1f;
            return Mathf.SmoothStep(1f, 0f, (progress - 0.72f) / 0.28f);
        }

        /// <summary>
        /// Range checks for fracture settings: variant 1 to 3, 0.15 to 10 seconds, strength up to
        /// 2, 1 to 8 cuts, density 3 to 18, separation up to 0.2, and a centre inside the unit
        /// square. The angle is only required to be finite.
        /// </summary>
        public static bool AreFractureParametersValid(int variant, float seconds, float strength, float angle, int cuts,
            float density, float separation, float centerX, float centerY) =>
            variant >= 1 &&
            variant <= 3 &&
            seconds >= 0.15f &&
            seconds <= 10f &&
            strength >= 0f &&
            strength <= 2f &&
            !float.IsNaN(angle) && !float.IsInfinity(angle) &&
            cuts >= 1 &&
            cuts <= 8 &&
            density >= 3f &&
            density <= 18f &&
            separation >= 0f &&
            separation <= 0.2f &&
            centerX >= 0f && centerX <= 1f &&
            centerY >= 0f && centerY <= 1f;

        /// <summary>
        /// Prepare runs before the lease is created. Stopping the previous preview disposes its
        /// lease and empties the feature's RuntimePreviewPass slot; without that, the PreviewLease
        /// constructor throws InvalidOperationException. UpdateSubject needs both targetCamera and
        /// lease, so it comes after them.
        /// </summary>
        public void Begin(Blit feature, Camera camera, Shader shader, int previewStyle, float seconds, float strength)
        {
            if (!feature || feature.settings == null || !camera || !shader || !shader.isSupported ||
                !AreParametersValid(previewStyle, seconds, strength))
                throw new ArgumentException("Invalid fullscreen preview feature, camera, shader or parameters.");
            Prepare(camera);
            style = previewStyle;
            duration = seconds;
            lease = new PreviewLease(feature, camera, shader);
            lease.Material.SetFloat(StyleId, style);
            lease.Material.SetFloat(StrengthId, strength);
            lease.Material.SetFloat(ProgressId, 0f);
            lease.Material.SetFloat(DurationId, seconds);
            UpdateSubject();
            Current = this;
        }

        /// <summary>
        /// No lease or material is needed here; the factory only runs once AdvancePreview has
        /// finished the console wait and the lead-in.
        /// </summary>
        public void BeginShatter(Camera camera, Func<Sequence> play)
        {
            if (!camera || play == null)
                throw new ArgumentException("A camera and one-shot shatter factory are required.");
            Prepare(camera);
            startShatter = play;
            Current = this;
        }

        /// <summary>
        /// Reuses Begin with style 0, then stores the entry-specific state. This has to come after
        /// Begin, because Begin's Prepare/Cleanup nulls impactEntry. UpdateImpact(0) then replaces
        /// the generic initial material values.
        /// </summary>
        public void BeginImpact(Blit feature, Camera camera, ScreenImpactPreviewLibrary.Entry entry,
            float seconds, float strength)
        {
            if (entry == null || !entry.IsUsable)
                throw new ArgumentException("The impact preview material is missing or unsupported.");
            Begin(feature, camera, entry.Material.shader, 0, seconds, strength);
            impactEntry = entry;
            impactStrength = strength;
            UpdateImpact(0f);
        }

        /// <summary>
        /// Stops any other current preview, which destroys that component, then resets this
        /// instance's clock and shake flags. HideAndDontSave keeps the component out of the
        /// hierarchy view and out of saved scenes.
        /// </summary>
        void Prepare(Camera camera)
        {
            if (Current && Current != this) Current.Stop();
            Cleanup();
            targetCamera = camera;
            elapsed = 0f;
            waiting = 0f;
            started = false;
            firstShakePlayed = false;
            finishShakePlayed = false;
            hideFlags = HideFlags.HideAndDontSave;
        }

        /// <summary>
        /// Requires that exact shader name, and that the origin projects in front of the camera,
        /// before anything is allocated. The shockwave fields are set after Begin because Cleanup
        /// clears shockwave.
        /// </summary>
        public void BeginShockwave(Blit feature, Camera camera, Shader shader, ShockwavePreviewSettings settings,
            Vector3 worldPosition, float seconds, float radius, float strength)
        {
            if (settings == null || !settings.IsValid || !shader || shader.name != "Hidden/POB/ShockwavePreview" ||
                !AreParametersValid(0, seconds, strength) ||
                !ShockwavePreviewSettings.TryProject(camera, worldPosition, radius, out _, out _))
                throw new ArgumentException("Invalid shockwave settings or world origin.");
            Begin(feature, camera, shader, 0, seconds, strength);
            shockwave = settings;
            shockwaveOrigin = worldPosition;
            shockwaveRadius = radius;
            shockwaveStrength = strength;
            UpdateShockwave(0f);
        }

        /// <summary>
        /// The origin is projected again every frame, so camera movement shifts the screen-space
        /// centre. Invalid settings or a failed projection end the preview. Normalized time is
        /// seconds / duration; duration is at least 0.5 after validation, so the division is
        /// defined.
        /// </summary>
        void UpdateShockwave(float seconds)
        {
            if (!shockwave.IsValid ||
                !ShockwavePreviewSettings.TryProject(targetCamera, shockwaveOrigin, shockwaveRadius,
                    out Vector4 center, out float aspect)) {
                Stop();
                return;
            }
            shockwave.Apply(lease.Material, seconds / duration, shockwaveStrength, center, aspect,
                targetCamera.aspect);
        }

        void OnEnable() { SceneManager.activeSceneChanged += OnSceneChanged; }
        /// <summary>
        /// Stop sets enabled to false, which runs this Cleanup, and then calls Cleanup again; the
        /// second call finds every field already null.
        /// </summary>
        void OnDisable() { SceneManager.activeSceneChanged -= OnSceneChanged; Cleanup(); }
        void OnDestroy() { Cleanup(); }
        void OnSceneChanged(Scene previous, Scene next) { Stop(); }

        /// <summary>
        /// The console state is passed in so that playback is held back while the console panel is
        /// the current panel.
        /// </summary>
        void Update()
        {
            bool consoleOpen = PanelManager.CurrentPanel &&
                               PanelManager.CurrentPanel.PanelKey == POBPanelKey.ConsolePanel;
            AdvancePreview(Time.unscaledDeltaTime, consoleOpen);
        }

        /// <summary>
        /// Runs in this order: return if nothing is prepared; stop on a lost camera, a lost lease
        /// or a production effect; wait for the console; run the lead-in; start or watch the
        /// shatter; check duration; then update shockwave, impact or standard styles. For example,
        /// a first frame of 0.016 s after the console closes gives elapsed = -0.234.
        /// </summary>
        public void AdvancePreview(float unscaledDeltaTime, bool consoleOpen)
        {
            if (lease == null && startShatter == null && shatterSequence == null) return;
            if (!targetCamera || !targetCamera.isActiveAndEnabled ||
                (lease != null && !lease.IsOwned) || IsProductionEffectPlaying)
            { Stop(); return; }
            if (!started)
            {
                waiting += unscaledDeltaTime;
                // Returns without starting while the console is open, so the wait restarts the
                // next frame.
                if (consoleOpen) { if (waiting >= 15f) Stop(); return; }
                started = true;
                elapsed = -0.25f;
            }
            elapsed += unscaledDeltaTime;
            if (startShatter != null)
            {
                if (elapsed < 0f) return;
                // The factory is cleared before it is invoked, so one that throws or returns null
                // is not tried again on the next frame.
                Func<Sequence> play = startShatter;
                startShatter = null;
                try
                {
                    shatterSequence = play();
                    if (shatterSequence == null || !shatterSequence.IsActive())
                    {
                        Debug.LogWarning("[ScreenPreview] Shatter could not start; preview cancelled without changing production settings.");
                        Stop();
                        return;
                    }
                    // Non-recyclable keeps the stored sequence reference from being reused by
                    // DOTween's pool for another tween once this one is killed.
                    shatterSequence.SetId(shatterOwner).SetRecyclable(false);
                    // The deadline is the current time plus the full sequence length including
                    // loops, plus 0.5 s of slack. For example, elapsed 0.01 and a 1.2 s sequence
                    // give 1.71.
                    duration = elapsed + shatterSequence.Duration(true) + 0.5f;
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[ScreenPreview] Shatter preview cancelled: " + exception.Message);
                    Stop();
                }
                return;
            }
            if (shatterSequence != null)
            {
                // The shatter ends when its tween is no longer active or the padded deadline has
                // passed, whichever comes first.
                if (!shatterSequence.IsActive() || elapsed >= duration) Stop();
                return;
            }
            if (elapsed >= duration) { Stop(); return; }
            // Max(0, elapsed) holds shockwave and impact at their first frame during the negative
            // lead-in.
            if (shockwave != null) { UpdateShockwave(Mathf.Max(0f, elapsed)); return; }
            if (impactEntry != null)
            {
                if (!impactEntry.IsUsable) { Stop(); return; }
                UpdateImpact(Mathf.Max(0f, elapsed));
                // Shakes wait for the end of the lead-in and happen only in play mode.
                if (elapsed >= 0f && Application.isPlaying)
                {
                    TryPlayImpactShake(impactEntry.FirstShake, impactEntry.FirstShakeTime,
                        ref firstShakePlayed, ref firstShake);
                    TryPlayImpactShake(impactEntry.FinishShake, impactEntry.FinishShakeTime,
                        ref finishShakePlayed, ref finishShake);
                }
                return;
            }
            // Progress comes from the style envelope, while Phase passes raw seconds since the
            // start, floored at 0.
            lease.Material.SetFloat(ProgressId, EvaluateEnvelope(style, elapsed / duration));
            lease.Material.SetFloat(PhaseId, Mathf.Max(0f, elapsed));
            UpdateSubject();
        }

        /// <summary>
        /// The library writes the material and fills the scratch arrays for this time. Entries set
        /// to follow the player also move the centre.
        /// </summary>
        void UpdateImpact(float seconds)
        {
            ScreenImpactPreviewLibrary.Apply(impactEntry, lease.Material, seconds, duration, impactStrength,
                targetCamera.aspect, impactCuts, glassRays);
            if (impactEntry.FollowPlayer) UpdateSubject();
        }

        /// <summary>
        /// Fires at most once per preview, once elapsed reaches the trigger time after
        /// ScreenFractureSettings.Finite (fallback 0) and a floor of 0. The shake starts at the
        /// player, or at the camera if there is no player. Its direction is the first cut rotated
        /// 90 degrees, so (1, 0) gives (0, 1).
        /// </summary>
        void TryPlayImpactShake(CameraShakeConfig config, float at, ref bool played,
            ref EffectManager.OwnedCameraShake shake)
        {
            if (played || !config || elapsed < Mathf.Max(0f, ScreenFractureSettings.Finite(at, 0f)))
                return;
            played = true;
            Vector3 origin = PersistentSingleton<Player>.Instance
                ? PersistentSingleton<Player>.Instance.transform.position
                : targetCamera.transform.position;
            Vector4 c = impactCuts[0];
            shake = EffectManager.ShakeOwned(config, origin, new Vector3(-c.y, c.x, 0f));
        }

        /// <summary>
        /// The centre defaults to the middle of the screen. When the player is in front of the
        /// camera (z &gt; 0), it is clamped to 0.15 to 0.85 on each axis, so a viewport x of 0.95
        /// becomes 0.85. A player behind the camera leaves the default.
        /// </summary>
        void UpdateSubject()
        {
            Vector3 viewport = new Vector3(0.5f, 0.5f, 1f);
            if (PersistentSingleton<Player>.Instance)
            {
                Vector3 measured = targetCamera.WorldToViewportPoint(
                    PersistentSingleton<Player>.Instance.transform.position);
                if (measured.z > 0f)
                    viewport = new Vector3(Mathf.Clamp(measured.x, 0.15f, 0.85f),
                        Mathf.Clamp(measured.y, 0.15f, 0.85f), measured.z);
            }
            lease.Material.SetVector(CenterId, new Vector4(viewport.x, viewport.y, 0f, 0f));
            lease.Material.SetFloat(AspectId, targetCamera.aspect);
        }

        /// <summary>
        /// Disabling first makes OnDisable unsubscribe from scene changes before the component is
        /// destroyed.
        /// </summary>
        public void Stop()
        {
            enabled = false;
            Cleanup();
            CoreUtils.Destroy(this);
        }

        public static void StopCurrent() { if (Current) Current.Stop(); }

        /// <summary>
        /// Every reference is nulled after release, so repeated calls are harmless. The sequence is
        /// killed by its id rather than its reference, and disposing the lease hands the render
        /// feature back.
        /// </summary>
        void Cleanup()
        {
            firstShake?.Dispose();
            finishShake?.Dispose();
            firstShake = null;
            finishShake = null;
            impactEntry = null;
            shockwave = null;
            startShatter = null;
            shatterSequence = null;
            DOTween.Kill(shatterOwner);
            lease?.Dispose();
            lease = null;
            if (Current == this) Current = null;
        }

        /// <summary>
        /// Claims the Blit feature's single RuntimePreviewPass slot for as long as it lives, and
        /// remembers whether the feature was active so Dispose can restore that.
        /// </summary>
        public sealed class PreviewLease : IDisposable
        {
            readonly Blit feature;
            readonly bool originalActive;
            readonly Blit.BlitPass previewPass;
            readonly ScreenGlassPreview glass;
            public Material Material { get; private set; }
            /// <summary>
            /// Becomes false if the feature is destroyed, its slot is given to another pass or it
            /// is deactivated; AdvancePreview then stops the preview.
            /// </summary>
            public bool IsOwned => feature && feature.RuntimePreviewPass == previewPass && feature.isActive;

            public PreviewLease(Blit feature, Camera camera, Shader shader)
            {
                // Only one preview may hold a feature at a time; this is why Begin stops the old
                // preview before creating a new lease.
                if (feature.RuntimePreviewPass != null)
                    throw new InvalidOperationException("The render feature already has another preview owner.");
                this.feature = feature;
                originalActive = feature.isActive;
                // A fresh material for each lease, so the Begin methods can write preview values
                // without touching shared assets; Dispose destroys it.
                Material = new Material(shader) { name = "Fullscreen Preview (runtime)", hideFlags = HideFlags.HideAndDontSave };
                var previewSettings = new Blit.BlitSettings
                {
                    Event = RenderPassEvent.BeforeRenderingPostProcessing,
                    blitMaterial = Material,
                    blitMaterialPassIndex = 0
                };
                // Only the impact preview shader gets the extra glass renderer, chosen by shader
                // name.
                if (shader.name == "Hidden/POB/ScreenImpactPreview")
                    glass = new ScreenGlassPreview();
                previewPass = new PreviewPass(previewSettings, camera, feature, glass);
                // The pass is installed before the feature is activated, so the first frame after
                // activation already finds the preview pass.
                feature.RuntimePreviewPass = previewPass;
                feature.SetActive(true);
            }

            /// <summary>
            /// The slot is released only if it still holds this lease's pass. The original active
            /// state is restored unless a transition is running, in which case the feature stays
            /// active for it. The glass and material are then released.
            /// </summary>
            public void Dispose()
            {
                if (feature && feature.RuntimePreviewPass == previewPass)
                {
                    feature.RuntimePreviewPass = null;
                    if (feature.isActive && Shader.GetGlobalFloat(ShaderID.TransitionFeatureActive) <= 0.0001f)
                        feature.SetActive(originalActive);
                }
                glass?.Dispose();
                if (Material) CoreUtils.Destroy(Material);
                Material = null;
            }
        }

        /// <summary>
        /// Draws the preview blit only for the preview camera while the lease owns the slot. While
        /// a transition plays, it runs the feature's own pass instead, so production effects win
        /// over the preview.
        /// </summary>
        sealed class PreviewPass : Blit.BlitPass
        {
            readonly Camera camera;
            readonly Blit feature;
            readonly ScreenGlassPreview glass;
            /// <summary>
            /// Records which pass actually executed this frame, so FrameCleanup cleans up the same
            /// one.
            /// </summary>
            Blit.BlitPass executedPass;

            public PreviewPass(Blit.BlitSettings settings, Camera camera, Blit feature,
                ScreenGlassPreview glass) : base(settings.Event, settings, "Fullscreen Effect Preview")
            {
                this.camera = camera;
                this.feature = feature;
                this.glass = glass;
                filterMode = FilterMode.Bilinear;
            }

            public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
            {
                executedPass = null;
                // Does nothing once the slot belongs to another pass, or for other cameras such as
                // secondary views.
                if (!feature || feature.RuntimePreviewPass != this ||
                    renderingData.cameraData.camera != camera) return;
                if (IsProductionEffectPlaying)
                {
                    // A running transition still needs the feature's normal blit pass; other
                    // production effects just suppress the preview.
                    if (Shader.GetGlobalFloat(ShaderID.TransitionFeatureActive) > 0.0001f)
                    {
                        executedPass = feature.blitPass;
                        executedPass?.Execute(context, ref renderingData);
                    }
                    return;
                }
                executedPass = this;
                base.Execute(context, ref renderingData);
                try
                {
                    // The glass layer draws after the base blit with the same material. If it
                    // fails, the preview is stopped only when the current preview owns this exact
                    // material.
                    glass?.Render(context, ref renderingData, blitMaterial);
                }
                catch (Exception exception)
                {
                    Debug.LogWarning("[ScreenPreview] Glass preview cancelled: " + exception.Message);
                    if (FullscreenEffectPreview.Current &&
                        FullscreenEffectPreview.Current.PreviewMaterial == blitMaterial)
                        FullscreenEffectPreview.Current.Stop();
                }
            }

            /// <summary>
            /// Cleans up only the pass that executed; when nothing ran this frame, executedPass is
            /// null and nothing is cleaned.
            /// </summary>
            public override void FrameCleanup(CommandBuffer cmd)
            {
                if (executedPass == this) base.FrameCleanup(cmd);
                else executedPass?.FrameCleanup(cmd);
                executedPass = null;
            }
        }
    }

    /// <summary>
    /// Console-facing helpers that check state, start a preview and return a message for the
    /// console; the preview checks return a message instead of starting when a check fails.
    /// </summary>
    static class FullscreenPreviewLauncher
    {
        /// <summary>
        /// The preview only plays once the console panel is gone, so this closes the panel. The
        /// QuantumConsole is deactivated only if ClosePanel reports success. The message is
        /// returned unchanged.
        /// </summary>
        internal static string CompletePreparation(string message)
        {
            var console = PanelManager.CurrentPanel;
            if (MonoSingleton<PanelManager>.Instance && console &&
                console.PanelKey == POBPanelKey.ConsolePanel)
            {
                QuantumConsole qc = console.GetComponentInChildren<QuantumConsole>(true);
                if (MonoSingleton<PanelManager>.Instance.ClosePanel(POBPanelKey.ConsolePanel) && qc)
                    qc.Deactivate();
            }
            return message;
        }

        internal static string StopPreviews()
        {
            FullscreenEffectPreview.StopCurrent();
            return "全屏预览已停止；正式过场、大招、碎屏和存档保持不变。";
        }

        /// <summary>
        /// Effective strength is Strength times VFX intensity clamped to 0 to 1, and it must be
        /// above zero. The material must expose a ScreenFracture pass. The label picks glass, a
        /// multi-cut count or a single cut with its angle.
        /// </summary>
        internal static string PreviewFracture(ScreenFractureSettings settings)
        {
            if (!TryGetShatterContext(out EffectManager manager, out Camera camera, out string error))
                return error;
            if (settings.Strength * Mathf.Clamp01(SettingPanel.VFXIntensity) <= 0f)
                return "当前预览或 VFX 强度为0；当前预览保持不变。";
            var assets = ConfigLoadSingleton<LoadAssets>.Current;
            Material material = assets.ScreenShatterSlashMaterial;
            if (!material || !material.shader || !material.shader.isSupported ||
                material.FindPass("ScreenFracture") < 0)
                return "刀光/玻璃 Shader 不可用；当前预览保持不变。";
            string label = settings.Glass ? "玻璃碎屏" : settings.CutCount > 1 ?
                $"{settings.CutCount}刀斩碎" : $"单刀 {settings.Angle:0.##}°";
            // The factory runs later, after the console closes, so it checks the manager again;
            // returning null cancels the preview with a warning.
            return PrepareShatter(camera, () =>
            {
                if (!manager || !manager.isActiveAndEnabled) return null;
                return manager.PlayScreenFracture(settings);
            }, label);
        }

        internal static string PreviewLegacy(float peak, float rise, float fall, float fallSpeed)
        {
            if (!TryGetShatterContext(out EffectManager manager, out Camera camera, out string error))
                return error;
            // A non-finite peak falls back to 1 through ScreenFractureSettings.Finite before it is
            // scaled by VFX intensity.
            if (ScreenFractureSettings.Finite(peak, 1f) * Mathf.Clamp01(SettingPanel.VFXIntensity) <= 0f)
                return "当前预览或 VFX 强度为0；当前预览保持不变。";
            return PrepareShatter(camera, () =>
            {
                if (!manager || !manager.isActiveAndEnabled) return null;
                return manager.ShatterScreen(peak, rise, fall, fallSpeed);
            }, "旧版碎屏对比");
        }

        /// <summary>
        /// Uses the transition Blit feature as the render layer. Strength is scaled by VFX
        /// intensity, so 0.8 at intensity 0.5 previews at 0.4. If Begin throws, Stop destroys the
        /// added component.
        /// </summary>
        internal static string PreviewImpact(ScreenImpactPreviewLibrary.Entry entry, float duration,
            float strength)
        {
            if (!TryGetCamera(out Camera camera, out string error)) return error;
            if (entry == null || !entry.IsUsable ||
                !FullscreenEffectPreview.AreParametersValid(0, duration, strength))
                return "V2 预览材质不可用，或秒数/强度超出0.5~10秒、0~1。当前效果保持不变。";
            LoadAssets assets = ConfigLoadSingleton<LoadAssets>.Current;
            var feature = assets ? assets.TransitionFeature as Blit : null;
            if (!feature || feature.settings == null)
                return "全屏预览渲染层尚未就绪。";
            float previewStrength = strength * Mathf.Clamp01(SettingPanel.VFXIntensity);
            if (previewStrength <= 0f) return "预览或VFX强度为0，未开启预览。";
            var component = camera.gameObject.AddComponent<FullscreenEffectPreview>();
            try { component.BeginImpact(feature, camera, entry, duration, previewStrength); }
            catch (Exception exception)
            {
                component.Stop();
                return "未能准备 V2 预览：" + exception.Message;
            }
            return CompletePreparation($"已准备「{entry.Label}」，自动关闭控制台后播放；预览配置中的材质可在 Inspector 实时调整，stop 清理本次效果与震屏。");
        }

        /// <summary>
        /// -1 for duration or radius selects the configured value; any other value must fall within
        /// range. Without world, x and y are an offset from the player; the origin's z is 0 in
        /// world mode and the player's z otherwise. For example, x=2, y=0 puts the centre two units
        /// right of the player.
        /// </summary>
        internal static string PreviewShockwave(ShockwavePreviewStyle style, float x, float y, bool world,
            float duration, float radius, float strength)
        {
            if (!ShockwavePreviewSettings.IsFinite(x) || !ShockwavePreviewSettings.IsFinite(y) ||
                (duration != -1f &&
                    !ShockwavePreviewSettings.InRange(duration, 0.5f, 10f)) ||
                (radius != -1f &&
                    !ShockwavePreviewSettings.InRange(radius, 0.1f, 50f)) ||
                !ShockwavePreviewSettings.InRange(strength, 0f, 1f))
                return "位置须有限；时长0.5~10秒、半径0.1~50世界单位（-1使用配置），强度0~1。当前预览保持不变。";
            if (!TryGetCamera(out Camera camera, out string error)) return error;
            if (!world && !PersistentSingleton<Player>.Instance)
                return "玩家尚未就绪；或使用 world=true 指定世界坐标。";
            Vector3 origin = world ? new Vector3(x, y, 0f) :
                PersistentSingleton<Player>.Instance.transform.position + new Vector3(x, y, 0f);
            var library = Resources.Load<ScreenImpactPreviewLibrary>("Config/ScreenImpactPreviews");
            ShockwavePreviewSettings settings = library ? library.FindShockwave(style) : null;
            if (settings == null || !settings.IsValid)
                return "冲击波配置缺失、重复或参数无效；请检查 ScreenImpactPreviews 的 Shockwaves。";
            // The configured duration still passes through AreParametersValid inside
            // BeginShockwave; a value outside 0.5 to 10 throws there and comes back as the failure
            // message.
            float seconds = duration == -1f
                ? settings.Duration : duration;
            float effectiveRadius = radius == -1f
                ? settings.Radius : radius;
            float previewStrength = strength * Mathf.Clamp01(SettingPanel.VFXIntensity);
            if (!ShockwavePreviewSettings.InRange(previewStrength, 0f, 1f) ||
                previewStrength * settings.Strength <= 0f)
                return "预览或VFX强度为0或无效；当前预览保持不变。";
            // Projecting before the component is created avoids adding and destroying a component
            // for an origin behind the camera.
            if (!ShockwavePreviewSettings.TryProject(camera, origin, effectiveRadius,
                    out _, out _))
                return "爆心不在相机前方或位置无效；当前预览保持不变。";
            LoadAssets assets = ConfigLoadSingleton<LoadAssets>.Current;
            var feature = assets ? assets.TransitionFeature as Blit : null;
            var shader = Resources.Load<Shader>("ShockwavePreview");
            if (!feature || feature.settings == null || !shader || !shader.isSupported)
                return "冲击波渲染层或 Shader 尚未就绪。";
            var component = camera.gameObject.AddComponent<FullscreenEffectPreview>();
            try { component.BeginShockwave(feature, camera, shader, settings, origin, seconds, effectiveRadius, previewStrength); }
            catch (Exception exception) { component.Stop(); return "未能准备冲击波：" + exception.Message; }
            return CompletePreparation($"已准备「{settings.Label}」，爆心({origin.x:0.##}, {origin.y:0.##})，半径{effectiveRadius:0.##}，{seconds:0.##}秒；自动关闭控制台，pob-screen-fx stop 可停止。");
        }

        /// <summary>
        /// Shared by the fracture and legacy paths; a failed BeginShatter destroys the component it
        /// just added.
        /// </summary>
        static string PrepareShatter(Camera camera, Func<Sequence> play, string label)
        {
            var component = camera.gameObject.AddComponent<FullscreenEffectPreview>();
            try { component.BeginShatter(camera, play); }
            catch (Exception exception) { component.Stop(); return "未能准备碎屏预览：" + exception.Message; }
            return CompletePreparation($"已准备「{label}」，自动关闭控制台后播放；pob-screen-fx stop 只取消预览。");
        }

        /// <summary>
        /// The error text is updated before each check, so whichever check fails returns its
        /// matching message. The CameraManager's main camera is preferred over Camera.main.
        /// </summary>
        internal static bool TryGetCamera(out Camera camera, out string error)
        {
            camera = null;
            error = "请在 Play 模式通过游戏内 ~ 控制台预览。";
            if (!Application.isPlaying) return false;
            error = "正在播放正式过场、大招或碎屏效果，请结束后再预览。";
            if (FullscreenEffectPreview.IsProductionEffectPlaying) return false;
            camera = PersistentSingleton<CameraManager>.Instance
                ? PersistentSingleton<CameraManager>.Instance.MainCamera : Camera.main;
            error = "主相机尚未就绪，请进入房间后重试。";
            return camera && camera.isActiveAndEnabled;
        }

        /// <summary>
        /// Also requires the screen shatter Blit feature to be present with settings, though only
        /// the manager and camera are returned.
        /// </summary>
        static bool TryGetShatterContext(out EffectManager manager, out Camera camera, out string error)
        {
            manager = null;
            if (!TryGetCamera(out camera, out error)) return false;
            manager = PersistentSingleton<EffectManager>.Instance;
            var assets = ConfigLoadSingleton<LoadAssets>.Current;
            var feature = assets ? assets.ScreenShatterFeature as Blit : null;
            error = "碎屏服务尚未就绪，请进入房间后重试。";
            return manager && manager.isActiveAndEnabled && feature && feature.settings != null;
        }
    }
}
