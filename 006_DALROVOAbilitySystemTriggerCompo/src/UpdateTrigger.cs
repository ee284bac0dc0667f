/*
 * Fires the ability on a repeating timer instead of an outside event. OnAdd hooks HandleUpdate to
 * a TimerNotifier started with UpdateDuration. It then subscribes to the core's effective time
 * scale and applies the current value at once, so the timer follows the core's speed from the
 * start. OnRemove undoes these steps.
 */
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "定时轮询",
        "按固定时间间隔轮询触发，适合持续效果和定时结算。",
        "UpdateTrigger 不依赖外部事件，会以固定周期重复触发。适合光环、DoT/HoT、资源回复、定时扫描目标或常驻召唤补召。"
    )]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class UpdateTriggerData : TriggerComponentData<UpdateTrigger>
    {
        [field: Min(0.1f)] [field: SerializeField] public float UpdateDuration { get; private set; } = 0.1f;
    }

    public class UpdateTrigger : TriggerComponent<UpdateTriggerData>
    {
        private readonly TimerNotifier updateTimer = new();

        public override void OnAdd()
        {
            updateTimer.OnNotify += HandleUpdate;
            updateTimer.Start(data.UpdateDuration);
            core.EffectiveTimeScaleChanged += SyncTimerToCoreTimeScale;
            SyncTimerToCoreTimeScale(core.EffectiveTimeScale);
        }

        public override void OnRemove()
        {
            // Unsubscribing before Stop keeps a late time-scale change from calling Resume on the
            // stopped timer.
            core.EffectiveTimeScaleChanged -= SyncTimerToCoreTimeScale;
            updateTimer.Stop();
            updateTimer.OnNotify -= HandleUpdate;
        }

        private void SyncTimerToCoreTimeScale(float speed)
        {
            updateTimer.SetTimeScale(speed);
            // A scale of zero or below pauses the timer outright, so a frozen core gets no ticks
            // until its scale rises above zero again.
            if (speed <= 0f)
            {
                updateTimer.Pause();
            }
            else
            {
                updateTimer.Resume();
            }
        }

        private void HandleUpdate()
        {
            Trigger(core);
        }
    }
}
