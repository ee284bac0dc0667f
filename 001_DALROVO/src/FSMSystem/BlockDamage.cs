/*
 * Turns a state into a blocking window. On entry, three block modifiers built from the same
 * BlockData are registered with the damage, knock-back and poise receivers, and on exit they are
 * removed. When the damage modifier raises OnBlock, the block sound plays and a random clip for
 * the current phase replaces the state's clip. The animator then restarts, and a coroutine on the
 * gameplay clock clears the override once the clip has played.
 */
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using System.Collections;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	public class BlockDamage : StateComponent<BlockDamageData>
	{
		private PoiseDamageReceiver poiseDamageReceiver;
		private DALROVO.Modifiers.BlockDamageModifier damageModifier;
		private DALROVO.Modifiers.BlockKnockBackModifier knockBackModifier;
		private DALROVO.Modifiers.BlockPoiseDamageModifier poiseDamageModifier;
		
		private AnimationClip currentOverrideClip;
		private Coroutine waitForAnimCoroutine;
		
		protected override void SetReference()
		{
			poiseDamageReceiver = core.GetCoreComponent<PoiseDamageReceiver>();
			
			var targetFacing = core.transform;
			
			damageModifier = new(data.BlockData, movement, targetFacing);
			knockBackModifier = new(data.BlockData, movement, targetFacing);
			poiseDamageModifier = new(data.BlockData, movement, targetFacing);
		}
		
		public override void OnEnter()
		{
			// Clears any override still set from an earlier block before new hits can arrive.
			ResetAnimation();
			
			damageReceiver.DamageModifiers.AddModifier(damageModifier);
			knockBackReceiver.KnockBackModifiers.AddModifier(knockBackModifier);
			poiseDamageReceiver.PoiseDamageModifiers.AddModifier(poiseDamageModifier);
			
			damageModifier.OnBlock += HandleSuccessfulBlock;
		}
		
		public override void OnExit()
		{
			damageReceiver.DamageModifiers.RemoveModifier(damageModifier);
			knockBackReceiver.KnockBackModifiers.RemoveModifier(knockBackModifier);
			poiseDamageReceiver.PoiseDamageModifiers.RemoveModifier(poiseDamageModifier);
			
			damageModifier.OnBlock -= HandleSuccessfulBlock;
		}
		
		private void HandleSuccessfulBlock(DALROVO.CoreSystem.Core targetCore)
		{
			if (data.BlockAudio)
			{
				AudioManager.Instance.PlaySFXAudio(data.BlockAudio);
			}

			var clips = data.GetClip(entity.CurrentPhase);

			// GetClip returns null for an out-of-range phase; both that and an empty list end here
			// after the sound, with no change to the animation.
			if (clips is { Count: > 0 })
			{
				currentOverrideClip = clips[Random.Range(0, clips.Count)];
				core.OverrideAnim[stateData.CurrentAnimationClip.name] = currentOverrideClip;
			}
			else
			{
				return;
			}
			
			var currentAnimStateInfo = core.RootAnim.GetCurrentAnimatorStateInfo(0);
			core.RootAnim.Play(currentAnimStateInfo.fullPathHash, -1, 0f);
			
			// A new block restarts the wait, so the override lasts the full length of the latest
			// clip.
			if (waitForAnimCoroutine != null)
			{
				core.StopCoroutine(waitForAnimCoroutine);
			}
			
			float timeScale = Mathf.Max(core.EffectiveTimeScale, 0.0001f);
			// Example: a clip length of 1.2, an animator speed of 1.5 and a time scale of 0.5 give
			// an animSpeed of 3 and a wait of 0.4; the 0.0001 floors avoid dividing by zero.
			float animSpeed = Mathf.Abs(core.RootAnim.speed) / timeScale;
			float animDuration = currentOverrideClip.length / Mathf.Max(animSpeed, 0.0001f);
			
			waitForAnimCoroutine = core.StartCoroutine(WaitForAnimation(animDuration));
		}
		
		private IEnumerator WaitForAnimation(float duration)
		{
			yield return GameplayClockBinding.WaitForSeconds(GameplayClock.For(core), duration);
			ResetAnimation();
		}
		
		private void ResetAnimation()
		{
			if (!currentOverrideClip)
			{
				return;
			}
			
			currentOverrideClip = null;
			core.OverrideAnim[stateData.CurrentAnimationClip.name] = null;
		}
	}
}
