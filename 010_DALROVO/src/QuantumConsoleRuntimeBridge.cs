/*
 * Routes three console requests raised as ConsoleCode events to their handlers: toggling the cheat
 * panel, adding resources and breaking everything. Reset runs at subsystem registration and clears
 * the cached console and every handler. Initialize runs once assemblies have loaded and attaches
 * the handlers again. Toggling works as an async task that is started and left to run. It first
 * makes sure the panel manager exists and the console panel is registered. Only then does it find
 * the QuantumConsole and either close and deactivate it or open and activate it.
 */
using System;
using Cysharp.Threading.Tasks;
using QFSW.QC;
using UnityEngine;
using TelnoLio;
using Object = UnityEngine.Object;

namespace DALROVO
{
    internal static class QuantumConsoleRuntimeBridge
    {
        private static QuantumConsole _quantumConsole;

        /// <summary>
        /// The first lookup includes inactive objects, because a closed console is usually
        /// inactive; the result is cached until Reset clears it or the cached object is destroyed.
        /// </summary>
        private static QuantumConsole quantumConsole =>
            _quantumConsole ? _quantumConsole : (_quantumConsole = Object.FindObjectOfType<QuantumConsole>(true));

        /// <summary>
        /// Unity runs SubsystemRegistration hooks before AfterAssembliesLoaded ones, so a play
        /// session starts with no cached console and no handlers before Initialize subscribes
        /// again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            _quantumConsole = null;
            Unsubscribe();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Initialize()
        {
            // Clear first so that running this hook again does not attach duplicate subscriptions.
            Unsubscribe();
            // The resource and break-all handlers are static methods on other classes; only the
            // panel toggle is handled here.
            ConsoleCode.ToggleCheatPanelRequested += ToggleCheatPanel;
            ConsoleCode.AddResourceRequested += InventoryConsoleCommands.AddResource;
            ConsoleCode.BreakAllRequested += PlayerConsoleCommands.BreakAll;
        }

        private static void Unsubscribe()
        {
            ConsoleCode.ToggleCheatPanelRequested -= ToggleCheatPanel;
            ConsoleCode.AddResourceRequested -= InventoryConsoleCommands.AddResource;
            ConsoleCode.BreakAllRequested -= PlayerConsoleCommands.BreakAll;
        }

        private static void ToggleCheatPanel()
        {
            // The event handler has to return right away, so the awaitable work is started and not
            // awaited.
            ToggleCheatPanelWhenReadyAsync().Forget();
        }

        private static async UniTaskVoid ToggleCheatPanelWhenReadyAsync()
        {
            try
            {
                var panelManager = PanelManager.Instance;
                if (!panelManager)
                {
                    Debug.LogWarning("QuantumConsole is not in game");
                    return;
                }

                // A false result and a thrown exception both end the toggle with a warning, and
                // the console state is left unchanged.
                var registered = await panelManager.EnsureRegisteredPanelAsync(POBPanelKey.ConsolePanel);
                if (!registered)
                {
                    Debug.LogWarning("QuantumConsole is not in game");
                    return;
                }
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"QuantumConsole is not in game: {exception.Message}");
                return;
            }

            // The console is looked up only after registration has been awaited; a missing console
            // stops the toggle before either panel call.
            if (!quantumConsole)
            {
                Debug.LogWarning("QuantumConsole is not in game");
                return;
            }

            // ClosePanel is used as the open test: true means the panel was open and is now
            // closed, so the console deactivates; false means it was closed, so the panel opens
            // and the console activates.
            if (PanelManager.Instance.ClosePanel(POBPanelKey.ConsolePanel))
            {
                quantumConsole.Deactivate();
            }
            else
            {
                PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ConsolePanel);
                quantumConsole.Activate();
            }
        }
    }
}
