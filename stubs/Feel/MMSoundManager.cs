// Stand-in for Feel's MoreMountains.Tools: MMSoundManager. It keeps each track's volume, the sounds it
// was asked to play (on engine AudioSources) until they end, and their fades; nothing is heard (pan is
// not kept).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace MoreMountains.Tools
{
    public struct MMSoundManagerSound
    {
        public AudioSource Source;
        public bool Persistent;
    }

    public class MMSoundManagerSettingsSO : ScriptableObject
    {
        public AudioMixerGroup MusicAudioMixerGroup;
    }

    public class MMSoundManager : MMSingleton<MMSoundManager>
    {
        public enum MMSoundManagerTracks { Sfx, Music, UI, Master, Other }

        public MMSoundManagerSettingsSO settingsSo;

        private readonly Dictionary<MMSoundManagerTracks, float> volumes = new Dictionary<MMSoundManagerTracks, float>();
        private readonly List<MMSoundManagerSound> sounds = new List<MMSoundManagerSound>();
        private readonly List<Fade> fades = new List<Fade>();

        private sealed class Fade
        {
            public AudioSource Source;
            public float Duration, Elapsed, From, To;
            public MMTweenType Tween;
        }

        /// <summary>Without settings from the inspector, the manager makes its own music group and mixer.</summary>
        protected override void Awake()
        {
            base.Awake();
            if (settingsSo == null)
            {
                settingsSo = ScriptableObject.CreateInstance<MMSoundManagerSettingsSO>();
                settingsSo.MusicAudioMixerGroup = new AudioMixerGroup { name = "Music", audioMixer = new AudioMixer { name = "MMSoundManagerAudioMixer" } };
            }
        }

        /// <summary>
        /// The stored volume is never applied to any source or mixer in this stub, unlike Feel,
        /// where setting a track's volume changes how loud that track's sounds play.
        /// </summary>
        public void SetTrackVolume(MMSoundManagerTracks track, float volume) => volumes[track] = Mathf.Clamp01(volume);

        /// <summary>
        /// The track, ID and panStereo arguments are ignored here, while Feel routes each sound by
        /// its track and sets its stereo pan.
        /// </summary>
        public AudioSource PlaySound(AudioClip audioClip, MMSoundManagerTracks mmSoundManagerTrack, Vector3 location,
            bool loop = false, float volume = 1f, int ID = 0, bool fade = false, float fadeInitialVolume = 0f,
            float fadeDuration = 1f, MMTweenType fadeTween = null, bool persistent = false,
            AudioSource recycleAudioSource = null, AudioMixerGroup audioGroup = null, float pitch = 1f, float panStereo = 0f)
        {
            if (audioClip == null)
                return null;
            AudioSource source = recycleAudioSource;
            if (source == null)
            {
                // Each sound gets a new GameObject, which is destroyed when freed, where Feel
                // draws its sources from a pool.
                var host = new GameObject("MMAudioSourceTempAudio");
                host.transform.SetParent(transform);
                source = host.AddComponent<AudioSource>();
            }
            source.transform.position = location;
            source.clip = audioClip;
            source.loop = loop;
            source.pitch = pitch;
            source.outputAudioMixerGroup = audioGroup;
            source.volume = volume;
            if (fade)
                FadeSound(source, fadeDuration, fadeInitialVolume, volume, fadeTween);
            source.Play();
            sounds.Add(new MMSoundManagerSound { Source = source, Persistent = persistent });
            return source;
        }

        /// <summary>Moves the source's volume from initialVolume to finalVolume over duration unscaled seconds.</summary>
        public void FadeSound(AudioSource source, float duration, float initialVolume, float finalVolume, MMTweenType tweenType)
        {
            if (source == null)
                return;
            fades.RemoveAll(f => f.Source == source);
            source.volume = initialVolume;
            fades.Add(new Fade { Source = source, Duration = duration, From = initialVolume, To = finalVolume, Tween = tweenType });
        }

        public void StopAllSounds()
        {
            foreach (MMSoundManagerSound sound in sounds)
                if (sound.Source != null)
                    sound.Source.Stop();
        }

        public void FreeAllSoundsButPersistent()
        {
            for (int i = sounds.Count - 1; i >= 0; i--)
            {
                if (sounds[i].Persistent)
                    continue;
                Free(sounds[i].Source);
                sounds.RemoveAt(i);
            }
        }

        /// <summary>Stops the sound and lets its source go, persistent or not.</summary>
        public void FreeSound(AudioSource source)
        {
            Free(source);
            sounds.RemoveAll(s => s.Source == source);
        }

        private void Free(AudioSource source)
        {
            if (source == null)
                return;
            source.Stop();
            fades.RemoveAll(f => f.Source == source);
            if (source.transform.parent == transform)
                Destroy(source.gameObject);
        }

        protected virtual void Update()
        {
            // Sounds that have played to their end are let go.
            for (int i = sounds.Count - 1; i >= 0; i--)
            {
                if (sounds[i].Source != null && sounds[i].Source.isPlaying)
                    continue;
                Free(sounds[i].Source);
                sounds.RemoveAt(i);
            }
            float dt = Time.unscaledDeltaTime;
            for (int i = fades.Count - 1; i >= 0; i--)
            {
                Fade fade = fades[i];
                if (fade.Source == null) { fades.RemoveAt(i); continue; }
                fade.Elapsed += dt;
                float t = fade.Duration > 0f ? Mathf.Clamp01(fade.Elapsed / fade.Duration) : 1f;
                fade.Source.volume = Mathf.LerpUnclamped(fade.From, fade.To, fade.Tween != null ? fade.Tween.Evaluate(t) : t);
                if (t >= 1f)
                    fades.RemoveAt(i);
            }
        }
    }
}
