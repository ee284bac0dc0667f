/*
 * Tutorial NPC that plays a scripted slash sequence when the player interacts with it, and ends
 * the sequence by killing the player. EnableInteraction starts the animation and shows the air
 * object. Events from the animation handler in the NPC's children then fire shockwaves, sounds,
 * feedback players and changes to the sun light. The handler subscription made in Start is removed
 * in OnDestroy.
 */
using DG.Tweening;
using MoreMountains.Feedbacks;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    public class NPCTutorial : NPCPickup
    {
        AnimationEventHandler handler;

        [SerializeField]
        private MMF_Player startFB, finishFB;

        [SerializeField]
        GameObject slashAnim;

        [SerializeField]
        GameObject air;

        [SerializeField]
        AudioInfo start, slash, finish, afterFinish;

        [SerializeField]
        Vector3 slashPos;

        void Start()
        {
            // The handler is looked up once here and kept so that OnDestroy can unsubscribe from
            // it.
            handler = GetComponentInChildren<AnimationEventHandler>();
            handler.OnAnimationEvent += HandleAnimationEvent;

        }

        protected override void OnEnable()
        {
            base.OnEnable();
            // The air object is hidden every time the NPC is enabled and stays hidden until
            // EnableInteraction shows it.
            air.SetActive(false);

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            handler.OnAnimationEvent -= HandleAnimationEvent;
        }

        void HandleAnimationEvent(AnimationEventType eventType)
        {
            var sun = RenderSettings.sun;
            if (eventType == AnimationEventType.Anticipation)
            {
                EffectManager.ShockWave(transform.position, SizeType.Small);
                // Dims the scene sun to 0.1 over one second; the FeedBacks event brings it back to
                // 1 over 0.2 seconds.
                sun.DOIntensity(0.1f, 1);
                BaseEvent<SFXEvent, AudioInfo>.Trigger(start);
                startFB.PlayFeedbacks();
            }

            // Compares against the enum's zero value, whichever member that is.
            if (eventType == default(AnimationEventType))
            {
                EffectManager.ShockWave(transform.position, SizeType.Large);
                startFB.PlayFeedbacks();

                // Spawns the slash prefab from the pool at the serialized world position slashPos,
                // not at a position relative to the NPC.
                AssetsManager.Spawn(slashAnim, slashPos, PoolType.Generic);

            }

            if (eventType == AnimationEventType.AttackStart)
            {
                BaseEvent<SFXEvent, AudioInfo>.Trigger(slash);
            }

            if (eventType == AnimationEventType.AttackFinish)
            {
                BaseEvent<SFXEvent, AudioInfo>.Trigger(finish);
            }

            if (eventType == AnimationEventType.FeedBacks)
            {
                sun.DOIntensity(1, 0.2f);
                finishFB.PlayFeedbacks();
                BaseEvent<SFXEvent, AudioInfo>.Trigger(afterFinish);
            }

            if (eventType == AnimationEventType.AnimationFinished)
            {

                // Ends the tutorial by killing the player through its Death core component,
                // skipping the usual death event.
                Player.Instance.Core.GetCoreComponent<Death>().DieWithOutDeathEvent();

            }
        }

        public override void EnableInteraction()
        {
            // anim, StartTrigger and SetInteractTrigger are inherited from NPCPickup; the interact
            // trigger is switched off once the animation has been started.
            anim.SetTrigger(StartTrigger);
            air.SetActive(true);
            SetInteractTrigger(false);
        }
    }
}
