/*
 * Drives combat feedback, room lighting and full-screen effects from one persistent singleton.
 * Feedback players, camera shake and gamepad rumble respond to damage, break, parry and charge
 * events. Per-room fog, ambient light, the main light, post-processing and weather are applied
 * from room settings, and the screen shatter, fracture, shockwave and Voronoi effects are tweened
 * through global shader properties and renderer features. Camera shakes pass through shared static
 * state (an active-shake list, the last shake time, a priority window and the last fallback
 * impulse) that decides whether each request plays, stacks or replaces others. Start must finish
 * Init before any shake runs, because Init captures the impulse source and its default signal and
 * decay curve.
 */
using Cinemachine;
using DG.Tweening;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using DALROVO.POBUtilities;
using Cysharp.Threading.Tasks;
using TelnoLio.Haptics;

namespace DALROVO
{
    /// <summary>
    /// Combat effects, screen-shake, haptics and VFX.
    /// </summary>
    [Manageable]
    public partial class EffectManager : PersistentSingleton<EffectManager>
    {
        /// <summary>
        /// Feedback players set in the inspector. Init applies its play settings only to MMF_Player
        /// components found under this object.
        /// </summary>
        [SerializeField] MMF_Player playerDamagedFeedBacks;
        [SerializeField] MMF_Player playerHealFeedBacks;
        [SerializeField] MMF_Player playerDeathFeedBacks;
        [SerializeField] MMF_Player enemyDamagedFeedBacks;
        [SerializeField] MMF_Player weakFeedBacks;
        [SerializeField] MMF_Player purchaseDeniedFB;
        [SerializeField] MMF_Player dodgeFeedBacks;
        [SerializeField] MMF_Player counterAttackFeedBacks;
        [SerializeField] MMF_Player parryFeedBacks;
        [SerializeField] MMF_Player chargeFeedBacks;
        [SerializeField] MMF_Player accurateChargeFeedBacks;
        /// <summary>
        /// Init uses this volume only to find the MMShaker components beneath it and set their
        /// channel.
        /// </summary>
        [SerializeField] Volume genericVolume;
        /// <summary>
        /// SetRoomVision replaces this volume's profile when a room supplies one.
        /// </summary>
        [SerializeField] Volume roomVolume;
        [SerializeField] Light mainLight;
        /// <summary>
        /// Read by Ult and EnterUltState. A class with no entry plays no feedback player here.
        /// </summary>
        [SerializeField] Dictionary<PlayerClassType,MMF_Player> ultFeedBacks = new Dictionary<PlayerClassType, MMF_Player>();
        [SerializeField] Dictionary<PlayerClassType,MMF_Player> ultStartFeedBacks = new Dictionary<PlayerClassType, MMF_Player>();
        /// <summary>
        /// Cached property ID for the skybox material's rotation, which RotateSkybox tweens.
        /// </summary>
        static readonly int Rotation = Shader.PropertyToID("_Rotation");
        /// <summary>
        /// Guard for ShockWave: a new request is dropped while this is true, and the sequence's
        /// OnComplete clears it, so only one shockwave runs at a time.
        /// </summary>
        static bool isShockWavePlaying;
        /// <summary>
        /// Time.time of the last camera shake that played, compared against the configured
        /// cooldown.
        /// </summary>
        static float lastShakeTime = float.NegativeInfinity;
        /// <summary>
        /// End time of the latest non-fallback shake's sustain plus decay. Fallback shakes are
        /// refused until it passes.
        /// </summary>
        static float priorityShakeEndTime = float.NegativeInfinity;
        /// <summary>
        /// Impulse events started here, each with the amplitude it started at. Expired ones are
        /// pruned before each decision.
        /// </summary>
        static readonly List<ActiveCameraShake> activeCameraShakes = new List<ActiveCameraShake>();
        /// <summary>
        /// The arbiter decides whether a new rumble request is accepted over the current one. The
        /// output drives the motors and logs its warnings through Debug.LogWarning.
        /// </summary>
        static readonly HapticArbiter hapticArbiter = new HapticArbiter();
        static readonly GamepadHapticOutput gamepadHapticOutput = new GamepadHapticOutput(static message => Debug.LogWarning(message));
        static Camera mainCam;
        static CinemachineImpulseSource impulseSource;
        /// <summary>
        /// Defaults taken from the impulse source in Init. ApplyCameraShakeTuning overwrites the
        /// shared definition on every shake, so configs without their own signal or curve fall back
        /// to these.
        /// </summary>
        static SignalSourceAsset defaultImpulseSignal;
        static AnimationCurve defaultImpulseDecayCurve;
        /// <summary>
        /// Sequence of the screen shatter or fracture that is playing. It is cleared whenever the
        /// effect is released.
        /// </summary>
        Sequence shatterSequence;
        /// <summary>
        /// One-time flags, so each shader-support warning is logged at most once per instance.
        /// </summary>
        bool _shatterFallbackToLegacyLogged;
        bool _shatterAllUnsupportedLogged;
        /// <summary>
        /// Blit material captured on first need when no legacy shatter material is assigned.
        /// </summary>
        Material _runtimeFallbackLegacyMaterial;
        /// <summary>
        /// Holds the blit setup for the running screen effect. ReleaseScreenEffect disposes it.
        /// </summary>
        ScreenShatterRenderLease _screenShatterLease;
        Tween skyboxTween;
        /// <summary>
        /// Whether the last shake that played was a fallback. Within the cooldown, a non-fallback
        /// shake may still interrupt a fallback one.
        /// </summary>
        static bool lastShakeWasFallback = false;
        /// <summary>
        /// Impulse of the latest fallback shake, which CancelActiveFallbackShake and ShakeOwned
        /// use.
        /// </summary>
        static CinemachineImpulseManager.ImpulseEvent lastFallbackImpulseEvent;
        /// <summary>
        /// The pump flag stops a second rumble loop from starting. The generation counter lets
        /// older loops detect that they are outdated and exit.
        /// </summary>
        static bool hapticPumpRunning;
        static int hapticPumpGeneration;
        /// <summary>
        /// Spawned weather objects, kept so ClearWeatherInstances can return them to the pool.
        /// </summary>
        readonly List<GameObject> _currentWeatherInstances = new List<GameObject>();
        /// <summary>
        /// Eight cut-line vectors that ScreenFractureSettings.Apply fills for the fracture pass.
        /// </summary>
        readonly Vector4[] _screenCutLines = new Vector4[8];
        public Volume RoomVolume => roomVolume;
        public Light MainLight => mainLight;
        /// <summary>
        /// Static accessors for the effect config and the loaded assets. Every static method here
        /// reads through them.
        /// </summary>
        static EffectsConfig config => ConfigInitSingleton<EffectsConfig>.Current;
        static LoadAssets loadAssets => ConfigLoadSingleton<LoadAssets>.Current;
        /// <summary>
        /// Waits for gameplay config data before Init, because Init and every later effect read
        /// config. Then it subscribes to break events and to the damage-feedback setting, and
        /// applies the current setting once.
        /// </summary>
        async UniTaskVoid Start()
        {
            await POBAssets.EnsureGameplayConfigDataReadyAsync();
            Init();
            BreakEvent.Register(HandleBreakFeedBacks);
            SettingPanel.OnDamageFeedbackChange += UpdateFeedbackIntensity;
            UpdateFeedbackIntensity(SettingPanel.DamageFeedbackIntensity);
        }
        /// <summary>
        /// The device-change subscription is paired with OnDisable. StopHaptics clears any rumble
        /// left from before.
        /// </summary>
        void OnEnable()
        {
            InputSystem.onDeviceChange += HandleHapticDeviceChange;
            StopHaptics();
        }
        /// <summary>
        /// Removes the subscriptions made in Start. The device-change handler is removed in
        /// OnDisable.
        /// </summary>
        void OnDestroy()
        {
            StopHaptics();
            StopScreenEffects();
            BreakEvent.Unregister(HandleBreakFeedBacks);
            SettingPanel.OnDamageFeedbackChange -= UpdateFeedbackIntensity;
        }
        void OnDisable()
        {
            InputSystem.onDeviceChange -= HandleHapticDeviceChange;
            StopHaptics();
            StopScreenEffects();
        }
        /// <summary>
        /// Pausing, any focus change or quitting silences rumble, so motors never keep running
        /// while the game is not in front.
        /// </summary>
        void OnApplicationPause(bool pause)
        {
            StopHaptics();
        }
        void OnApplicationFocus(bool focus)
        {
            StopHaptics();
        }
        void OnApplicationQuit()
        {
            StopHaptics();
        }
        /// <summary>
        /// Sets up shakers, the impulse source and feedback players. It runs once, from Start,
        /// after config is ready.
        /// </summary>
        void Init()
        {
            var shakers = genericVolume.GetComponentsInChildren<MMShaker>();
            foreach (var shaker in shakers)
            {
                shaker.Channel = config.MMShakerChannel;
            }
            impulseSource = GetComponentInChildren<CinemachineImpulseSource>();
            if (impulseSource)
            {
                // The decay curve is rebuilt from the original's keys and wrap modes, so the
                // stored default is a separate curve object.
                defaultImpulseSignal = impulseSource.m_ImpulseDefinition.m_RawSignal;
                defaultImpulseDecayCurve = CopyAnimationCurve(impulseSource.m_ImpulseDefinition.m_TimeEnvelope.m_DecayShape);
            }
            var mmf_Players = GetComponentsInChildren<MMF_Player>();
            foreach (var mmf_Player in mmf_Players)
            {
                // Every child feedback player is made playable but will not restart while already
                // playing, and it is force-stopped when disabled.
                mmf_Player.CanPlay = true;
                mmf_Player.CanPlayWhileAlreadyPlaying = false;
                mmf_Player.PerformanceMode = true;
                mmf_Player.ForceStopFeedbacksOnDisable = true;
            }
        }
        /// <summary>
        /// Only the player-damage and enemy-damage players follow the setting. Under the Gentle
        /// impact level the value is scaled by the profile's Flash factor, so a slider of 1 with
        /// Flash 0.5 gives 0.5.
        /// </summary>
        void UpdateFeedbackIntensity(float intensity)
        {
            if (CombatImpactProfile.EffectiveLevel == CombatImpactLevel.Gentle)
                intensity *= CombatImpactProfile.Current.Flash;
            playerDamagedFeedBacks.FeedbacksIntensity = intensity;
            enemyDamagedFeedBacks.FeedbacksIntensity = intensity;
        }

