// Stand-in for Unity's engine (UnityEngine): animation clips and controllers. Nothing is animated; a clip
// keeps its length and settings, and an override controller keeps the clips put in place of others.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Motion : Object { }

    public sealed class AnimationEvent
    {
        public float time { get; set; }
        public string functionName { get; set; } = "";
        public string stringParameter { get; set; } = "";
        public float floatParameter { get; set; }
        public int intParameter { get; set; }
        public Object objectReferenceParameter { get; set; }
    }

    public class AnimationClip : Motion
    {
        public float length { get; set; }
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool isLooping => wrapMode == WrapMode.Loop || wrapMode == WrapMode.PingPong;
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        internal readonly List<AnimationClip> clips = new List<AnimationClip>();

        public virtual AnimationClip[] animationClips => clips.ToArray();

        /// <summary>The clip that plays for a state of that name, if the controller has one.</summary>
        internal virtual AnimationClip ClipNamed(string name) => clips.FirstOrDefault(c => c != null && c.name == name);
    }

    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        private readonly ValueMap<string, AnimationClip> overrides = new ValueMap<string, AnimationClip>();

        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        /// <summary>The clip put in place of the controller's clip of that name (null when none is).</summary>
        public AnimationClip this[string name]
        {
            get => overrides.TryGet(name, out var clip) ? clip : null;
            set { if (value == null) overrides.Remove(name); else overrides.Set(name, value); }
        }

        public AnimationClip this[AnimationClip clip]
        {
            get => clip == null ? null : this[clip.name];
            set { if (clip != null) this[clip.name] = value; }
        }

        public override AnimationClip[] animationClips =>
            (runtimeAnimatorController?.animationClips ?? new AnimationClip[0]).Select(c => c != null && this[c.name] != null ? this[c.name] : c).ToArray();

        internal override AnimationClip ClipNamed(string name) =>
            this[name] ?? runtimeAnimatorController?.ClipNamed(name);
    }
}
