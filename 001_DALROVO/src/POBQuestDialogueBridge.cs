/*
 * Exposes quest accept, submit and condition-event calls to Dialogue System Lua so that
 * conversation nodes can drive quests. Registration runs twice, once after the assemblies load and
 * once after the first scene loads. Each pass unregisters the three names first, so the second
 * pass replaces the functions rather than adding them again.
 */
using Cysharp.Threading.Tasks;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using TelnoLio.Core;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// Registers POB_AcceptQuest/POB_SubmitQuest Lua functions for Dialogue Conversation nodes.
    /// </summary>
    public static class POBQuestDialogueBridge
    {
        private const string AcceptFunctionName = "POB_AcceptQuest";
        private const string SubmitFunctionName = "POB_SubmitQuest";
        private const string EventFunctionName = "POB_QuestEvent";

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void RegisterLuaFunctionsAfterAssembliesLoaded()
        {
            RegisterLuaFunctions();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void RegisterLuaFunctionsAfterSceneLoad()
        {
            RegisterLuaFunctions();
        }

        private static void RegisterLuaFunctions()
        {
            Lua.UnregisterFunction(AcceptFunctionName);
            Lua.UnregisterFunction(SubmitFunctionName);
            Lua.UnregisterFunction(EventFunctionName);
            // The lambdas never run; they only let GetMethodInfo find the static methods, so the
            // argument values do not matter.
            Lua.RegisterFunction(AcceptFunctionName, null, SymbolExtensions.GetMethodInfo(() => POB_AcceptQuest(string.Empty)));
            Lua.RegisterFunction(SubmitFunctionName, null, SymbolExtensions.GetMethodInfo(() => POB_SubmitQuest(string.Empty)));
            Lua.RegisterFunction(EventFunctionName, null, SymbolExtensions.GetMethodInfo(() => POB_QuestEvent(string.Empty, string.Empty, 1)));
        }

        /// <summary>
        /// Fire-and-forget: Lua gets no result, and the async accept carries on without being
        /// awaited.
        /// </summary>
        public static void POB_AcceptQuest(string questId)
        {
            POBQuestRuntime.TryAcceptQuestAsync(questId).Forget();
        }

        public static void POB_SubmitQuest(string questId)
        {
            POBQuestRuntime.TrySubmitQuestAsync(questId).Forget();
        }

        public static void POB_QuestEvent(string eventName, string targetId, double amount)
        {
            // Lua passes numbers as double; the amount is rounded and raised to at least 1, so 2.6
            // gives 3 and 0 or -5 gives 1.
            POBQuestRuntime.TryProcessConditionEvent(eventName, targetId, Mathf.Max(1, Mathf.RoundToInt((float)amount)));
        }
    }
}
