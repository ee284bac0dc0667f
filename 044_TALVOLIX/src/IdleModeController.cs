/*
 * Runs an idle or wallpaper mode with a four-state lifecycle, and keeps the chosen theme index in
 * global save data. Enter binds a reward slot and starts EnterAsync. That coroutine fades, backs
 * up quality and vision, suspends combat, blanks every camera's culling mask, plays music, loads a
 * background and may attach as wallpaper. Exit cancels the running work, and ExitAsync undoes
 * these steps and returns the state to Idle. SafeEmergencyDetach is the synchronous rollback used
 * on errors, quit or destroy. A shared cancellation source and a swap generation counter let newer
 * calls make older in-flight awaits give up.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using PixelCrushers;
using DALROVO;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting.APIUpdating;
using TALVOLIX.Wallpaper;

namespace TALVOLIX
{
    /// <summary>
    /// 挂机壁纸模式总控制器
    /// 管理多主题切换与进入、退出挂机的生命周期
    /// </summary>
    [MovedFrom(true, sourceAssembly: "POB.Runtime")]
    public sealed class IdleModeController : MonoSingleton<TALVOLIX.IdleModeController>
    {
        /// <summary>
        /// Enter proceeds only from Idle. Entering and Exiting mark async work in flight, and
        /// Active is set only after EnterAsync finishes, including the optional wallpaper attach.
        /// </summary>
        public enum LifecycleState
        {
            Idle,
            Entering,
            Active,
            Exiting,
        }

        // --- 运行时状态 ---
        private int _themeIndex;
        /// <summary>
        /// Global save key for the theme index. It is read once in EnsureProfileInitialized and
        /// written on every successful SelectTheme.
        /// </summary>
        private const string SaveKey_ThemeIndex = "IdleMode_ThemeIndex";
        /// <summary>
        /// Stays false while no profile is available, so the saved index load is retried on each
        /// later access until a profile exists.
        /// </summary>
        private bool _profileInitialized;
        /// <summary>
        /// Quality settings captured at the start of EnterAsync and passed to profile.Revert on
        /// exit or rollback.
        /// </summary>
        private QualityBackup _backup;
        /// <summary>
        /// Main light and room volume state captured on enter and restored on exit or rollback.
        /// </summary>
        private RoomVisionBackup _visionBackup;
        private LifecycleState _state;
        /// <summary>
        /// Replaced by both Enter and Exit, which cancels whatever Enter, Exit or hot swap held the
        /// previous token. SafeEmergencyDetach sets it to null.
        /// </summary>
        private System.Threading.CancellationTokenSource _lifecycleCts;
        /// <summary>
        /// Read fresh on every access and may be missing, which is why callers test it with Unity's
        /// bool conversion.
        /// </summary>
        private IdleProfile profile => ConfigInitSingleton<IdleProfile>.Current;

        protected override void Awake()
        {
            base.Awake();
        }

        /// <summary>
        /// One duration and ease are shared by every fade: enter, exit and theme swap.
        /// </summary>
        [HeaderAttribute("切换主题过场")]
        [SerializeField] private float _themeFadeDuration = 0.3f;
        [SerializeField] private Ease _themeFadeEase = Ease.InOutSine;


        // --- 状态保存 ---
        private readonly List<Camera> _disabledCameras = new List<Camera>();
        /// <summary>
        /// Each suspended camera's culling mask from before SuspendWorld(true), keyed by camera so
        /// the restore can look it up.
        /// </summary>
        private readonly Dictionary<Camera, int> _oldMasks = new Dictionary<Camera, int>();
        /// <summary>
        /// The spawned background. It must be destroyed before its prefab is released through
        /// Loader.
        /// </summary>
        private UnityEngine.GameObject _backgroundInstance;
        private UnityEngine.GameObject _loadedBackgroundPrefab;
        /// <summary>
        /// Incremented by each hot swap. An await that resumes to a different value knows a newer
        /// swap started. Example: swap A takes 1, swap B starts during A's fade and takes 2, so A
        /// sees 1 != 2 and backs off.
        /// </summary>
        private int _swapGeneration;

        /// <summary>
        /// Falls back to a shared empty list when no profile exists, so callers can test Count
        /// without null checks.
        /// </summary>
        private List<IdleTheme> themes
        {
            get
            {
                if (!profile) return EmptyThemes;
                return profile.themes;
            }
        }

        /// <summary>
        /// Static and settable, so the background loading and release strategy can be swapped. The
        /// default loads through Addressables.
        /// </summary>
        public static IIdleBackgroundLoader Loader { get; set; } = new AddressablesIdleBackgroundLoader();

        /// <summary>
        /// Returns null for an empty list. Otherwise the index has already been clamped at load or
        /// selection.
        /// </summary>
        public IdleTheme CurrentTheme
        {
            get
            {
                EnsureProfileInitialized();
                if (themes.Count <= 0) return null;
                return themes[_themeIndex];
            }
        }

        public IReadOnlyList<IdleTheme> Themes
        {
            get
            {
                EnsureProfileInitialized();
                return themes;
            }
        }

        public int ThemeIndex => _themeIndex;
        public LifecycleState State => _state;

        /// <summary>
        /// True in Entering, Active and Exiting, while IsActive is true only in Active. Update and
        /// hot swapping key off this broader flag.
        /// </summary>
        private bool _active => _state != LifecycleState.Idle;
        public bool IsActive => _state == LifecycleState.Active;

        /// <summary>
        /// Loads the saved theme index before base initialization completes.
        /// </summary>
        public override async UniTask InitAsync()
        {
            EnsureProfileInitialized();
            await base.InitAsync();
        }

        /// <summary>
        /// Claims the tray exit callback while enabled. OnDisable clears it only if it still points
        /// here, so a handler set elsewhere is not removed.
        /// </summary>
        private void OnEnable()
        {
            WallpaperManager.TrayExitRequestHandler = HandleWallpaperTrayExitRequested;
        }

        private void OnDisable()
        {
            if (WallpaperManager.TrayExitRequestHandler == HandleWallpaperTrayExitRequested)
                WallpaperManager.TrayExitRequestHandler = null;
        }

        private void EnsureProfileInitialized()
        {
            if (_profileInitialized || !profile) return;

            // Uses the current index as the default when nothing is saved. Example: saved 5 with 3
            // themes clamps to 2; with no themes, Max(0, -1) gives 0.
            _themeIndex = Mathf.Clamp(ES3Compat.LoadGlobal(SaveKey_ThemeIndex, _themeIndex), 0, Mathf.Max(0, themes.Count - 1));
            _profileInitialized = true;
        }

        public void SelectTheme(int index)
        {
            EnsureProfileInitialized();
            // With no themes nothing is saved or swapped.
            if (themes.Count == 0) return;
            _themeIndex = Mathf.Clamp(index, 0, themes.Count - 1);
            ES3Compat.SaveGlobal(SaveKey_ThemeIndex, _themeIndex);
            // Outside idle mode only the choice is stored. During Entering, Active or Exiting the
            // new theme is applied live.
            if (!_active) return;
            HotSwapTheme();
        }

        public void CycleTheme()
        {
            // Zero or one theme leaves nothing to cycle. Example: index 2 of 3 gives (2+1)%3 = 0.
            if (themes.Count <= 1) return;
            SelectTheme((_themeIndex + 1) % themes.Count);
        }

        private void HotSwapTheme()
        {
            // Fire-and-forget. Cancellation and errors are caught inside the coroutine.
            HotSwapBackgroundAsync().Forget();
        }

        private async UniTaskVoid HotSwapBackgroundAsync()
        {
            // The generation is taken before any await. With no lifecycle source the default token
            // never cancels.
            int gen = ++_swapGeneration;
            var ct = _lifecycleCts?.Token ?? default;
            try
            {
                await FadeScreen(true, _themeFadeDuration, ct);
                // If a newer swap or a cancel arrived during the opening fade, this reapplies the
                // current theme's vision and starts the closing fade without awaiting it. The
                // background is left alone here.
                if (gen != _swapGeneration || ct.IsCancellationRequested)
                {
                    ApplyIdleVision();
                    FadeScreen(false, _themeFadeDuration, ct).Forget();
                    return;
                }

                // The old background goes before the formula profile, vision and music move to the
                // new theme, and only then does the new background load.
                CleanupBackground();
                IdleFormula.Profile = CurrentTheme;
                ApplyIdleVision();
                PlayIdleMusic();
                await LoadBackgroundAsync(ct);
                // If superseded during the load, only the latest swap clears the background, so a
                // newer swap's work is not destroyed.
                if (gen != _swapGeneration || ct.IsCancellationRequested)
                {
                    if (gen == _swapGeneration) CleanupBackground();
                    ApplyIdleVision();
                    return;
                }

                await FadeScreen(false, _themeFadeDuration, ct);
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] HotSwap failed: {ex}");
            }
        }

        private async UniTask FadeScreen(bool fadeIn, float duration,
            System.Threading.CancellationToken ct = default)
        {
            // fadeIn true turns the transition feature on and drives TransitionSlider from 1 to 0.
            // False drives it from 0 to 1 and turns the feature off when the tween completes.
            var feature = LoadAssets.Current.TransitionFeature;
            float from = fadeIn ? 1f : 0f;
            float to = fadeIn ? 0f : 1f;
            if (fadeIn) feature.SetActive(true);

            // SetUpdate(true) runs the tween on unscaled time. Cancelling ct ends the await with
            // OperationCanceledException, but the tween itself is not killed by this code.
            await DOTween.To(() => from, v => Shader.SetGlobalFloat(ShaderID.TransitionSlider, v), to, duration)
                .SetEase(_themeFadeEase).SetUpdate(true)
                .OnComplete(() => { if (!fadeIn) feature.SetActive(false); })
                .AsyncWaitForCompletion()
                .AsUniTask()
                .AttachExternalCancellation(ct);
        }

        /// <summary>
        /// 进入挂机
        /// </summary>
        public void Enter(bool asWallpaper)
        {
            // A theme is required before the state check, so Enter with no themes only logs a
            // warning.
            EnsureProfileInitialized();
            if (CurrentTheme == null)
            {
                Debug.LogWarning("[IdleMode] Enter aborted: CurrentTheme is null");
                return;
            }

            if (_state != LifecycleState.Idle)
            {
                Debug.LogWarning($"[IdleMode] Enter ignored: state is {_state}");
                return;
            }

            // The state is set synchronously, so a second Enter in the same frame is ignored.
            _state = LifecycleState.Entering;

            _lifecycleCts?.Cancel();
            _lifecycleCts?.Dispose();
            _lifecycleCts = new System.Threading.CancellationTokenSource();

            // The session clock, profile and reset happen before any await, so reward timing
            // starts at the call rather than after the fade.
            IdleFormula.EnterTime = IdleFormula.Clock.UtcNow;
            IdleFormula.Profile = CurrentTheme;
            IdleFormula.ResetSession();
            BindRewardTargetForSession();
            EnterAsync(asWallpaper, _lifecycleCts.Token).Forget();
        }

        private static void BindRewardTargetForSession()
        {
            // Rewards go to the last used existing slot only if its resources load. Otherwise the
            // target is cleared for the session.
            if (SaveUtilities.TryResolveLastUsedExistingSlot(out int slot) &&
                SaveUtilities.TryLoadResourcesForSlot(slot, out var resources))
            {
                IdleFormula.BindRewardTarget(slot, resources);
                Debug.Log($"[IdleMode] Bound idle rewards to Slot {slot}");
                return;
            }

            IdleFormula.ClearRewardTarget();
            Debug.LogWarning("[IdleMode] No existing save slot found; idle rewards are disabled for this session");
        }

        private async UniTaskVoid EnterAsync(bool asWallpaper, System.Threading.CancellationToken ct)
        {
            try
            {
                await FadeScreen(true, _themeFadeDuration, ct);
                // Each await is followed by a cancel check, so an Exit during Entering stops the
                // remaining steps. The cancel catch below leaves restoration to ExitAsync.
                ct.ThrowIfCancellationRequested();

                // Backups are taken before combat, profile or cameras change, so Revert and
                // Restore receive the pre-idle values.
                _backup = QualityBackup.Capture();
                CaptureAndApplyVision();

                // Order of setup: player and room off, profile quality applied, cameras blanked,
                // then idle music.
                SuspendCombat();
                profile.Apply();
                SuspendWorld(true);
                PlayIdleMusic();

                await LoadBackgroundAsync(ct);
                ct.ThrowIfCancellationRequested();

                await FadeScreen(false, _themeFadeDuration, ct);
                ct.ThrowIfCancellationRequested();

                // 应用壁纸，失败时回滚
                if (asWallpaper && !WallpaperManager.Attach())
                {
                    Debug.LogError("[IdleMode] Wallpaper attach failed, rolling back idle mode");
                    SafeEmergencyDetach();
                    DALROVO.POBUtilities.LocalizationUtilities
                        .ShowAlertFromUITable("IdleMode_WallpaperAttachFailed");
                    return;
                }

                _state = LifecycleState.Active;
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] EnterAsync failed: {ex}");
                // Any other failure also gets the full rollback, which resets the state to Idle.
                SafeEmergencyDetach();
            }
        }

        /// <summary>
        /// 退出桌面挂机恢复现场
        /// </summary>
        public void Exit()
        {
            // Exit is accepted in Entering and Active, and cancels any entering or swap work still
            // awaiting.
            if (_state == LifecycleState.Idle || _state == LifecycleState.Exiting)
            {
                Debug.Log($"[IdleMode] Exit ignored: state is {_state}");
                return;
            }

            _lifecycleCts?.Cancel();
            _lifecycleCts?.Dispose();
            _lifecycleCts = new System.Threading.CancellationTokenSource();
            _state = LifecycleState.Exiting;
            Debug.Log("[IdleMode] Exit requested: state changed to Exiting");
            ExitAsync(_lifecycleCts.Token).Forget();
        }

        /// <summary>
        /// Returns whether the tray request was handled. It is false when there is nothing to exit.
        /// </summary>
        private bool HandleWallpaperTrayExitRequested()
        {
            Debug.Log($"[IdleMode] Wallpaper tray exit requested state={_state}");
            if (_state == LifecycleState.Idle || _state == LifecycleState.Exiting)
                return false;

            Exit();
            return true;
        }

        private async UniTaskVoid ExitAsync(System.Threading.CancellationToken ct)
        {
            try
            {
                Debug.Log("[IdleMode] ExitAsync begin");
                // Teardown mirrors EnterAsync in reverse: panels closed, wallpaper detached,
                // background removed, cameras restored, weather cleared, then vision and quality
                // restored.
                await FadeScreen(true, _themeFadeDuration, ct);
                PanelManager.Instance.CloseAllPanel();

                Debug.Log($"[IdleMode] ExitAsync detaching wallpaper attached={WallpaperManager.IsAttached}");
                WallpaperManager.Detach();
                Debug.Log($"[IdleMode] ExitAsync wallpaper detach returned attached={WallpaperManager.IsAttached}");

                CleanupBackground();
                SuspendWorld(false);
                PersistentSingleton<EffectManager>.Instance?.ClearWeatherInstances();
                _visionBackup.Restore();
                profile.Revert(_backup);

                await UniTask.Yield();
                PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.StartPanel);
                await FadeScreen(false, _themeFadeDuration, ct);
                Debug.Log("[IdleMode] ExitAsync completed");
            }
            catch (System.OperationCanceledException)
            {
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] ExitAsync failed: {ex}");
                SafeEmergencyDetach();
            }
            finally
            {
                // Runs on success, cancel or error, so every ExitAsync path ends in Idle with no
                // reward target.
                IdleFormula.ClearRewardTarget();
                _state = LifecycleState.Idle;
            }
        }

        private void SuspendCombat()
        {
            // Either singleton may be absent, in which case that step is skipped.
            var player = Player.Instance;
            var sceneManager = POBSceneManager.Instance;
            if (player != null) player.SetPlayerActive(false, false);
            if (sceneManager != null) sceneManager.DespawnCurrentRoom();
        }

        /// <summary>
        /// Each restoration step has its own try, so one failure does not skip the later steps. It
        /// always ends in Idle with the cancellation source disposed and cleared.
        /// </summary>
        private void SafeEmergencyDetach()
        {
            try
            {
                if (WallpaperManager.IsAttached)
                    WallpaperManager.Detach();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] Emergency wallpaper detach failed: {ex}");
            }

            try
            {
                CleanupBackground();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] Emergency cleanup background failed: {ex}");
            }

            try
            {
                SuspendWorld(false);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] Emergency resume world failed: {ex}");
            }

            try
            {
                PersistentSingleton<EffectManager>.Instance?.ClearWeatherInstances();
                _visionBackup.Restore();
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] Emergency vision restore failed: {ex}");
            }

            try
            {
                profile?.Revert(_backup);
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[IdleMode] Emergency profile revert failed: {ex}");
            }

            try
            {
                // Errors while cancelling or disposing are ignored, so the state reset below still
                // runs.
                _lifecycleCts?.Cancel();
                _lifecycleCts?.Dispose();
                _lifecycleCts = null;
            }
            catch { }

            _state = LifecycleState.Idle;
            IdleFormula.ClearRewardTarget();
        }

        private void OnApplicationQuit()
        {
            // Quit while not Idle runs the synchronous rollback rather than the fading exit.
            if (_active) SafeEmergencyDetach();
        }

        private void OnDestroy()
        {
            if (_active) SafeEmergencyDetach();
        }

        private void Update()
        {
            if (!_active) return;
            // Ticks every frame in Entering, Active and Exiting, granting rewards and servicing
            // the wallpaper.
            IdleFormula.TickAndGrant();
            WallpaperManager.Tick();
        }

        private void SuspendWorld(bool suspend)
        {
            if (suspend)
            {
                // Suspend blanks each camera from Camera.allCameras by setting its culling mask to
                // 0, remembering the old mask. The enabled flag is not touched here.
                _disabledCameras.Clear();
                _oldMasks.Clear();
                foreach (var cam in Camera.allCameras)
                {
                    if (cam == null) continue;
                    _disabledCameras.Add(cam);
                    _oldMasks[cam] = cam.cullingMask;
                    cam.cullingMask = 0;
                }
            }
            else
            {
                // Restore puts back the saved masks and sets enabled true, skipping cameras
                // destroyed meanwhile via Unity's bool check.
                foreach (var cam in _disabledCameras)
                {
                    if (cam && _oldMasks.TryGetValue(cam, out var oldMask))
                        cam.cullingMask = oldMask;
                    if (cam) cam.enabled = true;
                }
                _disabledCameras.Clear();
                _oldMasks.Clear();
            }

            // Listeners get the same flag both ways: true on suspend, false on resume or rollback.
            IdleSuspendEvent.Trigger(suspend);
        }

        private void CaptureAndApplyVision()
        {
            var effectManager = PersistentSingleton<EffectManager>.Instance;
            // Requires the EffectManager instance. The backup is retaken on every Enter.
            _visionBackup = RoomVisionBackup.Capture(effectManager.MainLight, effectManager.RoomVolume);
            ApplyIdleVision();
        }

        private void ApplyIdleVision()
        {
            var theme = CurrentTheme;
            // With no theme, the room vision is left as it is.
            if (theme == null) return;

            var effectManager = PersistentSingleton<EffectManager>.Instance;
            effectManager.SetRoomVision(theme.visionConfig);
        }

        private void PlayIdleMusic()
        {
            var theme = CurrentTheme;
            // A theme without music keeps whatever music is already playing.
            if (theme?.music == null) return;
            PersistentSingleton<AudioManager>.Instance.PlayMusic(theme.music).Forget();
        }

        /// <summary>
        /// Destroys the instance before releasing its prefab. A failed release is logged and the
        /// reference is still cleared, so it is not released again.
        /// </summary>
        private void CleanupBackground()
        {
            if (_backgroundInstance != null)
            {
                Destroy(_backgroundInstance);
                _backgroundInstance = null;
            }
            if (_loadedBackgroundPrefab != null)
            {
                try { Loader.ReleasePrefab(_loadedBackgroundPrefab); }
                catch (System.Exception ex)
                { Debug.LogWarning("[IdleMode] Release background handle failed: " + ex.Message); }
                _loadedBackgroundPrefab = null;
            }
        }

        private async UniTask LoadBackgroundAsync(System.Threading.CancellationToken ct = default)
        {
            var theme = CurrentTheme;
            if (theme == null) return;

            try
            {
                // Captured before awaiting, so a swap started during the load is detected
                // afterwards.
                int gen = _swapGeneration;
                var prefab = await Loader.LoadBackgroundPrefabAsync(theme, ct);
                // A null prefab means there is nothing to spawn, and no state changes.
                if (prefab == null) return;
                // Exit or a newer swap may run while the load is awaited. The prefab is released
                // here instead of instantiated, so no background outlives the session.
                if (ct.IsCancellationRequested || !_active || gen != _swapGeneration)
                {
                    Loader.ReleasePrefab(prefab);
                    return;
                }
                _loadedBackgroundPrefab = prefab;
                _backgroundInstance = Object.Instantiate(_loadedBackgroundPrefab);
                _backgroundInstance.transform.position = theme.backgroundOffset;
            }
            catch (System.OperationCanceledException)
            {
                // On a cancelled load, only a prefab still held in the field is released.
                if (_loadedBackgroundPrefab != null)
                {
                    Loader.ReleasePrefab(_loadedBackgroundPrefab);
                    _loadedBackgroundPrefab = null;
                }
            }
            catch (System.Exception e)
            { Debug.LogError("[IdleMode] Background load error: " + e.Message); }
        }

        /// <summary>
        /// A shared empty list returned when no profile exists. Nothing in this class adds to it.
        /// </summary>
        private static readonly List<IdleTheme> EmptyThemes = new List<IdleTheme>();

        /// <summary>
        /// Static event raised by SuspendWorld, letting other systems react to the world being
        /// suspended or resumed.
        /// </summary>
        public static class IdleSuspendEvent
        {
            public static event System.Action<bool> OnChange;

            public static void Trigger(bool suspend)
            {
                OnChange?.Invoke(suspend);
            }
        }
    }
}