        /// <summary>
        /// Freezes frames for the given duration and shows the UI alert for the key.
        /// </summary>
        public void FinishEffect(float duration, float delay = 0, string key = null, float alertDuration = 2f)
        {
            MMTimeManager.Instance.OnMMFreezeFrameEvent(duration);
            POBAlert.ShowUITable(key, alertDuration);
        }

        /// <summary>
        /// Clears the previous weather, then picks one entry at random from the given config, or
        /// from the default config when none is given. Random.Range with ints excludes the upper
        /// bound, so the index runs from 0 to Length-1. Each block below runs only when its
        /// settings are present, so a missing part keeps the previous room's values.
        /// </summary>
        public void SetRoomVision(RoomVisionConfig visionConfig)
        {
            ClearWeatherInstances();
            var selectedVisionConfig = visionConfig ? visionConfig : config.DefaultConfig;
            var index = Random.Range(0, selectedVisionConfig.RoomVisionSettings.Length);
            var roomVisionSettings = selectedVisionConfig.RoomVisionSettings[index];
            if (roomVisionSettings.RenderSettings != null)
            {
                var renderSettings = roomVisionSettings.RenderSettings;
                RenderSettings.fog = renderSettings.UseFog;
                RenderSettings.ambientMode = renderSettings.AmbientMode;
                RenderSettings.ambientLight = renderSettings.AmbientColor;
                RenderSettings.ambientSkyColor = renderSettings.AmbientColor;
                RenderSettings.ambientEquatorColor = renderSettings.EquatorColor;
                RenderSettings.ambientGroundColor = renderSettings.GroundColor;
                RenderSettings.skybox = renderSettings.SkyboxMaterial;
                RenderSettings.ambientIntensity = renderSettings.SkyboxIntensityMultiplier;
                RenderSettings.subtractiveShadowColor = renderSettings.RealTimeShadowColor;
                RenderSettings.fogColor = renderSettings.FogColor;
                RenderSettings.fogMode = renderSettings.FogMode;
                RenderSettings.fogStartDistance = renderSettings.FogStart;
                RenderSettings.fogEndDistance = renderSettings.FogEnd;
                // Recomputes the ambient lighting after the skybox and ambient colours change.
                DynamicGI.UpdateEnvironment();
            }
            if (mainLight != null&&roomVisionSettings.LightSettings!=null)
            {
                var lightSettings = roomVisionSettings.LightSettings;
                mainLight.color = lightSettings.LightColor;
                mainLight.intensity = lightSettings.LightIntensity;
                // LightDirection is read as Euler angles in degrees.
                mainLight.transform.rotation = Quaternion.Euler(lightSettings.LightDirection); 
            }
            if (roomVisionSettings.PostProcessingProfiles != null)
            {
                roomVolume.profile = roomVisionSettings.PostProcessingProfiles;
                // Made global so the room profile applies regardless of camera position.
                roomVolume.isGlobal = true;
            }
            // Each prefab is spawned at its own stored position. Null prefabs and failed spawns
            // are skipped, so only real instances are tracked.
            if (roomVisionSettings.WeatherParticles is { Length: > 0 })
            {
                var weatherParticles = roomVisionSettings.WeatherParticles;
                foreach (var weatherParticlePrefab in weatherParticles)
                {
                    if (!weatherParticlePrefab) continue;
                    var spawned = AssetsManager.Spawn(weatherParticlePrefab,weatherParticlePrefab.transform.position);
                    if (spawned != null)
                        _currentWeatherInstances.Add(spawned);
                }
            }
        }
        public void ClearWeatherInstances()
        {
            // Unity's null check skips instances that were destroyed elsewhere. The list is
            // emptied either way.
            foreach (var instance in _currentWeatherInstances)
                if (instance) AssetsManager.ReturnObjectToPool(instance);
            _currentWeatherInstances.Clear();
        }

        public void PurchaseDeniedFeedBacks()
        {
            DeniedFeedbacks();
            LocalizationUtilities.ShowAlertFromUITable("PurchaseDeny");
        }

