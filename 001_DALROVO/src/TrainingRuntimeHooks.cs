/*
 * After the first scene loads, attaches one handler to the room-exit event. When the player leaves
 * a room during active training, the handler resets training and then clears the stored context.
 */
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 训练模式的事件订阅入口，退出房间时调用 ResetTraining。
    /// </summary>
    public static class TrainingRuntimeHooks
    {
        /// <summary>
        /// Guard so that repeated Subscribe calls do not attach HandleExitRoom more than once.
        /// </summary>
        static bool subscribed;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Subscribe()
        {
            if (subscribed) return;
            subscribed = true;
            POBSceneManager.OnExitRoom += HandleExitRoom;
        }

        static void HandleExitRoom()
        {
            if (!TrainingService.IsTrainingActive) return;
            // The reset runs before ClearContext, so it runs while the context still exists.
            TrainingService.ResetTraining();
            TrainingService.ClearContext();
        }
    }
}
