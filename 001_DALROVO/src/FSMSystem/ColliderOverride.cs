/*
 * Switches the core's ColliderManager to EnterConfig for the life of a state. On exit it either
 * applies ExitConfig or restores the manager's saved config, each over its configured duration.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	/// <summary>
	/// State-scoped responsibility: enter applies another ColliderConfig, exit restores.
	/// 状态级覆盖工具：Enter 切另一组 ColliderConfig，Exit 恢复。
	/// </summary>
	public class ColliderOverride : StateComponent<ColliderOverrideData>
	{
		private ColliderManager colliderManager;
		
		protected override void SetReference()
		{
			EnsureColliderManager();
		}
		
		/// <returns>Whether a manager is available after the attempt.<br/>尝试创建后是否拿到了 manager。</returns>
		private bool EnsureColliderManager()
		{
			if (colliderManager != null)
			{
				return true;
			}

			if (core.TryGetCoreComponent(out colliderManager))
			{
				return true;
			}

			// When the core has no manager, one is added on a new child GameObject; SetParent with
			// false keeps its fresh zero local position, which places it at the core.
			GameObject colliderManagerGo = new("ColliderManager");
			colliderManagerGo.transform.SetParent(core.transform, false);
			colliderManager = colliderManagerGo.AddComponent<ColliderManager>();

			return colliderManager != null;
		}
		
		public override void OnEnter()
		{
			if (!EnsureColliderManager())
			{
				Debug.LogWarning($"[ColliderOverride] No ColliderManager on {core.Root.name}");
				return;
			}

			colliderManager.ApplyStateOverride(data.EnterConfig, data.EnterDuration);
		}
		
		public override void OnExit()
		{
			// Exit never creates a manager, so a state that entered without one leaves the
			// colliders untouched.
			if (colliderManager == null)
			{
				return;
			}

			if (data.UseCustomExitConfig)
			{
				colliderManager.ApplyExitConfig(data.ExitConfig, data.ExitDuration);
			}
			else
			{
				colliderManager.RestoreSavedConfig(data.ExitDuration);
			}
		}
	}
}
