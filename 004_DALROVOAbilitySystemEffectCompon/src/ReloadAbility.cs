/*
 * Fires a weapon reload event carrying the configured ReloadInfo. The event is raised on the
 * ability owner's core, not on the target argument.
 */
using System;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
	[MovedFrom(true, null, "POB.Runtime")]
	public class ReloadAbility : EffectComponent<ReloadAbilityData>
	{
		public override void ExecuteEffect(Core target)
		{
			// Uses the owner field core, so the Target setting and the target parameter have no
			// effect on who reloads.
			SubjectEvent<WeaponReloadEvent, Core, ReloadInfo>.Trigger(core, data.ReloadInfo);
		}
	}

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "装填弹药",
        "给指定武器补充弹匣。",
        "适合换弹返利、命中回弹、击杀装填或技能期间自动装填。可以限定具体武器，也可以让同类武器统一受益。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ReloadAbilityData : EffectComponentData<ReloadAbility>
    {
        [field: SerializeField, Tooltip("Information about how and what to reload.")]
        public ReloadInfo ReloadInfo { get;private set; }
    }
}
