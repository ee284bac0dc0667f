using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;

namespace DALROVO.FSMSystem
{
	/// <summary>
	/// Installs AbilityDataSO assets while its owning state is active.
	/// Use this for state-scoped abilities. The core's state machine must call
	/// OnEnter/OnExit; do not reference an external player controller from the
	/// same core root.
	/// 在所属状态激活期间安装 AbilityDataSO；核心状态机必须调用
	/// OnEnter 与 OnExit，不依赖同一核心之外的外部控制器。
	/// </summary>
	[MovedFrom(true, null, "POB.Runtime")]
	public sealed class StateAbilityInstaller : StateComponent<StateAbilityInstallerData>
	{
		/// <summary>
		/// Handlers installed by the current entry, tracked so they can be removed on exit.
		/// </summary>
		private readonly List<AbilityHandler> handlers = new();
		
		public override void OnEnter()
		{
			InstallAbilities();
		}
		
		public override void OnExit()
		{
			RemoveInstalledAbilities();
		}
		
		private void InstallAbilities()
		{
			// Clears anything still installed so a second enter without exit does not
			// double-install.
			RemoveInstalledAbilities();
			
			// A null or empty list installs nothing.
			if (data.Abilities is not { Count: > 0 })
			{
				return;
			}
			
			foreach (AbilityDataSO abilityData in data.Abilities)
			{
				if (abilityData == null)
				{
					Debug.LogWarning($"[StateAbilityInstaller] {stateData.name} has a missing AbilityData reference.");
					continue;
				}

				// Handlers come from a pool and are handed back through OnRemove.
				var handler = AbilityHandler.Pool.Get();
				handler.OnAdd(this, core, abilityData, AbilityInstallReason.Runtime);
				handlers.Add(handler);
			}
		}
		
		private void RemoveInstalledAbilities()
		{
			if (handlers.Count == 0)
			{
				return;
			}

			// Removed in reverse install order.
			for (var handlerIndex = handlers.Count - 1; handlerIndex >= 0; handlerIndex--)
			{
				// A null slot is skipped instead of stopping the loop.
				handlers[handlerIndex]?.OnRemove();
			}
			
			handlers.Clear();
		}
	}
}
