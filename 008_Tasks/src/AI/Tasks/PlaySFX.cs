/*
 * Behavior tree actions that play audio through the persistent AudioManager. PlaySFX plays a clip,
 * optionally with random pitch, then stays Running until its duration has elapsed on the clock of
 * the nearest Core. POBPlayMusic passes the music info to the manager and succeeds in a single
 * tick.
 */
using BehaviorDesigner.Runtime;
using BehaviorDesigner.Runtime.Tasks;
using DALROVO;
using DALROVO.CoreSystem;


using UnityEngine;
using UnityEngine.SceneManagement;

namespace AI.Tasks
{
    public class PlaySFX : Action
    {
        public SharedFloat duration = 0f; 
        public SharedObject audioClip;
        public SharedBool randomPitch;

        float startTime;
        /// <summary>
        /// Starts as real time. OnStart replaces it with the clock of the Core found on this
        /// object, else a parent, else a child, searched in that order.
        /// </summary>
        IGameplayClock gameplayClock = GameplayClock.Realtime;
        
        public override void OnStart()
        {
            // With no clip assigned, nothing plays and OnStart returns before the clock and start
            // time are set.
            if(!audioClip.Value)
                return;
            
            if(randomPitch.Value)
                PersistentSingleton<AudioManager>.Instance.PlayRandomSFXAudio((AudioClip)audioClip.Value, 1);

            else
                PersistentSingleton<AudioManager>.Instance.PlaySFXAudio((AudioClip)audioClip.Value);
            
            gameplayClock = GameplayClock.For(gameObject.TryGetComponent(out Core ownCore) ? ownCore : gameObject.GetComponentInParent<Core>() ?? gameObject.GetComponentInChildren<Core>());
            startTime = gameplayClock.Now;
        }

        public override TaskStatus OnUpdate()
        {
            // A duration of 0 succeeds on the first update.
            return gameplayClock.Now - startTime >= duration.Value ? TaskStatus.Success : TaskStatus.Running;
        }

        public override void OnReset()
        {
            duration = 0;
            audioClip = null;
            randomPitch = false;
        }
    }

    public class POBPlayMusic : Action
    {
        [SerializeField] SharedMusic musicInfo;

        public override TaskStatus OnUpdate()
        {
            // Music that can't be resolved is skipped, but the task still reports Success, the
            // same as when the music plays.
            if (!AudioReference.CanResolveMusic(musicInfo.Value))
                return TaskStatus.Success;

            PersistentSingleton<AudioManager>.Instance.PlayMusic(musicInfo.Value);
            return TaskStatus.Success;
        }
    }
}
