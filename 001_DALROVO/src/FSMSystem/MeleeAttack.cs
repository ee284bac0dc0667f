/*
 * Runs a melee attack from animation events. Anticipation spawns an optional telegraph, and
 * AttackStart applies the current DamageInfo either as an instant hit check or as an enabled
 * continuous collider. AttackFinish disables the damage trigger, and the parry-window events size
 * and clear the parry collider from the same DamageInfo. A parry reported during the state skips
 * the next AttackStart's damage, unless the super armor level is UnStopable.
 */
using System;
using DALROVO.AssetsSystem;
using DALROVO.Utilities;
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.FSMSystem
{
	public class MeleeAttack : StateComponent<MeleeAttackData>
	{
		private int damageCount;
		private bool parried;
		private ParryComponent parryComponent => core.ParryComponent;
		private DamageTrigger damageTrigger => core.DamageTrigger;

		/// <summary>
		/// Example: with two DamageInfos, the third and every later hit reuse index 1.
		/// </summary>
		private int index => Mathf.Min(damageCount, data.DamageInfos.Length - 1);

		private AttackTelegraph warning;
		/// <summary>
		/// The lease version is captured at spawn; when the telegraph's lease no longer matches it,
		/// the update and stop calls leave the object alone.
		/// </summary>
		private int warningLease;
		/// <summary>
		/// Fixed at spawn, so the geometry keeps describing the hit the telegraph was shown for.
		/// </summary>
		private int warningIndex;
		private Action updateWarningGeometry;
		
		public override void OnAnimationEvent(AnimationEventType animationEventType)
		{
			switch (animationEventType)
			{
				case AnimationEventType.Anticipation:
					StartWarning();
					break;
				
				case AnimationEventType.AttackStart:
					StopWarning();
					
					// A parried swing deals no damage, but a non-continuous attack still advances
					// its counter.
					if (!parried)
					{
						DamageInfo damageInfo = data.DamageInfos[index];

						if (!data.Continuous)
						{
							CombatUtilities.CheckHitsAndDamage(damageInfo, entity, core);

							DisableParry();
						}
						else
						{
							// 近战持续攻击使用 CoreAlignedCollider
							// Melee Continuous uses CoreAlignedCollider
							damageTrigger.EnableCoreAlignedCollider(entity, core, damageInfo, ParryType.MeleeAttack);
						}
					}

					// Cleared after one AttackStart, so a parry cancels at most one swing.
					parried = false;
					if (!data.Continuous)
					{
						damageCount++;
					}
					
					break;

				case AnimationEventType.AttackFinish:
					StopWarning();

					if (data.Continuous)
					{
						// Continuous attacks advance here, so each continuous hit uses the
						// next DamageInfo.
						damageCount++;
					}

					DisableDamageTrigger();
					break;

				case AnimationEventType.SetParryWindowStart:
					var parryInfo = data.DamageInfos[index];
					parryComponent.SetCoreAlignedParryColliderSize(parryInfo.HitBox, ParryType.MeleeAttack, core, parryInfo.DamageAll, movement.FacingDirection);
					break;

				case AnimationEventType.SetParryWindowFinish:
					DisableParry();
					break;
			}
		}
		
		public override void OnEnter()
		{
			StopWarning();
			
			parried = false;
			damageCount = 0;

			// Subscribed here and removed in OnExit, so only parries during this state reach
			// HandleParry.
			parryComponent.OnParried += HandleParry;
			
			core.SetAnimSpeed(stats.AttackSpeed);
		}

		public override void OnExit()
		{
			StopWarning();
			
			DisableDamageTrigger();
			DisableParry();
			
			parryComponent.OnParried -= HandleParry;
		}
		
		private void DisableParry()
		{
			parryComponent.Disable();
		}
		
		private void DisableDamageTrigger()
		{
			damageTrigger.Disable();
		}
		
		private void HandleParry(DALROVO.CoreSystem.Core targetCore)
		{
			// 不可打断的攻击状态，格挡什么的别想停下我
			if (knockBackReceiver.CurrentSuperArmorLevel == SuperArmorLevel.UnStopable)
			{
				return;
			}
			
			parried = true;
			StopWarning();
			damageTrigger.HandleParry(targetCore);
			parryComponent.Disable();
		}

		private void StartWarning()
		{
			StopWarning();

			// No telegraph is shown for continuous attacks or when there are no DamageInfos.
			if (!data.AnticipationTelegraph || data.Continuous || data.DamageInfos.Length == 0)
			{
				return;
			}

			AttackTelegraphConfig config = ConfigLoadSingleton<AttackTelegraphConfig>.Current;

			if (!config || !config.IsReady)
			{
				return;
			}

			warning = AssetsManager.Spawn(config.Prefab, core.transform);

			if (!warning)
			{
				return;
			}

			warningIndex = index;
			warning.Begin(GameplayClock.For(core), config, AttackTelegraphOverrides.ResolveStyle(config));
			// The delegate is created once and reused on later spawns.
			warning.SetGeometryUpdater(updateWarningGeometry ??= UpdateWarning);
			warningLease = warning.LeaseVersion;
			UpdateWarning();
		}

		private void UpdateWarning()
		{
			if (!warning || !warning.IsLeaseCurrent(warningLease))
			{
				return;
			}

			DamageInfo damageInfo = data.DamageInfos[warningIndex];
			Vector3 origin = damageInfo.OnTargetPosition ? core.transform.position : core.DamagePosition;

			if (!AttackTelegraph.TryResolveBox(
			        damageInfo.HitBox,
			        origin,
			        movement.FacingDirection,
			        core.transform.rotation,
			        out Vector3 start,
			        out Vector3 end,
			        out float width))
			{
				// When the box cannot be resolved, a zero-length line replaces any earlier
				// geometry.
				warning.SetLine(Vector3.zero, Vector3.zero);
				return;
			}

			if (data.TelegraphShape == AttackTelegraphShape.Band)
			{
				warning.SetBand(start, end, width);
				return;
			}

			warning.SetLine(start, end);
		}

		private void StopWarning()
		{
			if (warning && warning.IsLeaseCurrent(warningLease))
			{
				warning.Clear();
				AssetsManager.ReturnObjectToPool(warning.gameObject);
			}

			warning = null;
		}
	}
}
