/*
 * Runs the base effect, then has the configured data raise its event with this effect's core and
 * the given target.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class TriggerEventChannel : EffectComponent<TriggerEventChannelData>
    {
        public override void ExecuteEffect(Core target)
        {
            base.ExecuteEffect(target);
            data.RaiseEvent(core, target);
        }
    }
}
