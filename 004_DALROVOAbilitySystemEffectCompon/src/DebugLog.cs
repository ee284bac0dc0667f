/*
 * Writes LogText through Unity's logger when LogMode is UnityDebug. Otherwise only the base
 * behavior runs.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class DebugLog : EffectComponent<DebugLogData>
    {
        public override void ExecuteEffect(Core target)
        {
            base.ExecuteEffect(target);
            if (data.LogMode == DebugLogOutputMode.UnityDebug)
            {
                UnityEngine.Debug.Log(data.LogText);
                return;
            }
        }
    }
}