        /// <summary>
        /// A null or blank key falls back to "Locked".
        /// </summary>
        public void LockDeniedFeedBacks(string uiContentKey = "Locked")
        {
            DeniedFeedbacks();

            uiContentKey = string.IsNullOrWhiteSpace(uiContentKey)
                ? "Locked"
                : uiContentKey;

            LocalizationUtilities.ShowAlertFromUITable(uiContentKey);
        }
        /// <summary>
        /// Shared by both denial paths: plays the denial sound from config and the denial feedback
        /// player.
        /// </summary>
        private void DeniedFeedbacks()
        {
            UIAudioEvent.Trigger(config.PurchaseDeniedAudio);
            purchaseDeniedFB.PlayFeedbacks();
        }
        /// <summary>
        /// The player-damage feedback plays on every player hit, even when the global effects below
        /// are skipped. For weapon hits the freeze lasts at least WeaponMinFreezeTime, so a 0.02 s
        /// hit with a 0.05 s minimum freezes 0.05 s. The Standard impact level uses a plain freeze
        /// frame and Shake. Other levels use the hit stop and ShakeCombat, with key impacts marked.
        /// </summary>
        public void DamageEffects(Core core, Core sourceCore, object source, DamageInfo info)
        {
            if (core.IsPlayer)
                playerDamagedFeedBacks.PlayFeedbacks();
            if (!ShouldPlayGlobalDamageEffects(core.IsPlayer, source, info))
                return;
            var minFreezeTime = source is WeaponDataSO ? config.WeaponMinFreezeTime : 0;
            var freezeTime = Mathf.Max(info.TimeFreezeDuration, minFreezeTime);
            bool key = IsKeyImpact(core);
            if (CombatImpactProfile.IsStandard)
                MMTimeManager.Instance.OnMMFreezeFrameEvent(freezeTime);
            else
                POBTimeManager.Instance.PlayCombatHitStop(freezeTime, key);

            var pos = core.transform.position;
            // The shake direction points from the target toward the attacker. Rumble is used only
            // when the player is the one hit, and damage shakes are fallbacks, so they yield to
            // priority shakes.
            var velocity = (sourceCore.transform.position - pos).normalized;
            var useStick = core.IsPlayer;
            if (CombatImpactProfile.IsStandard)
                Shake(config.HitConfig, pos, velocity, useStick, true);
            else
                ShakeCombat(config.HitConfig, pos, velocity, useStick, key, true);
        }
        /// <summary>
        /// A hit is a key impact when the last damage was critical or the target's health is at or
        /// below zero.
        /// </summary>
        static bool IsKeyImpact(Core core)
        {
            if (core.TryGetCoreComponent<DamageReceiver>(out var receiver) &&
                receiver.CurrentDamageData.Critical)
                return true;
            return core.TryGetCoreComponent<Stats>(out var stats) &&
                   stats.Health.CurrentValue <= 0f;
        }
        /// <summary>
        /// Enemy hits from non-weapon sources that carry no freeze, particle, audio or shake data
        /// return false, so they skip the freeze and camera shake entirely.
        /// </summary>
        static bool ShouldPlayGlobalDamageEffects(bool targetIsPlayer, object source, DamageInfo info)
        {
            if (targetIsPlayer)
                return true;

            if (source is WeaponDataSO)
                return true;

            if (info.TimeFreezeDuration > 0) return true;
            if (info.Particle || info.AudioClip) return true;

            var feedBacksInfo = info.FeedBacksInfo;
            if (feedBacksInfo.HasParticle ||
                feedBacksInfo.AudioInfo.AudioClip ||
                feedBacksInfo.ShakeConfig)
            {
                return true;
            }

            return false;
        }
        void HandleBreakFeedBacks(Core core)
        {
            // Only bosses and the player get the weak-point feedback and the break shake. That
            // shake is a non-fallback key hit, so it opens a priority window.
            if (core.EntityType is EntityType.BossEnemy or EntityType.Player)
            {
                weakFeedBacks.PlayFeedbacks();
                ShakeCombat(config.BreakShake, core.transform.position, Vector3.up, true, true);
            }
            if (!core.RootRenderer)
                return;
            // The soul faces the last hit's direction. Without a damage receiver it falls back to
            // the facing sign from localScale.x, where 0 or more gives 1.
            int dir = core.TryGetCoreComponent<DamageReceiver>(out var receiver)
                ? receiver.CurrentDamageData.HitDir
                : (core.transform.localScale.x >= 0 ? 1 : -1);
            POBSoulEffectPresentation.TrySpawnSoul(
                core.RootRenderer.gameObject,
                Vector3.zero,
                dir);
        }
        void TestBreak()
        {
            ConsoleCode.BreakAll();
        }
        /// <summary>
        /// A null material or shader counts as unsupported. Otherwise the shader's support on the
        /// running GPU decides.
        /// </summary>
        static bool IsShaderSupported(Material material)
        {
            if (material == null || material.shader == null)
                return false;
            return material.shader.isSupported;
        }

        bool TryGetScreenShatterBlit(out Blit blit)
        {
            // Fails when assets are not loaded, when the shatter feature is not a Blit, or when it
            // has no settings.
            blit = loadAssets ? loadAssets.ScreenShatterFeature as Blit : null;
            return blit && blit.settings != null;
        }

        /// <summary>
        /// An assigned legacy material wins. Otherwise the blit's material is captured on the first
        /// call and reused afterwards, even if the blit's material changes later.
        /// </summary>
        Material GetLegacyShatterMaterial(Blit blit)
        {
            if (loadAssets.ScreenShatterLegacyMaterial != null)
                return loadAssets.ScreenShatterLegacyMaterial;

            _runtimeFallbackLegacyMaterial ??= blit.settings.blitMaterial;
            return _runtimeFallbackLegacyMaterial;
        }

        /// <summary>
        /// The resolver chooses a mode from the configured default and which shaders the GPU
        /// supports. Legacy and Slash each take a lease with pass 0 and no camera. Any other result
        /// reports Disabled and returns false, so callers skip the effect instead of drawing an
        /// unsupported shader.
        /// </summary>
        bool TryApplyScreenShatterMaterial(out ScreenShatterResolvedMode resolvedMode)
        {
            resolvedMode = ScreenShatterResolvedMode.Disabled;
            if (!TryGetScreenShatterBlit(out var blit))
                return false;

            var legacyMaterial = GetLegacyShatterMaterial(blit);
            var slashMaterial = loadAssets.ScreenShatterSlashMaterial;
            var slashSupported = IsShaderSupported(slashMaterial);
            var legacySupported = IsShaderSupported(legacyMaterial);

            resolvedMode = ScreenShatterModeResolver.Resolve(
                loadAssets.ScreenShatterModeDefault,
                slashSupported,
                legacySupported);

            switch (resolvedMode)
            {
                case ScreenShatterResolvedMode.Legacy:
                    _screenShatterLease = new ScreenShatterRenderLease(blit, legacyMaterial, 0, null);
                    // This warns only when Legacy was reached as a fallback, meaning the
                    // configured default was not Legacy and the slash shader is unsupported.
                    if (!_shatterFallbackToLegacyLogged &&
                        loadAssets.ScreenShatterModeDefault != ScreenShatterMode.Legacy &&
                        !slashSupported)
                    {
                        _shatterFallbackToLegacyLogged = true;
                        Debug.LogWarning("[ScreenShatter] Slash shader unsupported at runtime, fallback to Legacy shader.");
                    }
                    return true;
                case ScreenShatterResolvedMode.Slash:
                    _screenShatterLease = new ScreenShatterRenderLease(
                        blit,
                        slashMaterial,
                        0,
                        null);
                    return true;
                default:
                    if (!_shatterAllUnsupportedLogged)
                    {
                        _shatterAllUnsupportedLogged = true;
                        Debug.LogWarning("[ScreenShatter] All shatter shaders unsupported at runtime, feature disabled to avoid purple screen.");
                    }
                    return false;
            }
        }

