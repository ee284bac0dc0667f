/*
 * Plays music, ambient-free sound effects and UI sounds through the MoreMountains sound manager,
 * and drives two exposed parameters on the music mixer (a low-pass cutoff and a pitch) from game
 * events. Music requests from a level and room lookup, a MusicInfo or an AudioReference all
 * resolve to a clip and end in PlayInternal, which crossfades from the current music source.
 * Effect requests go through a SfxRequestAggregator: the first request for a clip plays at once,
 * and repeats inside the merge window are folded into one batch. Update flushes expired batches
 * every frame and plays their extra pulse, cluster and weight voices. Handlers are registered in
 * Start and removed in OnDestroy.
 */
using System.Collections;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using MoreMountains.Tools;
using DALROVO;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Audio;

using static UnityEngine.Mathf;

/// <summary>
/// AudioManager provides a unified interface for playing music and sound effects in the game.
///
/// It supports both direct AudioClip playback and reference-based asynchronous loading via AudioReference,
/// allowing clips to be managed, cached, and reused across existing SO-based audio systems.
/// </summary>
public class AudioManager : PersistentSingleton<AudioManager>
{
    /// <summary>
    /// Read on every access rather than cached, so each call sees whatever AudioData the config
    /// singleton currently holds.
    /// </summary>
    private static AudioData audioData
    {
        get { return ConfigInitSingleton<AudioData>.Current; }
    }

    private AudioSource musicSource;

    private AudioSource ambientSource;

    private AudioSource weatherSource;

    private Coroutine currentMusicCoroutine;

    private const string lowPass = "MusicLowPass";

    private const string musicPitch = "MusicPitch";

    public static MMSoundManager Manager
    {
        get { return MMSoundManager.Instance; }
    }

    protected override void Awake()
    {
        base.Awake();
        // A duplicate instance stops here, so only the surviving singleton applies the user audio
        // settings; this call expects an MMSoundManager on the same GameObject.
        if (Instance != this) return;
        RuntimeUserSettings.ApplyAudioTo(GetComponent<MMSoundManager>());
    }


    void OnApplicationQuit()
    {
        Manager.StopAllSounds();
    }

    void Update()
    {
        // Uses the realtime gameplay clock, the same clock PlaySFXAudio registers with, so batch
        // windows keep running while gameplay time is scaled or paused.
        float now = GameplayClock.Realtime.Now;
        FlushDueSfx(now);
    }
    
    void Start()
    {
        RuntimeUserSettings.ApplyAudioTo(Manager);
        BaseEvent<SFXEvent, AudioInfo>.Register(HandleSFX);
        BaseEvent<UIAudioEvent, AudioInfo>.Register(HandleUIAudio);
        BaseEvent<RestartGameEvent>.Register(HandleRestart);
        GameStateEvent.OnAfterStateChange += HandleStateChange;
        PlayerDeathState.OnPlayerDeath += HandlePlayerDeath;

        // Both mixer parameters are set directly, without a tween, so the game starts with the
        // filter open and normal pitch even if the mixer asset was saved with other values.
        Manager.settingsSo.MusicAudioMixerGroup.audioMixer.SetFloat(lowPass, 22000);
        Manager.settingsSo.MusicAudioMixerGroup.audioMixer.SetFloat(musicPitch, 1);
    }

    void OnDestroy()
    {
        BaseEvent<SFXEvent, AudioInfo>.Unregister(HandleSFX);
        BaseEvent<UIAudioEvent, AudioInfo>.Unregister(HandleUIAudio);
        BaseEvent<RestartGameEvent>.Unregister(HandleRestart);
        GameStateEvent.OnAfterStateChange -= HandleStateChange;
        PlayerDeathState.OnPlayerDeath -= HandlePlayerDeath;
    }

    #region Music

    /// <summary>
    /// Play a music track by Level and RoomType (looked up from AudioData).
    /// </summary>
    public void PlayMusic(LevelType level, RoomType roomType)
    {
        // An unknown level and room pair plays nothing and leaves the current music running.
        if (!audioData.TryGetMusicInfo(level, roomType, out MusicInfo info))
        {
            return;
        }

        PlayMusic(info);
    }

    /// <summary>
    /// Play a music track from a MusicInfo struct.
    /// Delegates to <see cref="AudioReference.LoadMusicAsync"/> for asynchronous loading and shared caching.
    /// </summary>
    public async UniTaskVoid PlayMusic(MusicInfo info)
    {
        // Fire-and-forget; a null clip from the loader is dropped by the clip check in
        // PlayInternal.
        AudioClip clip = await AudioReference.LoadMusicAsync(info);
        PlayInternal(clip, info.Loop, info.VolumeOffset, info.FadeIn);
    }

