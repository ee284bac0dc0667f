/*
 * Lists the abilities that StateAbilityInstaller installs on each state entry; null entries are
 * skipped with a warning.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	[MovedFrom(true, null, "POB.Runtime")]
	public class StateAbilityInstallerData : StateComponentData<StateAbilityInstaller>
	{
		[field: SerializeField]
		public List<AbilityDataSO> Abilities { get; private set; } = new();
	}
}
