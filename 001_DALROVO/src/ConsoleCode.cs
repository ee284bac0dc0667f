/*
 * Static entry points for console and cheat commands. ClearRoom and the time-scale cheats act on
 * game singletons directly. The panel toggle, resource, break-all and unlock-difficulty commands
 * only raise static events, so they do nothing unless other code has subscribed. The weapon reroll
 * request is forwarded to the selection panel router, and its result says whether the panel
 * opened.
 */
using System;
using DG.Tweening;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using DALROVO.CoreSystem;
using PixelCrushers;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DALROVO
{
    public static class ConsoleCode
    {
        public const string ConsoleKillSource = "ConsoleCode";

        public static event Action OnUnlockAllDifficulty;
        public static event Action ToggleCheatPanelRequested;
        public static event Action<int> AddResourceRequested;
        public static event Action<EntityType?> BreakAllRequested;

        /// <summary>
        /// Runs in order: the player is moved to the current room's exit, any active battle is
        /// force-ended, and then the endless wave is ended. If the player or the room is missing,
        /// it logs a warning and changes nothing.
        /// </summary>
        public static void ClearRoom()
        {
            if (!PersistentSingleton<Player>.Instance)
            {
                Debug.LogWarning("[Console] Cannot clear room: Player.Instance is missing.");
                return;
            }

            var currentRoom = POBSceneManager.CurrentRoom;
            if (!currentRoom)
            {
                Debug.LogWarning("[Console] Cannot clear room: no current room.");
                return;
            }

            var player = Player.Instance;
            player.transform.position = currentRoom.Exit;

            if (MonoSingleton<BattleManager>.Instance != null)
            {
                MonoSingleton<BattleManager>.Instance.ForceEndBattle(true, false);
            }

            EndlessUtilities.ForceEndWave();
        }

        public static void ToggleCheatPanel()
            => ToggleCheatPanelRequested?.Invoke();

        /// <summary>
        /// Does nothing outside the Gameplay state; when there is no MMTimeManager it writes
        /// Time.timeScale directly.
        /// </summary>
        public static void CheatNormalTime()
        {
            if (GameManager.CurrentGameState != GameState.Gameplay)
                return;

            if (MMTimeManager.Instance == null)
                Time.timeScale = 1f;
            else
                MMTimeManager.Instance.SetTimeScaleTo(1);
        }

        /// <summary>
        /// Sets time to a tenth of normal speed through MMTimeManager, without the game-state check
        /// that CheatNormalTime makes.
        /// </summary>
        public static void CheatSlowTime()
        {
            MMTimeManager.Instance.SetTimeScaleTo(0.1f);
        }

        /// <summary>
        /// The amount, 0 by default, is handed unchanged to every subscriber.
        /// </summary>
        public static void AddResource(int amount = 0)
            => AddResourceRequested?.Invoke(amount);

        public static void BreakAll(EntityType? type = null)
            => BreakAllRequested?.Invoke(type);

        public static bool RequestWeaponRerollPanel(Core core, Action onRerollCompleted = null)
        {
            return GameplaySelectionPanelRouter
                .TryOpenWeaponReroll(new WeaponRerollRequest(core, onRerollCompleted));
        }

        /// <summary>
        /// Internal, so only code in this assembly can raise the unlock event.
        /// </summary>
        internal static void RaiseUnlockAllDifficulty() => OnUnlockAllDifficulty?.Invoke();
    }
}