    /// <summary>
    /// Plays a music track from an AudioReference using Addressables.
    /// Automatically loads and caches the clip, then plays it with optional looping and volume settings.
    /// </summary>
    /// <param name="reference">AudioReference containing the clip address and playback settings.</param>
    public async UniTask PlayMusic(AudioReference reference)
    {
        if (reference == null) return;

        // Ensure there's an Addressables key set
        var audioClipReference = AudioReference.GetFinalClipReference(reference);
        // A missing or invalid Addressables key returns before any load, so the current track
        // keeps playing.
        if (audioClipReference == null || !audioClipReference.RuntimeKeyIsValid())
        {
            return;
        }

        AudioClip clip = await reference.LoadMusicAsync();
        if (clip == null) return;

        PlayInternal(clip, reference.Loop, reference.VolumeOffset, reference.FadeIn);
    }

    /// <summary>
    /// Every music path ends here. A new clip fades in on its own source while the old source fades
    /// out and is freed afterwards, so two sources overlap for up to FadeOutDuration.
    /// </summary>
    private void PlayInternal(AudioClip clip, bool loop, float volumeOffset, bool fadeIn)
    {
        try
        {
            // Runs before the early return, so a pitch lowered by HandlePlayerDeath is tweened
            // back to 1 even when the requested track is already the one playing.
            KillAndSetFloat(musicPitch, 1.0f);

            // Asking for the clip that is already playing does not restart it.
            if (!clip || (musicSource && musicSource.clip == clip && musicSource.isPlaying))
            {
                return;
            }

            // Cancels a pending intro-to-loop switch, so a loop queued for an older intro cannot
            // replace this new track.
            if (currentMusicCoroutine != null)
            {
                Instance.StopCoroutine(currentMusicCoroutine);
                currentMusicCoroutine = null;
            }
            
            if(musicSource && musicSource.isPlaying)
            {
                AudioSource oldSource = musicSource;
                Manager.FadeSound(oldSource, audioData.FadeOutDuration, oldSource.volume, 0f, audioData.FadeOutTweenType);
                // The source is freed only after the fade has had its full duration; the null
                // check skips it if the source was destroyed in the meantime.
                DOVirtual.DelayedCall(audioData.FadeOutDuration, () => { if (oldSource) Manager.FreeSound(oldSource); });
            }

            // Volume is 1 plus the offset, e.g. an offset of -0.25 plays at 0.75. The source is
            // persistent, so HandleRestart's FreeAllSoundsButPersistent leaves music playing.
            musicSource = Manager.PlaySound(
                clip,
                MMSoundManager.MMSoundManagerTracks.Music,
                Vector3.zero,
                loop,
                1f + volumeOffset,
                ID: 0,
                fade: fadeIn,
                fadeInitialVolume: 0,
                fadeDuration: audioData.FadeInDuration,
                fadeTween: audioData.FadeInTweenType,
                persistent: true
            );
        }
        catch (System.Exception e)
        {
            // Any failure in the crossfade is logged and swallowed, so the awaiting caller never
            // sees it.
            Debug.LogError("[PlayMusic] Exception: " + e.Message);
        }

    }

    /// <summary>
    /// Play intro clip, then play loop clip.
    /// </summary>
    public async UniTaskVoid PlayMusic(AudioReference intro, AudioReference loop)
    {
        if (intro == null)
        {
            Debug.LogWarning("[PlayMusic] PlayMusic: intro is null");
            return;
        }

        if (loop == null)
        {
            Debug.LogWarning("[PlayMusic] PlayMusic: loop is null");
        }
        else
        {
            // Starts loading the loop while the intro loads and plays, so it is more likely to be
            // ready when the intro ends.
            loop.PreLoadMusic();
        }

        // A null loop still lets the intro play; only the loop step is skipped.
        await PlayMusic(intro);

        if (loop == null)
            return;

        // The intro clip is fetched again from the shared cache so it can be compared with what
        // musicSource is actually playing.
        AudioClip introClip = await AudioReference.Cache.LoadAsync(intro.AudioClipReference);

        // A newer track replaced the intro while it was loading, so no loop follows it.
        if (!musicSource || musicSource.clip != introClip)
            return;

        if (currentMusicCoroutine != null)
        {
            StopCoroutine(currentMusicCoroutine);
        }

        currentMusicCoroutine = StartCoroutine(PlayLoopAfterIntroCoroutine(introClip, loop));
    }