        /// <summary>
        /// Any running screen effect is stopped first. Each input goes through
        /// ScreenFractureSettings.Finite with its default and is then clamped. Peak and fall speed
        /// are scaled by the VFX setting, so a peak of 1.5 at intensity 0.5 becomes 0.75, and
        /// intensity 0 returns null before any material is applied.
        /// </summary>
        public Sequence ShatterScreen(float peakValue = 1, float riseTime = 0.15f, float fallTime = 0.25f, float fallSpeed = 0.03f)
        {
            StopScreenEffects();
            peakValue = Mathf.Clamp(ScreenFractureSettings.Finite(peakValue, 1), 0, 2);
            riseTime = Mathf.Clamp(ScreenFractureSettings.Finite(riseTime, 0.15f), 0.01f, 10);
            fallTime = Mathf.Clamp(ScreenFractureSettings.Finite(fallTime, 0.25f), 0.01f, 10);
            fallSpeed = Mathf.Clamp(ScreenFractureSettings.Finite(fallSpeed, 0.03f), 0, 1);
            peakValue *= SettingPanel.VFXIntensity;
            fallSpeed *= SettingPanel.VFXIntensity;
            if (peakValue <= 0f)
                return null;

            if (!TryApplyScreenShatterMaterial(out _))
                return null;

            // The shatter and the cut effects share one random seed per play.
            var shatterSeed = Random.Range(0f, 10000f);
            Shader.SetGlobalFloat(ShaderID.ShatterRandomSeed, shatterSeed);
            Shader.SetGlobalFloat(ShaderID.JCutSeed, shatterSeed);
            shatterSequence = DOTween.Sequence();
            // Globals start at zero before the first tween update, so no stale value from a
            // previous effect shows on the first frame.
            Shader.SetGlobalFloat(ShaderID.ShatterAmount, 0f);
            Shader.SetGlobalFloat(ShaderID.ChunkFallSpeed, 0f);
            Shader.SetGlobalFloat(ShaderID.JCutAmount, 0f);
            Shader.SetGlobalFloat(ShaderID.JCutProgress, 0f);

            // With the defaults of 0.15 and 0.25, the cut progress runs linearly over 0.4 s.
            var totalShatterTime = riseTime + fallTime;

            // Amount and cut amount rise from 0 to the peak over riseTime with OutCubic, then fall
            // back to 0 over fallTime with InQuad. Chunk fall speed follows the same timing up to
            // fallSpeed.
            shatterSequence.Append(DOTween.To(() => 0, x => Shader.SetGlobalFloat(ShaderID.ShatterAmount, x), peakValue, riseTime).SetEase(Ease.OutCubic));

            shatterSequence.Insert(0f, DOTween.To(() => 0, x => Shader.SetGlobalFloat(ShaderID.JCutAmount, x), peakValue, riseTime).SetEase(Ease.OutCubic));

            shatterSequence.Append(DOTween.To(() => peakValue, x => Shader.SetGlobalFloat(ShaderID.ShatterAmount, x), 0f, fallTime).SetEase(Ease.InQuad));

            shatterSequence.Insert(riseTime, DOTween.To(() => peakValue, x => Shader.SetGlobalFloat(ShaderID.JCutAmount, x), 0f, fallTime).SetEase(Ease.InQuad));

            shatterSequence.Insert(0f, DOTween.To(() => 0, x => Shader.SetGlobalFloat(ShaderID.ChunkFallSpeed, x), fallSpeed, riseTime).SetEase(Ease.OutQuad));

            shatterSequence.Insert(riseTime, DOTween.To(() => fallSpeed, x => Shader.SetGlobalFloat(ShaderID.ChunkFallSpeed, x), 0f, fallTime).SetEase(Ease.InQuad));

            shatterSequence.Insert(0f, DOTween.To(() => 0f, x => Shader.SetGlobalFloat(ShaderID.JCutProgress, x), 1f, totalShatterTime).SetEase(Ease.Linear));
            // Independent update keeps it running through hit stops. Auto-kill on completion fires
            // OnKill, which resets the globals and disposes the lease.
            shatterSequence
                .SetUpdate(true)
                .SetAutoKill()
                .SetRecyclable(false)
                .OnKill(ReleaseScreenEffect);

            return shatterSequence;
        }

        /// <summary>
        /// Needs play mode, the Blit, a supported slash material with a "ScreenFracture" pass
        /// (FindPass gives a negative index when the pass is absent) and an active camera, either
        /// the CameraManager's or Camera.main. Any earlier effect has already been stopped by the
        /// time these checks can return null.
        /// </summary>
        public Sequence PlayScreenFracture(ScreenFractureSettings settings)
        {
            StopScreenEffects();
            if (!Application.isPlaying || !TryGetScreenShatterBlit(out var blit))
                return null;

            var material = loadAssets.ScreenShatterSlashMaterial;
            if (!IsShaderSupported(material))
                return null;

            var pass = material.FindPass("ScreenFracture");
            var camera = CameraManager.Instance ? CameraManager.Instance.MainCamera : Camera.main;
            if (pass < 0 || !camera || !camera.isActiveAndEnabled)
                return null;

            // Only Strength is scaled by the VFX setting. A result of zero or less skips the
            // effect.
            var effectiveSettings = new ScreenFractureSettings(
                settings.Glass,
                settings.Angle,
                settings.CutCount,
                settings.Duration,
                settings.Strength * SettingPanel.VFXIntensity,
                settings.Separation,
                settings.Center.x,
                settings.Center.y,
                settings.Density,
                settings.Seed);
            if (effectiveSettings.Strength <= 0f)
                return null;

            _screenShatterLease = new ScreenShatterRenderLease(
                blit,
                material,
                pass,
                camera);
            // Fills the cut-line array from the settings. The sequence gets ReleaseScreenEffect as
            // its cleanup callback.
            effectiveSettings.Apply(_screenCutLines);
            Shader.SetGlobalFloat(ShaderID.ShatterAmount, effectiveSettings.Strength);
            shatterSequence = effectiveSettings.CreateSequence(ReleaseScreenEffect);
            return shatterSequence;
        }

        /// <summary>
        /// The field is cleared before Kill, because Kill can run ReleaseScreenEffect through
        /// OnKill. Release is still called directly so that the globals reset and the lease is
        /// disposed even when no sequence existed.
        /// </summary>
        public void StopScreenEffects()
        {
            var sequence = shatterSequence;
            shatterSequence = null;
            sequence?.Kill();
            ReleaseScreenEffect();
        }

        /// <summary>
        /// Repeat calls are harmless: after the first call the lease is null and the values are
        /// already zero.
        /// </summary>
        void ReleaseScreenEffect()
        {
            shatterSequence = null;
            _screenShatterLease?.Dispose();
            _screenShatterLease = null;
            Shader.SetGlobalFloat(ScreenFractureSettings.ProgressId, 0f);
            Shader.SetGlobalFloat(ShaderID.ShatterAmount, 0f);
            Shader.SetGlobalFloat(ShaderID.ChunkFallSpeed, 0f);
            Shader.SetGlobalFloat(ShaderID.JCutAmount, 0f);
            Shader.SetGlobalFloat(ShaderID.JCutProgress, 0f);
        }
        /// <summary>
        /// Each loop adds one relative 360° turn over fastDuration, then another over slowDuration.
        /// Incremental infinite loops keep the angle growing. With 2 and 10, for example, the first
        /// turn takes 2 s and the next 10 s, repeating. The getter reads RenderSettings.skybox each
        /// step, so it follows a skybox swapped by SetRoomVision.
        /// </summary>
        public void RotateSkybox(float fastDuration, float slowDuration)
        {
            StopRotateSkybox();
            skyboxTween = DOTween.Sequence()
                .Append(DOTween.To(() => RenderSettings.skybox.GetFloat(Rotation), value => RenderSettings.skybox.SetFloat(Rotation, value), 360.0f, fastDuration).SetEase(Ease.Linear).SetRelative())
                .Append(DOTween.To(() => RenderSettings.skybox.GetFloat(Rotation), value => RenderSettings.skybox.SetFloat(Rotation, value), 360.0f, slowDuration).SetEase(Ease.Linear).SetRelative())
                .SetLoops(-1, LoopType.Incremental);
        }

