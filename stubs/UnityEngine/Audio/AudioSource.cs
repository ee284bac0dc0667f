// Stand-in for Unity's engine (UnityEngine): audio. Nothing is heard; a source keeps its settings, and its
// playing state and position follow the audio clock (AudioSettings.dspTime) against its clip's length.
namespace UnityEngine
{
    /// <summary>
    /// Audio settings are only stored here: volume, mute, the mixer group, a clip's stream flag and
    /// a one-shot's volumeScale change nothing, unlike Unity, which plays and mixes with them.
    /// </summary>
    public static class AudioSettings
    {
        /// <summary>The audio clock in seconds: it runs with the player loop's real time, not timeScale.</summary>
        public static double dspTime => Time.realtimeSinceStartupAsDouble;
    }

    public sealed class AudioClip : Object
    {
        private AudioClip() { }

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        [System.NonSerialized] private bool playing, paused;
        [System.NonSerialized] private double startDsp, oneShotEnd;
        [System.NonSerialized] private float offset, pausedAt;

        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool mute { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        private static double Now => AudioSettings.dspTime;

        /// <summary>Where playback is in the clip, in seconds.</summary>
        public float time
        {
            get
            {
                if (!playing) return offset;
                // Pitch counts by its absolute value, so a negative pitch still moves playback
                // forward, unlike Unity, where a negative pitch plays the clip backwards.
                float t = paused ? pausedAt : offset + (float)System.Math.Max(0.0, Now - startDsp) * Mathf.Abs(pitch);
                float length = clip != null ? clip.length : 0f;
                return loop && length > 0f ? t % length : Mathf.Min(t, length);
            }
            set
            {
                offset = value;
                pausedAt = value;
                startDsp = Now;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (Now < oneShotEnd) return true;
                if (!playing || paused || clip == null) return false;
                if (loop || Now < startDsp) return true;
                return offset + (Now - startDsp) * Mathf.Abs(pitch) < clip.length;
            }
        }

        public void Play() => PlayScheduled(Now);

        public void PlayScheduled(double time)
        {
            if (clip == null) return;
            if (playing) offset = 0f;
            playing = true;
            paused = false;
            startDsp = time;
        }

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (clip == null) return;
            double end = Now + clip.length / Mathf.Max(1e-4f, Mathf.Abs(pitch));
            if (end > oneShotEnd) oneShotEnd = end;
        }

        public void Stop()
        {
            playing = paused = false;
            offset = 0f;
            oneShotEnd = 0;
        }

        public void Pause()
        {
            if (!playing || paused) return;
            pausedAt = time;
            paused = true;
        }

        public void UnPause()
        {
            if (!paused) return;
            paused = false;
            offset = pausedAt;
            startDsp = Now;
        }
    }
}
