/*
 * Holds an NPC name string tagged with ActorPopup alongside a CGEntry value.
 */
using UnityEngine;
using PixelCrushers.DialogueSystem;
namespace DALROVO
{
    public struct DefeatCGInfo
    {
        [ActorPopup(true)][SerializeField]
        public string NpcName;
        public CGEntry CgEntry;
    }
}