        public void StopRotateSkybox()
        {
            skyboxTween?.Kill();
        }

        /// <summary>
        /// Runs at subsystem registration so the static shake and haptic state starts fresh each
        /// play session. Bumping the generation makes any leftover pump exit without clearing the
        /// new running flag.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetCameraShakeState()
        {
            lastShakeTime = float.NegativeInfinity;
            priorityShakeEndTime = float.NegativeInfinity;
            lastShakeWasFallback = false;
            lastFallbackImpulseEvent = null;
            activeCameraShakes.Clear();
            defaultImpulseSignal = null;
            defaultImpulseDecayCurve = null;
            hapticPumpGeneration++;
            hapticPumpRunning = false;
            StopHaptics();
        }

        /// <summary>
        /// Uses the Standard impact profile, with no key-hit boost.
        /// </summary>
        public static void Shake(CameraShakeConfig shakeConfig, Vector3 position, Vector3 velocity, bool useHaptic = true,
            bool isFallback = false)
        {
            ShakeInternal(shakeConfig, position, velocity, useHaptic, isFallback, false);
        }

        /// <summary>
        /// Uses the current combat impact profile. Key hits can scale the shake up.
        /// </summary>
        public static void ShakeCombat(CameraShakeConfig shakeConfig, Vector3 position, Vector3 velocity, bool useHaptic,
            bool keyHit = false, bool isFallback = false)
        {
            ShakeInternal(shakeConfig, position, velocity, useHaptic, isFallback, true, keyHit);
        }

        /// <summary>
        /// Decides whether a shake plays, replaces or adds to active shakes. Rumble then runs
        /// whether or not the camera moved.
        /// </summary>
        static void ShakeInternal(CameraShakeConfig shakeConfig, Vector3 position, Vector3 velocity, bool useHaptic,
            bool isFallback, bool combat, bool keyHit = false)
        {
            if (!shakeConfig)
                return;

            var now = Time.time;
            PruneExpiredCameraShakes();
            GetActiveCameraShakeIntensity(out var activeIntensity, out var strongestIntensity);
            var profile = combat ? CombatImpactProfile.Current : CombatImpactProfile.For(CombatImpactLevel.Standard);
            // Key hits get ×1.3 only when the profile already amplifies shake. A profile Shake of
            // 1.2 gives 1.56, while 0.8 stays 0.8.
            var shakeScale = profile.Shake * (keyHit && profile.Shake > 1f ? 1.3f : 1f);
            var maxIntensity = profile.ResolveShakeLimit(shakeConfig.MaxIntensity);
            var requestedIntensity = Mathf.Max(0f,
                shakeConfig.AmplitudeGain * SettingPanel.CameraShakeStr * shakeScale);
            // The first capped value ignores active shakes. It only feeds the play and replace
            // checks.
            var intensity = ResolveCameraShakeAmplitude(requestedIntensity, 0f, maxIntensity);
            var shouldPlayShake = ShouldPlayCameraShake(now, lastShakeTime, priorityShakeEndTime, config.ShakeCooldown,
                lastShakeWasFallback, isFallback);
            // A non-fallback shake that would replace active ones bypasses the cooldown check.
            var replaceActiveShakes = !isFallback &&
                                      activeCameraShakes.Count > 0 &&
                                      ShouldReplaceActiveCameraShakes(shakeConfig.StackingMode,
                                          intensity,
                                          strongestIntensity);
            if ((shouldPlayShake || replaceActiveShakes) && intensity > 0f)
            {
                // A real shake cancels the current fallback shake. The list is then pruned and the
                // totals recomputed, because cancelling removed entries.
                if (!isFallback)
                    CancelActiveFallbackShake();

                PruneExpiredCameraShakes();
                GetActiveCameraShakeIntensity(out activeIntensity, out strongestIntensity);
                var shouldReplaceActiveShakes = ShouldReplaceActiveCameraShakes(shakeConfig.StackingMode,
                    intensity,
                    strongestIntensity);
                // Under KeepStronger, a shake that is not stronger than an active one is dropped.
                var ignoreKeepStrongerShake = shakeConfig.StackingMode == CameraShakeStackingMode.KeepStronger &&
                                              activeCameraShakes.Count > 0 &&
                                              !shouldReplaceActiveShakes;

                if (!ignoreKeepStrongerShake)
                {
                    if (shouldReplaceActiveShakes)
                    {
                        CancelActiveCameraShakes();
                        activeIntensity = 0f;
                    }

                    // Additive shakes get only the headroom left under the cap. With a cap of 3,
                    // an active total of 2 and a request of 2, the shake plays at 1.
                    intensity = ResolveCameraShakeAmplitude(
                        requestedIntensity,
                        shakeConfig.StackingMode == CameraShakeStackingMode.Additive ? activeIntensity : 0f,
                        maxIntensity);
                    if (intensity > 0f)
                        PlayCameraShake(shakeConfig, position, velocity, now, intensity, isFallback);
                }
            }

            if (useHaptic)
                PlayHapticImpulse(shakeConfig, profile.Haptic);
        }

        /// <summary>
        /// Requires the impulse source found in Init. The shared definition is retuned, then an
        /// event is created at the position and direction given.
        /// </summary>
        static void PlayCameraShake(CameraShakeConfig shakeConfig, Vector3 position, Vector3 velocity, float now,
            float intensity, bool isFallback)
        {
            lastShakeTime = now;
            ApplyCameraShakeTuning(impulseSource.m_ImpulseDefinition, shakeConfig, intensity, defaultImpulseSignal, defaultImpulseDecayCurve);
            var impulseEvent = impulseSource.m_ImpulseDefinition.CreateAndReturnEvent(position, velocity);
            if (impulseEvent != null)
            {
                // The event's signal is wrapped for axis filtering before it is tracked with its
                // starting amplitude.
                impulseEvent.m_SignalSource = ApplyCameraShakeAxes(impulseEvent.m_SignalSource, shakeConfig.Axes);
                activeCameraShakes.Add(new ActiveCameraShake(impulseEvent, intensity));
            }
            if (isFallback)
                lastFallbackImpulseEvent = impulseEvent;
            lastShakeWasFallback = isFallback;
            if (!isFallback)
            {
                // A non-fallback shake opens a priority window of sustain plus decay: at now = 10
                // with 0.2 and 0.3, it ends at 10.5. Additive shakes extend the existing window.
                // Other modes overwrite it.
                var durationSeconds = Mathf.Max(0f, shakeConfig.SustainTime) + Mathf.Max(0f, shakeConfig.DecayTime);
                var endTime = now + durationSeconds;
                priorityShakeEndTime = shakeConfig.StackingMode == CameraShakeStackingMode.Additive
                    ? Mathf.Max(priorityShakeEndTime, endTime)
                    : endTime;
            }
        }

        /// <summary>Plays an optional fallback shake and returns a disposable
        /// event owner only when this exact request created the event.</summary>
        public static OwnedCameraShake ShakeOwned(
            CameraShakeConfig shakeConfig,
            Vector3 position,
            Vector3 velocity)
        {
            // A non-additive request returns null while other shakes are active.
            if (!shakeConfig || !impulseSource || !config)
                return null;
            PruneExpiredCameraShakes();
            if (shakeConfig.StackingMode != CameraShakeStackingMode.Additive &&
                activeCameraShakes.Count > 0)
                return null;

            // A refused shake leaves the fallback event unchanged. The reference comparison then
            // yields null, so only a freshly created event is handed out.
            var previous = lastFallbackImpulseEvent;
            Shake(shakeConfig, position, velocity, false, true);
            var created = lastFallbackImpulseEvent;
            return created == null || ReferenceEquals(previous, created)
                ? null
                : new OwnedCameraShake(created);
        }

