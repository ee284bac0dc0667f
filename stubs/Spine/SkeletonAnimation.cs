// Stand-in for Spine's Unity runtime (Spine.Unity): the skeleton components, the data asset and
// animation references. SkeletonAnimation advances its AnimationState each Update by the scaled
// frame time times its timeScale; meshes are not built.
using System;
using UnityEngine;

namespace Spine.Unity
{
    public class SkeletonDataAsset : ScriptableObject
    {
        /// <summary>What Spine reads from the exported skeleton file; set directly here.</summary>
        public SkeletonData skeletonData = new SkeletonData();
        public float defaultMix;

        public SkeletonData GetSkeletonData(bool quiet) => skeletonData;
    }

    public class AnimationReferenceAsset : ScriptableObject
    {
        public SkeletonDataAsset skeletonDataAsset;
        public string animationName;

        public Animation Animation => skeletonDataAsset != null ? skeletonDataAsset.GetSkeletonData(true)?.FindAnimation(animationName) : null;

        public static implicit operator Animation(AnimationReferenceAsset asset) => asset?.Animation;
    }

    /// <summary>Marks a string field as naming an animation of the skeleton.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SpineAnimation : Attribute { }

    public class SkeletonRenderer : MonoBehaviour
    {
        public SkeletonDataAsset skeletonDataAsset;

        public bool valid { get; protected set; }

        public virtual void Initialize(bool overwrite, bool quiet = false)
        {
            if (valid && !overwrite) return;
            valid = skeletonDataAsset != null && skeletonDataAsset.GetSkeletonData(quiet) != null;
        }

        protected virtual void Awake() => Initialize(false);
    }

    public class SkeletonAnimation : SkeletonRenderer
    {
        public AnimationState state;
        public float timeScale = 1f;

        public AnimationState AnimationState => state;

        public override void Initialize(bool overwrite, bool quiet = false)
        {
            if (valid && !overwrite) return;
            base.Initialize(true, quiet);
            state = valid
                ? new AnimationState(new AnimationStateData(skeletonDataAsset.GetSkeletonData(quiet)) { DefaultMix = skeletonDataAsset.defaultMix })
                : null;
        }

        protected virtual void Update()
        {
            state?.Update(Time.deltaTime * timeScale);
        }
    }
}