    /// <summary>
    /// Waits one intro length in real time, then starts the loop through the normal PlayMusic path,
    /// which crossfades from the intro.
    /// </summary>
    IEnumerator PlayLoopAfterIntroCoroutine(AudioClip introClip, AudioReference loop)
    {
        // The 0.01 second floor keeps the wait positive for a zero-length clip.
        float introLength = Max(0.01f, introClip.length);
        yield return new WaitForSecondsRealtime(introLength);
        PlayMusic(loop);
    }
    #endregion

    #region PlaySFX

    /// <summary>
    /// Holds the open batch for each clip between Register and the flush that ends it.
    /// </summary>
    private readonly SfxRequestAggregator sfxRequestAggregator = new SfxRequestAggregator();
    /// <summary>
    /// Reused by every flush and cleared at its start, so no list is allocated per frame.
    /// </summary>
    private readonly List<SfxAggregationPlayback> dueSfxPlaybacks = new List<SfxAggregationPlayback>();

    public void PlaySFXAudio(AudioClip clip, float pitch = 1, float volume = 1)
    {
        PlaySFXAudio(clip, pitch, volume, null, null);
    }

    internal void PlaySFXAudioForDiagnostics(AudioClip clip, AudioClip clusterClip, AudioClip weightClip, float pitch = 1, float volume = 1)
    {
        PlaySFXAudio(clip, pitch, volume, clusterClip, weightClip);
    }

    /// <summary>
    /// Only the first request in a batch produces a sound right away, at the aggregator's base
    /// volume multiplier; later requests for the same clip within the window make no sound here and
    /// only raise the batch's count and peak volume.
    /// </summary>
    private void PlaySFXAudio(AudioClip clip, float pitch, float volume, AudioClip clusterClip, AudioClip weightClip)
    {
        if (!clip) return;

        float now = GameplayClock.Realtime.Now;
        // Flushing first means a batch whose window has already ended is played out before this
        // request is registered, so the request opens a fresh batch instead of joining the expired
        // one.
        FlushDueSfx(now);

        SfxAggregationRegistration registration = sfxRequestAggregator.Register(
            clip,
            now,
            pitch,
            volume,
            audioData.SfxMergeDuration,
            audioData.SfxAggregationBaseVolumeMultiplier,
            audioData.SfxAggregationMaxVolumeMultiplier,
            audioData.SfxAggregationMinPitchMultiplier,
            audioData.SfxAggregationCurvePower,
            audioData.SfxAggregationMaxHitCount,
            clusterClip,
            weightClip);

        if (!registration.StartsNewBatch)
        {
            return;
        }

        // The returned source is handed to the aggregator only for diagnostics.
        AudioSource source = PlayAudioInternal(clip, MMSoundManager.MMSoundManagerTracks.Sfx, registration.Pitch, registration.Volume);
        sfxRequestAggregator.AttachMainVoice(clip, source);
    }

    /// <summary>
    /// Called every frame from Update and before each new effect request.
    /// </summary>
    private void FlushDueSfx(float now)
    {
        dueSfxPlaybacks.Clear();
        sfxRequestAggregator.CollectDue(now, dueSfxPlaybacks);
        foreach (SfxAggregationPlayback playback in dueSfxPlaybacks)
        {
            PlayAggregatedSfx(playback);
        }
    }

    /// <summary>
    /// The main voice already played when the batch started, so a flush plays only extras. A batch
    /// of one request gets none, since every threshold in BuildPlayback is at least 2.
    /// </summary>
    private void PlayAggregatedSfx(SfxAggregationPlayback playback)
    {
        // The second pulse is panned slightly left and plays at once; the third is panned right by
        // the same amount and follows after PulseSpacing.
        if (playback.ExtraPulseCount >= 1)
        {
            AudioSource secondSource = PlayAudioInternal(
                playback.Clip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                playback.SecondPulsePitch,
                playback.SecondPulseVolume,
                -0.12f);
            sfxRequestAggregator.AttachPulseVoice(playback.Clip, secondSource);
        }

        if (playback.ExtraPulseCount >= 2)
        {
            StartCoroutine(PlayDelayedThirdSfxPulse(playback));
        }

        AudioSource clusterSource = null;
        // Cluster and weight voices sit at smaller opposite pans, -0.08 and 0.08, so the layers
        // spread across the stereo field.
        if (playback.ClusterClip)
        {
            clusterSource = PlayAudioInternal(
                playback.ClusterClip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                playback.ClusterPitch,
                playback.ClusterVolume,
                -0.08f);
        }

        AudioSource weightSource = null;
        if (playback.WeightClip)
        {
            weightSource = PlayAudioInternal(
                playback.WeightClip,
                MMSoundManager.MMSoundManagerTracks.Sfx,
                playback.WeightPitch,
                playback.WeightVolume,
                0.08f);
        }

        // Either voice may be null here, which overwrites any earlier voices in the diagnostic
        // entry.
        sfxRequestAggregator.AttachEnhancementVoices(playback.Clip, clusterSource, weightSource);
    }

