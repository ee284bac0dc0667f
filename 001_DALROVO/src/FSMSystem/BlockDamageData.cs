/*
 * Settings for BlockDamage: BlockData configures the three block modifiers, BlockAudio plays on
 * each block, and GetClip supplies the reaction clips either from one shared list or from a
 * separate list per phase.
 */
using System.Collections.Generic;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public class BlockDamageData : StateComponentData<BlockDamage>
	{
		[field: SerializeField]
		public List<BlockDirection> BlockData { get; private set; } = new();

		[field: SerializeField]
		public AudioClip BlockAudio { get; private set; }
		
		[field: SerializeField]
		public List<AnimationClip> BlockAnimationClips { get; private set; } = new();

		[field: SerializeField]
		public bool UsePhaseClips { get; private set; }
		[field: SerializeField]
		public List<List<AnimationClip>> PhaseBlockAnimationClips { get; private set; } = new();
		
		[field: SerializeField]
		public float FreezeScale { get; private set; }
		[field: SerializeField]
		public float FreezeTime { get; private set; }
		
		public List<AnimationClip> GetClip(int currentPhase)
		{
			if (!UsePhaseClips)
			{
				return BlockAnimationClips;
			}

			// Example: with two phase lists, phase 1 returns the second list, while phase 2 fails
			// the check, logs a warning and returns null, which BlockDamage treats as no clip.
			if (currentPhase <= PhaseBlockAnimationClips.Count - 1)
			{
				return PhaseBlockAnimationClips[currentPhase];
			}
			
			Debug.LogWarning($"CurrentPhase {currentPhase} is out of bounds for the animation clips array.");
			return null;
		}
	}
}
