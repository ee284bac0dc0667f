/*
 * At startup, registers a quest-runtime view whose refresh re-applies the selected drone to the
 * player's abilities. The registration is undone when Unity resets subsystems.
 */
using UnityEngine;

namespace DALROVO
{
    internal static class DroneUnlockRuntimeRefresh
    {
        private static DroneQuestView questView;

        /// <summary>
        /// SubsystemRegistration runs before BeforeSceneLoad, so a view left over in static state
        /// is unregistered before Register adds a new one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            if (questView != null)
                POBQuestRuntime.UnregisterView(questView);

            questView = null;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Register()
        {
            if (questView == null)
                questView = new DroneQuestView();

            POBQuestRuntime.RegisterView(questView);
        }

        /// <summary>
        /// Refresh forwards to RefreshRuntimeGrantIfPlayerExists, so it is harmless when no player
        /// is loaded.
        /// </summary>
        private sealed class DroneQuestView : IPOBQuestView
        {
            public void Refresh()
            {
                DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
            }
        }
    }
}