    /// <summary>
    /// Realtime wait, so the spacing holds under time scaling. StopAllCoroutines in HandleRestart
    /// cancels a pending third pulse.
    /// </summary>
    private IEnumerator PlayDelayedThirdSfxPulse(SfxAggregationPlayback playback)
    {
        yield return new WaitForSecondsRealtime(playback.PulseSpacing);
        AudioSource thirdSource = PlayAudioInternal(
            playback.Clip,
            MMSoundManager.MMSoundManagerTracks.Sfx,
            playback.ThirdPulsePitch,
            playback.ThirdPulseVolume,
            0.12f);
        sfxRequestAggregator.AttachPulseVoice(playback.Clip, thirdSource);
    }

    internal void BeginSfxAggregationDiagnostics()
    {
        sfxRequestAggregator.BeginDiagnostics();
    }

    internal SfxAggregationDiagnosticsSnapshot GetSfxAggregationDiagnostics()
    {
        return sfxRequestAggregator.GetDiagnosticsSnapshot();
    }

    internal void EndSfxAggregationDiagnostics()
    {
        sfxRequestAggregator.EndDiagnostics();
    }

    /// <summary>
    /// Unified audio playback interface that supports all audio types.
    /// </summary>
    public void PlayAudio(AudioClip clip, MMSoundManager.MMSoundManagerTracks tracks, float pitch = 1, float volume = 1)
    {
        PlayAudioInternal(clip, tracks, pitch, volume);
    }

    /// <summary>
    /// Every effect and UI sound goes through here as a one-shot, centred, non-looping,
    /// non-persistent sound with no fade.
    /// </summary>
    private AudioSource PlayAudioInternal(AudioClip clip, MMSoundManager.MMSoundManagerTracks tracks, float pitch, float volume, float panStereo = 0f)
    {
        return Manager.PlaySound(
            clip,
            tracks,
            Vector3.zero,
            false,
            volume,
            ID: 0,
            fade: false,
            fadeInitialVolume: 0f,
            fadeDuration: 1f,
            fadeTween: null,
            persistent: false,
            recycleAudioSource: null,
            audioGroup: null,
            pitch: pitch,
            panStereo: panStereo
        );
    }

    #endregion

    public void PlaySFXAudio(AudioClip[] clips, float volume = 1f)
    {
        if (clips == null || clips.Length == 0) return;
        // The integer overload excludes the upper bound, so the index is always within the array.
        int randomIndex = Random.Range(0, clips.Length);
        PlaySFXAudio(clips[randomIndex], 1, volume);
    }

    public void PlayRandomSFXAudio(AudioClip clip, float volume = 1f)
    {
        // The random pitch only sets the batch's base pitch when this request starts a new batch;
        // merged requests do not change it.
        float randomPitch = Random.Range(audioData.MIN_PITCH, audioData.MAX_PITCH);
        PlaySFXAudio(clip, randomPitch, volume);
    }

    /// <summary>
    /// Plays combat-related SFX with a random pitch and an additional multiplier for combat impact intensity.
    /// </summary>
    /// <param name="clip">The audio clip to play.</param>
    /// <param name="volume">The playback volume.</param>
    public void PlayCombatSFXAudio(AudioClip clip, float volume = 1f)
    {
        // The product can go outside the usual pitch range; Register clamps it to 0.01–3.
        float combatPitch = Random.Range(audioData.MIN_PITCH, audioData.MAX_PITCH) * CombatImpactProfile.Current.AudioPitch;
        PlaySFXAudio(clip, combatPitch, volume);
    }