        /// <summary>
        /// Every parameter is written on each call so no value from the previous shake carries
        /// over. Negatives become zero, and a missing signal or a curve with no keys uses the
        /// fallbacks.
        /// </summary>
        internal static void ApplyCameraShakeTuning(CinemachineImpulseDefinition definition,
                                                    CameraShakeConfig shakeConfig,
                                                    float intensity,
                                                    SignalSourceAsset fallbackSignal,
                                                    AnimationCurve fallbackDecayCurve)
        {
            definition.m_AmplitudeGain = Mathf.Max(0f, intensity);
            definition.m_FrequencyGain = Mathf.Max(0f, shakeConfig.FrequencyGain);
            definition.m_TimeEnvelope.m_SustainTime = Mathf.Max(0f, shakeConfig.SustainTime);
            definition.m_TimeEnvelope.m_DecayTime = Mathf.Max(0f, shakeConfig.DecayTime);
            definition.m_RawSignal = shakeConfig.SignalProfile ? shakeConfig.SignalProfile : fallbackSignal;
            definition.m_TimeEnvelope.m_DecayShape = shakeConfig.DecayCurve is { length: > 0 }
                ? shakeConfig.DecayCurve
                : fallbackDecayCurve;
        }

        /// <summary>
        /// A cap of zero or less means no cap. Otherwise the result is limited to the headroom: a
        /// request of 1.5 with an active total of 1 and a cap of 2 gives 1. An active total already
        /// at the cap gives 0.
        /// </summary>
        internal static float ResolveCameraShakeAmplitude(float requestedIntensity,
                                                          float activeTotalIntensity,
                                                          float maxIntensity)
        {
            requestedIntensity = Mathf.Max(0f, requestedIntensity);
            if (maxIntensity <= 0f)
                return requestedIntensity;

            var remaining = Mathf.Max(0f, maxIntensity - Mathf.Max(0f, activeTotalIntensity));
            return Mathf.Min(requestedIntensity, remaining);
        }

        internal static bool ShouldReplaceActiveCameraShakes(CameraShakeStackingMode stackingMode,
                                                             float candidateIntensity,
                                                             float strongestActiveIntensity)
        {
            // KeepStronger replaces only when strictly stronger, and Replace always replaces.
            // Additive and any other mode never replace.
            return stackingMode switch
            {
                CameraShakeStackingMode.KeepStronger => candidateIntensity > strongestActiveIntensity,
                CameraShakeStackingMode.Replace => true,
                _ => false
            };
        }

        /// <summary>
        /// XY, X and Y are wrapped in a filter. Any other value keeps the original signal, and a
        /// null source stays null.
        /// </summary>
        internal static ISignalSource6D ApplyCameraShakeAxes(ISignalSource6D source, CameraShakeAxes axes)
        {
            if (source == null)
                return null;

            return axes switch
            {
                CameraShakeAxes.XY => new AxisFilteredImpulseSignalSource(source, axes),
                CameraShakeAxes.X => new AxisFilteredImpulseSignalSource(source, axes),
                CameraShakeAxes.Y => new AxisFilteredImpulseSignalSource(source, axes),
                _ => source
            };
        }

        /// <summary>
        /// A fallback shake is refused during the priority window. Otherwise the cooldown decides,
        /// except that a non-fallback shake may cut into the cooldown after a fallback one. With a
        /// cooldown of 0.1, a last shake at 5.0 and now = 5.05, only a non-fallback request
        /// following a fallback plays.
        /// </summary>
        static bool ShouldPlayCameraShake(float now,
                                          float previousShakeTime,
                                          float activePriorityShakeEndTime,
                                          float cooldown,
                                          bool previousShakeWasFallback,
                                          bool isFallback)
        {
            if (isFallback && now < activePriorityShakeEndTime)
                return false;

            if (now - previousShakeTime >= cooldown)
                return true;

            return !isFallback && previousShakeWasFallback;
        }

        static void PruneExpiredCameraShakes()
        {
            // Walks backwards so RemoveAt keeps the remaining indices valid. Null or expired
            // events go, and so does the fallback reference if it pointed at one.
            for (var i = activeCameraShakes.Count - 1; i >= 0; i--)
            {
                var impulseEvent = activeCameraShakes[i].ImpulseEvent;
                if (impulseEvent != null && !impulseEvent.Expired)
                    continue;
                if (ReferenceEquals(impulseEvent, lastFallbackImpulseEvent))
                    lastFallbackImpulseEvent = null;

                activeCameraShakes.RemoveAt(i);
            }
        }

        /// <summary>
        /// Intensities are the stored starting amplitudes, not the current decayed strength.
        /// </summary>
        static void GetActiveCameraShakeIntensity(out float totalIntensity, out float strongestIntensity)
        {
            totalIntensity = 0f;
            strongestIntensity = 0f;

            foreach (var shake in activeCameraShakes)
            {
                totalIntensity += shake.Intensity;
                strongestIntensity = Mathf.Max(strongestIntensity, shake.Intensity);
            }
        }

        /// <summary>
        /// Every live event is ended at the impulse manager's current time with no decay. The list
        /// and the fallback reference are then emptied.
        /// </summary>
        static void CancelActiveCameraShakes()
        {
            var currentTime = CinemachineImpulseManager.Instance.CurrentTime;
            foreach (var shake in activeCameraShakes)
            {
                var impulseEvent = shake.ImpulseEvent;
                if (impulseEvent != null && !impulseEvent.Expired)
                    shake.ImpulseEvent.Cancel(currentTime, true);
            }

            activeCameraShakes.Clear();
            lastFallbackImpulseEvent = null;
        }

        /// <summary>
        /// The fallback impulse is ended at once, and only its entries are removed from the
        /// tracking list.
        /// </summary>
        static void CancelActiveFallbackShake()
        {
            if (lastFallbackImpulseEvent is { Expired: false })
                lastFallbackImpulseEvent.Cancel(CinemachineImpulseManager.Instance.CurrentTime, true);

            for (var i = activeCameraShakes.Count - 1; i >= 0; i--)
            {
                if (!ReferenceEquals(activeCameraShakes[i].ImpulseEvent, lastFallbackImpulseEvent))
                    continue;

                activeCameraShakes.RemoveAt(i);
            }

            lastFallbackImpulseEvent = null;
        }

        /// <summary>
        /// Null stays null. Otherwise the keys and wrap modes are copied into a new curve.
        /// </summary>
        static AnimationCurve CopyAnimationCurve(AnimationCurve source)
        {
            return source == null
                ? null
                : new AnimationCurve(source.keys)
                {
                    preWrapMode = source.preWrapMode,
                    postWrapMode = source.postWrapMode
                };
        }

        /// <summary>
        /// Pairs an impulse event with the amplitude it was started at. That amplitude stays fixed
        /// for the event's life.
        /// </summary>
        private readonly struct ActiveCameraShake
        {
            public ActiveCameraShake(CinemachineImpulseManager.ImpulseEvent impulseEvent, float intensity)
            {
                ImpulseEvent = impulseEvent;
                Intensity = intensity;
            }

            public CinemachineImpulseManager.ImpulseEvent ImpulseEvent { get; }
            public float Intensity { get; }
        }

