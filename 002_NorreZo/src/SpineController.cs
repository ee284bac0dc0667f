/*
 * Plays a Spine animation on track 0 at a given speed, replacing what that track was playing; the
 * public assets supply the clips.
 */
using Spine;
using Spine.Unity;
using UnityEngine;

public class SpineController : MonoBehaviour
{
    public SkeletonAnimation skeletonAnimation;
    public AnimationReferenceAsset idle, run, hurt, attackReady, attack, attackOver;

    public void SetAnimation(AnimationReferenceAsset animation, bool loop, float timeScale)
    {
        TrackEntry trackEntry = skeletonAnimation.state.SetAnimation(0, animation, loop);
        trackEntry.TimeScale = timeScale;
    }
}
