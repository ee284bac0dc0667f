/*
 * Exposes one console command that passes an NPC name and an integer amount straight to the
 * NPCManager singleton's ChangeRelationship.
 */
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    ///     NPC系统Console命令
    /// </summary>
    internal static class NPCConsoleCommands
    {
        /// <summary>
        ///     增加好感度: AddRelationship "两仪织女" 100
        /// </summary>
        [Command]
        private static void AddRelationship([NpcName] string actor, int value)
        {
            MonoSingleton<NPCManager>.Instance.ChangeRelationship(actor, value);
        }
    }
}
