/*
 * Passes gameplay kills to the quest signal facade. While the component is enabled it listens to
 * the global Death.OnDeath event, and its static methods let spawn or skill code report kills by
 * entity id.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// POB gameplay event bridge for Quest progress.
    /// Example: encounter spawn/death code can call NotifyEntityKilled("tier0_normal_001").
    /// </summary>
    public class POBQuestEventBridge : MonoBehaviour
    {
        /// <summary>
        /// Subscribing in OnEnable and unsubscribing in OnDisable keeps a disabled or destroyed
        /// bridge from handling deaths.
        /// </summary>
        private void OnEnable()
        {
            Death.OnDeath += HandleDeath;
        }

        private void OnDisable()
        {
            Death.OnDeath -= HandleDeath;
        }

        private static void HandleDeath(DamageData data)
        {
            POBQuestSignalRuntimeFacade.HandleDeath(data);
        }

        public static void NotifyEntityKilled(string entityId, int amount = 1)
        {
            POBQuestSignalRuntimeFacade.NotifyEntityKilled(entityId, amount);
        }

        public static void NotifySkillEntityKilled(string skillId, string entityId, int amount = 1)
        {
            POBQuestSignalRuntimeFacade.NotifySkillEntityKilled(skillId, entityId, amount);
        }
    }
}
