/*
 * Popup text options: shown in the world or on a horse race lane, with text from the source name
 * or localization.
 */
using Sirenix.OdinInspector;
using DALROVO.CoreSystem;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using Cysharp.Threading.Tasks;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum PopupTextDisplayMode
    {
        World,
        HorseRaceLane
    }

    public enum PopupTextContentMode
    {
        SourceName,
        Localization
    }
}
