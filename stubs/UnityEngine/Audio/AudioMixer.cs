// Stand-in for Unity's engine (UnityEngine.Audio): mixers and their groups. Nothing is mixed; a mixer keeps
// the values set on its parameters and reads them back.
namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        private readonly ValueMap<string, float> values = new ValueMap<string, float>();

        /// <summary>Sets the parameter; the stand-in's mixer takes any name (there is no asset to list them).</summary>
        public bool SetFloat(string name, float value)
        {
            if (string.IsNullOrEmpty(name)) return false;
            values.Set(name, value);
            return true;
        }

        /// <summary>The value last set on the parameter; false for one that was never set.</summary>
        public bool GetFloat(string name, out float value) => values.TryGet(name ?? "", out value);
    }

    public class AudioMixerGroup : Object
    {
        public AudioMixer audioMixer { get; internal set; }
    }
}