        /// <summary>Handle for a fallback shake; Dispose cancels the impulse
        /// it owns if that impulse has not been reused.</summary>
        public sealed class OwnedCameraShake : System.IDisposable
        {
            /// <summary>
            /// Snapshots of the event's signal and start time. Dispose acts only while both still
            /// match, so an event object now carrying a different shake is left alone.
            /// </summary>
            CinemachineImpulseManager.ImpulseEvent impulse;
            readonly ISignalSource6D signal;
            readonly float startTime;
            internal OwnedCameraShake(CinemachineImpulseManager.ImpulseEvent impulse)
            {
                this.impulse = impulse;
                signal = impulse.m_SignalSource;
                startTime = impulse.m_StartTime;
            }
            /// <summary>
            /// The reference is cleared first, so a second Dispose does nothing.
            /// </summary>
            public void Dispose()
            {
                var current = impulse;
                impulse = null;
                if (current == null || signal != current.m_SignalSource ||
                    startTime != current.m_StartTime)
                    return;
                // Ends the impulse with no decay and drops its signal.
                var now = CinemachineImpulseManager.Instance.CurrentTime;
                current.Cancel(now, true);
                current.m_SignalSource = null;
                if (!current.Expired)
                {
                    // If the event still counts as live, its envelope is cut to a 1 s sustain and
                    // its start is moved back by the travel time plus 2 s. Travel is (radius +
                    // dissipation distance) / propagation speed, with a floor of 1 on the speed:
                    // radius 1, dissipation 9 and speed 5 give 2 s, so the start becomes now − 4.
                    var travel = Mathf.Max(
                        0f,
                        current.m_Radius + current.m_DissipationDistance) /
                        Mathf.Max(1f, current.m_PropagationSpeed);
                    current.m_Envelope.m_AttackTime = 0f;
                    current.m_Envelope.m_SustainTime = 1f;
                    current.m_Envelope.m_DecayTime = 0f;
                    current.m_StartTime = now - travel - 2f;
                }
                // Also stops tracking the event, so it no longer counts toward stacking totals or
                // as the fallback.
                for (var i = activeCameraShakes.Count - 1; i >= 0; i--)
                    if (ReferenceEquals(
                        activeCameraShakes[i].ImpulseEvent,
                        current))
                        activeCameraShakes.RemoveAt(i);
                if (ReferenceEquals(lastFallbackImpulseEvent, current))
                    lastFallbackImpulseEvent = null;
            }
        }

        /// <summary>
        /// Z movement and all rotation are always removed. X keeps only x, Y keeps only y, and XY
        /// keeps both.
        /// </summary>
        private sealed class AxisFilteredImpulseSignalSource : ISignalSource6D
        {
            private readonly ISignalSource6D source;
            private readonly CameraShakeAxes axes;

            public AxisFilteredImpulseSignalSource(ISignalSource6D source, CameraShakeAxes axes)
            {
                this.source = source;
                this.axes = axes;
            }

            public float SignalDuration => source.SignalDuration;

            public void GetSignal(float timeSinceSignalStart, out Vector3 pos, out Quaternion rot)
            {
                source.GetSignal(timeSinceSignalStart, out pos, out rot);
                pos.z = 0f;
                if (axes == CameraShakeAxes.X)
                    pos.y = 0f;
                if (axes == CameraShakeAxes.Y)
                    pos.x = 0f;
                rot = Quaternion.identity;
            }
        }
        public static void HapticImpulse(CameraShakeConfig cfg, Vector3 a) => HapticImpulse(cfg);
        /// <summary>
        /// Uses a multiplier of 1, unlike combat shakes, which pass the profile's haptic factor.
        /// </summary>
        public static void HapticImpulse(CameraShakeConfig cfg) => PlayHapticImpulse(cfg, 1f);

        /// <summary>
        /// Turning rumble off in settings stops any current rumble, and without a gamepad nothing
        /// happens. A request built from the config may still be rejected by the resolver, or by
        /// the arbiter against the pulse already playing.
        /// </summary>
        static void PlayHapticImpulse(CameraShakeConfig cfg, float multiplier)
        {
            if (!cfg)
                return;
            if (!SettingPanel.EnableGamepadRumble)
            {
                StopHaptics();
                return;
            }
            if (Gamepad.current == null)
                return;

            if (!HapticResponseResolver.TryResolve(
                    CreateHapticRequest(cfg,
                        SettingPanel.CameraShakeStr,
                        config.HapticScale * multiplier),
                    out var requested) ||
                !hapticArbiter.TryAccept(
                    requested,
                    Time.unscaledTimeAsDouble,
                    out var resolved))
                return;
            PlayGamepadPulse(resolved);
        }

        /// <summary>
        /// AmplitudeGain becomes the low value and FrequencyGain the high value. Duration is
        /// sustain plus decay, so 0.1 and 0.2 give 0.3. Intensity is player strength times global
        /// scale, so 0.8 and 1.5 give 1.2. A null config gives the default request.
        /// </summary>
        internal static HapticRequest CreateHapticRequest(
            CameraShakeConfig cfg,
            float playerStrength,
            float globalScale)
        {
            if (!cfg)
                return default;
            var low = SafeNonNegative(cfg.AmplitudeGain);
            var high = SafeNonNegative(cfg.FrequencyGain);
            var duration = SaturatingAdd(SafeNonNegative(cfg.SustainTime),
                                         SafeNonNegative(cfg.DecayTime));
            var intensity = SaturatingMultiply(
                SafeNonNegative(playerStrength),
                SafeNonNegative(globalScale));
            return new HapticRequest(low, high, duration, intensity);
        }

        /// <summary>
        /// NaN, infinities and values at or below zero all become 0.
        /// </summary>
        static float SafeNonNegative(float value)
        {
            return float.IsNaN(value) || float.IsInfinity(value) || value <= 0f
                ? 0f
                : value;
        }

        /// <summary>
        /// Adds in double precision and caps at float.MaxValue, so overflow yields MaxValue rather
        /// than infinity. The inputs are non-negative, so no lower bound is needed.
        /// </summary>
        static float SaturatingAdd(float left, float right)
        {
            var sum = (double)left + right;
            return (float)System.Math.Min(sum, float.MaxValue);
        }

        /// <summary>
        /// Same capping as SaturatingAdd, applied to the product.
        /// </summary>
        static float SaturatingMultiply(float left, float right)
        {
            var product = (double)left * right;
            return (float)System.Math.Min(product, float.MaxValue);
        }

        /// <summary>
        /// Resets the arbiter and stops all motors, then starts the pump if the output still
        /// reports work.
        /// </summary>
        public static void StopHaptics()
        {
            hapticArbiter.Reset();
            gamepadHapticOutput.StopAll(Gamepad.current, Time.realtimeSinceStartupAsDouble);
            EnsureHapticPump();
        }

        static void PlayGamepadPulse(HapticResolvedPulse pulse)
        {
            gamepadHapticOutput.Play(
                Gamepad.current,
                pulse,
                Time.realtimeSinceStartupAsDouble);
            EnsureHapticPump();
        }

        /// <summary>
        /// Only gamepads are passed to the output, with the real time of the change.
        /// </summary>
        static void HandleHapticDeviceChange(
            InputDevice device,
            InputDeviceChange change)
        {
            if (device is not Gamepad gamepad)
                return;
            gamepadHapticOutput.OnDeviceChange(
                gamepad,
                change,
                Time.realtimeSinceStartupAsDouble);
            EnsureHapticPump();
        }

        /// <summary>
        /// At most one pump runs at a time, and each one is tagged with the current generation.
        /// </summary>
        static void EnsureHapticPump()
        {
            if (hapticPumpRunning || !gamepadHapticOutput.HasWork)
                return;
            hapticPumpRunning = true;
            RunHapticPump(hapticPumpGeneration).Forget();
        }