    /// <summary>
    /// Wait muffles the music by moving the low-pass cutoff to LowPassValue; every other state
    /// returns it to 22000, which leaves the filter effectively open.
    /// </summary>
    void HandleStateChange(object sender, GameState state)
    {
        if (state == GameState.Wait)
        {
            KillAndSetFloat(lowPass, audioData.LowPassValue);
        }
        else
        {
            KillAndSetFloat(lowPass, 22000);
        }
    }

    public void PlayNormalLowPass()
    {
        KillAndSetFloat(lowPass, 22000);
    }

    /// <summary>
    /// The lowered pitch holds until the next PlayInternal call tweens it back to 1.
    /// </summary>
    void HandlePlayerDeath()
    {
        KillAndSetFloat(musicPitch, audioData.MusicRestartPitchValue);
    }

    /// <summary>
    /// Stops the intro-to-loop wait and any pending third pulses, frees every non-persistent sound
    /// and drops open batches. Music survives because it was started as persistent.
    /// </summary>
    void HandleRestart()
    {
        StopAllCoroutines();
        Manager.FreeAllSoundsButPersistent();
        sfxRequestAggregator.Clear();
    }

    /// <summary>
    /// Works only on parameters exposed on the music group's mixer; an unexposed name makes
    /// GetFloat fail and the call does nothing. With the default duration of 1, each change ramps
    /// linearly over one second from the current value.
    /// </summary>
    private void KillAndSetFloat(string property, float value, float duration = 1f)
    {
        var mixer = Manager.settingsSo.MusicAudioMixerGroup.audioMixer;

        // 1. Read the current exposed value
        if (!mixer.GetFloat(property, out float currentValue))
            return;

        // 2. If it's already at the correct value, do nothing (level-triggered)
        if (Mathf.Approximately(currentValue, value))
            return;

        // 3. Kill any existing tween targeting this property
        //    Using DOTween.Kill with the mixer + prop ensures per-property exclusivity
        DOTween.Kill(mixer, property);

        // 4. Start a new tween on that same property
        mixer.DOSetFloat(property, value, duration)
              .SetEase(Ease.Linear)
              .SetUpdate(true)           // ignores Time.timeScale
              .SetId(property);          // gives this tween an "ID" that links to the property
    }

    private void HandleSFX(AudioInfo info)
    {
        PlaySfxInfo(info, 1f);
    }

    /// <summary>
    /// Plays combat-related SFX with the shared combat pitch offset.
    /// </summary>
    /// <param name="info">The audio info to play.</param>
    public void PlayCombatSFXAudio(AudioInfo info)
    {
        PlaySfxInfo(info, CombatImpactProfile.Current.AudioPitch);
    }

    /// <summary>
    /// Sends effect info through the aggregator, passing the info's multi-hit clips in as the
    /// cluster and weight layers.
    /// </summary>
    private void PlaySfxInfo(AudioInfo info, float pitchMultiplier)
    {
        if (!info.AudioClip)
        {
            return;
        }

        // Volume is 1 plus the offset, e.g. an offset of 0.2 requests 1.2; Register later caps the
        // played volume at 1.
        float VolumeScale = 1 + info.VolumeOffset;
        // With NoRandomPitch the multiplier alone sets the pitch, e.g. 1 for HandleSFX.
        float RandomPitch = info.NoRandomPitch ? 1f : Random.Range(audioData.MIN_PITCH, audioData.MAX_PITCH);

        PlaySFXAudio(info.AudioClip, RandomPitch * pitchMultiplier, VolumeScale, info.MultiHitAudioClip, info.MultiHitWeightAudioClip);
    }

    /// <summary>
    /// UI sounds bypass the aggregator, so rapid repeats of a UI clip each play in full.
    /// </summary>
    private void HandleUIAudio(AudioInfo info)
    {
        AudioClip clip = info.AudioClip;
        if (!clip)
        {
            return;
        }

        float pitch = info.NoRandomPitch
            ? 1f
            : Random.Range(audioData.MIN_PITCH, audioData.MAX_PITCH);

        float offset = info.VolumeOffset;
        // With RandomVolume the offset becomes a spread, e.g. an offset of 0.2 gives a volume
        // between 0.8 and 1.2; without it the volume is a fixed 1.2.
        float volume = info.RandomVolume
            ? Random.Range(1f - offset, 1f + offset)
            : 1f + offset;

        PlayAudio(clip, MMSoundManager.MMSoundManagerTracks.UI, pitch, volume);
    }
}
