// Stand-in for Unity's engine (UnityEngine): animation clips and controllers. Nothing is animated; a clip
// keeps its length and settings, and an override controller keeps the clips put in place of others.
namespace UnityEngine
{
    public class Motion : Object { }

    public sealed class AnimationEvent
    {
    }

    public class AnimationClip : Motion
    {
        public float length { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
    }

    public class RuntimeAnimatorController : Object
    {
        /// <summary>The clip that plays for a state of that name, if the controller has one (a controller
        /// asset's states don't stand here, so only an override controller's clips are found).</summary>
        internal virtual AnimationClip ClipNamed(string name) => null;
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

        internal override AnimationClip ClipNamed(string name) =>
            this[name] ?? runtimeAnimatorController?.ClipNamed(name);
    }
}
