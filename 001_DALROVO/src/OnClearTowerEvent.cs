/*
 * Holds back the tower-cleared event until the panel manager reports the tower panel registered,
 * then raises the base event with the level type. Listeners on that panel are then in place before
 * it fires. Trigger returns at once and does not wait for this.
 */
using UnityEngine;
using PixelCrushers;
using Cysharp.Threading.Tasks;

namespace DALROVO
{
    public class OnClearTowerEvent : BaseEvent<OnClearTowerEvent, TowerLevelType>
    {
        public static void Trigger(TowerLevelType levelType)
        {
            TriggerWhenReadyAsync(levelType).Forget();
        }

        static async UniTaskVoid TriggerWhenReadyAsync(TowerLevelType levelType)
        {
            try
            {
                // With no panel manager instance, the check is skipped and the event fires
                // directly. A failed registration or an exception logs an error and drops the
                // event.
                if (MonoSingleton<PanelManager>.Instance
                    && !await MonoSingleton<PanelManager>.Instance
                        .EnsureRegisteredPanelAsync(POBPanelKey.TowerPanel))
                {
                    Debug.LogError("[OnClearTowerEvent] TowerPanel could not be registered.");
                    return;
                }
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[OnClearTowerEvent] Failed to prepare TowerPanel: {ex.Message}");
                return;
            }

            BaseEvent<OnClearTowerEvent, TowerLevelType>.Trigger(levelType);
        }
    }
}
