/*
 * Drives an Animator from events raised on one integer channel. While enabled, it subscribes to
 * TriggerAnimationEvent on its channel, and each AnimationInfo it receives sets a trigger, bool or
 * integer parameter named by AnimationKey.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO.FSMSystem{
    public class AnimationEventListener : MonoBehaviour{
        [SerializeField] private int channel;
        [SerializeField] private Animator animator;

        private void Awake(){
            // With no Animator assigned in the Inspector, it uses one found on this object or its
            // children.
            if (!animator){
                animator = GetComponentInChildren<Animator>();
            }
        }

        /// <summary>
        /// Subscribing here and unsubscribing in OnDisable means only enabled listeners react to
        /// the channel.
        /// </summary>
        private void OnEnable() => TriggerAnimationEvent.Register(channel, Handle);

        private void OnDisable() => TriggerAnimationEvent.Unregister(channel, Handle);
        private void Handle(AnimationInfo info){
            if (animator == null)
                return;
            

            // Any other key type leaves the Animator unchanged.
            switch (info.AnimationKeyType){
                case AnimationKeyType.Trigger:
                    animator.SetTrigger(info.AnimationKey); 
                    break;
                case AnimationKeyType.Bool: 
                    animator.SetBool(info.AnimationKey, info.BoolValue); 
                    break;
                case AnimationKeyType.Int: 
                    animator.SetInteger(info.AnimationKey, info.IntValue); 
                    break;
            }
        }
    }
}