        /// <summary>
        /// Ticks the output once per Update until it has no work. A loop that finds the generation
        /// changed exits. The finally block clears the running flag only for the current
        /// generation, so a stale loop cannot unlock a newer one.
        /// </summary>
        static async UniTask RunHapticPump(int generation)
        {
            try
            {
                do
                {
                    await UniTask.Yield(PlayerLoopTiming.Update);
                    if (generation != hapticPumpGeneration) return;
                    gamepadHapticOutput.Tick(Time.realtimeSinceStartupAsDouble);
                }
                while (gamepadHapticOutput.HasWork);
            }
            finally
            {
                if (generation == hapticPumpGeneration)
                    hapticPumpRunning = false;
            }
        }

        public void PlayerDeathFeedBacks()
        {
            playerDeathFeedBacks.PlayFeedbacks();
        }

        public void PlayHealFeedBacks()
        {
            playerHealFeedBacks.PlayFeedbacks();
        }

        public void Dodge()
        {
            dodgeFeedBacks.PlayFeedbacks();
        }

        public void EnterUltState(PlayerClassType classType)
        {
            if (ultStartFeedBacks.TryGetValue(classType, out var value))
                value.PlayFeedbacks();
        }
        
        /// <summary>
        /// The ultimate shake plays at the world origin whatever the class.
        /// </summary>
        public void Ult(PlayerClassType classType)
        {
            if (ultFeedBacks.TryGetValue(classType, out var value))
                value.PlayFeedbacks();
            ShakeCombat(config.AccurateShake, Vector3.zero, Vector3.up, true, true);
        }

        /// <summary>
        /// Uses a small shockwave and the configured feedback, with direction 0.
        /// </summary>
        public static void ProjectileDestroyOtherFB(Vector3 pos)
        {
            ShockWave(pos, SizeType.Small);
            PlayFeedback(config.GetProjectileDestroyOtherFeedBack(), pos, 0);
        }

        /// <summary>
        /// Only an execute state adds the large shockwave, the counter player and the counter
        /// feedback. Other states get the parry feedback. The shake's direction is dir along the x
        /// axis.
        /// </summary>
        public void PlayParryFB(WeaponStateType statType, Vector3 pos, int dir)
        {
            if (statType == WeaponStateType.execute)
            {
                ShockWave(pos, SizeType.Large);
                counterAttackFeedBacks.PlayFeedbacks();
            }

            var feedBack = statType == WeaponStateType.execute ? config.GetCounterFeedBack() : config.GetParryFeedBack();
            PlayFeedback(feedBack, pos, dir);
            ShakeCombat(config.AccurateShake, pos, dir * Vector3.right, true, true);
        }

        public void MeleeParry(Vector3 pos)
        {
            ShockWave(pos, SizeType.Medium);
            parryFeedBacks.PlayFeedbacks();
        }
        
        /// <summary>
        /// The effect position comes from PosFromOffSet with offset and dir, but the shake uses the
        /// raw position. Accurate charges use the accurate shake as a key hit and a small
        /// shockwave; others use the charge shake and a medium shockwave.
        /// </summary>
        public void ChargeEffects(Vector3 pos, Vector3 offset, int dir, bool isAccurate)
        {
            var fxPos = pos.PosFromOffSet(offset,dir);
            var feedBack = isAccurate ? config.GetAccurateChargeFeedBack() : config.GetChargeFeedBack();
            PlayFeedback(feedBack, fxPos, dir);
            ShakeCombat(isAccurate ? config.AccurateShake : config.ChargeShake, pos, Vector3.up, true, isAccurate);
            
            if (isAccurate)
                accurateChargeFeedBacks.PlayFeedbacks();
            else
                chargeFeedBacks.PlayFeedbacks();
            ShockWave(fxPos,isAccurate?SizeType.Small:SizeType.Medium);
        }
        /// <summary>
        /// Audio plays only with a clip. The particle spawns 0.1 units along −z from the position,
        /// in the weapon particle pool.
        /// </summary>
        static void PlayFeedback(FeedBacks feedBacks,Vector3 pos,int dir)
        {
            if (feedBacks.AudioInfo.AudioClip)
                SFXEvent.Trigger(feedBacks.AudioInfo);
            if (feedBacks.Particle)
                AssetsManager.SpawnRandom(feedBacks.Particle, pos + Vector3.back * 0.1f,feedBacks.ParticlesOffset,dir,PoolType.WeaponParticles);
        }
        /// <summary>
        /// The main camera is cached on first use. Requests are dropped while a shockwave plays,
        /// when the size has no config, or when the magnitude scaled by the VFX setting is zero.
        /// </summary>
        public static void ShockWave(Vector3 pos, SizeType type, float durationOverride = -1f, int playCount = 1)
        {
            if (!mainCam)
                mainCam = CameraManager.Instance.MainCamera;
            if (!mainCam||isShockWavePlaying)
                return;
            var shockWaveConfig = config.ShockWaveConfig;
            if (!shockWaveConfig.TryGetValue(type, out var shockWaveInfo))
                return;
            var scaledMag = shockWaveInfo.Magnification * SettingPanel.VFXIntensity;
            if (scaledMag <= 0f)
                return;
            var duration = durationOverride > 0f ? durationOverride : shockWaveInfo.Duration;
            // playCount has a floor of 1. A positive durationOverride replaces the configured
            // duration, so 3 plays at 0.3 s run for 0.9 s.
            var totalPlayCount = Mathf.Max(1, playCount);
            
            isShockWavePlaying = true;
            loadAssets.ShockWaveFeature.SetActive(true);
            // The focal point is the viewport position computed once at the start, so later camera
            // movement does not move it.
            Shader.SetGlobalVector(ShaderID.FocalPoint, mainCam.WorldToViewportPoint(pos));
            var shockWaveSeq = DOTween.Sequence();
            shockWaveSeq.SetUpdate(shockWaveInfo.UnscaleTime);
            for (var i = 0; i < totalPlayCount; i++)
            {
                // Each repetition resets radius, size and magnitude. Radius then grows to the
                // configured value while size and magnitude shrink to zero over the same span.
                shockWaveSeq.AppendCallback(() =>
                {
                    Shader.SetGlobalFloat(ShaderID.Radius, 0f);
                    Shader.SetGlobalFloat(ShaderID.Size, shockWaveInfo.Size);
                    Shader.SetGlobalFloat(ShaderID.Mag, scaledMag);
                });
                shockWaveSeq.Append(DOTween.To(() => 0f, x => Shader.SetGlobalFloat(ShaderID.Radius, x), shockWaveInfo.Radius,
                    duration).SetEase(shockWaveInfo.Ease));
                shockWaveSeq.Join(DOTween.To(() => shockWaveInfo.Size, x => Shader.SetGlobalFloat(ShaderID.Size, x), 0, duration)
                    .SetEase(shockWaveInfo.Ease));
                shockWaveSeq.Join(DOTween.To(() => scaledMag, x => Shader.SetGlobalFloat(ShaderID.Mag, x), 0, duration)
                    .SetEase(shockWaveInfo.Ease));
            }
            // Completion releases the guard and switches the feature off.
            shockWaveSeq.OnComplete(() =>
            {
                isShockWavePlaying = false;
                loadAssets.ShockWaveFeature.SetActive(false);
            });
        }

        /// <summary>
        /// The value is scaled by the VFX setting. The feature is active whenever the result is
        /// non-zero, so a VFX setting of zero turns it off.
        /// </summary>
        public static void SetVoroni(float value)
        {
            value *= SettingPanel.VFXIntensity;
            loadAssets.VoroniFeature.SetActive(value != 0);
            Shader.SetGlobalFloat(ShaderID.FullScreenIntensity, value);
        }
    }
}
