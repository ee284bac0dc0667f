/*
 * Settings for FlipEntity's three independent flip triggers: on entry, on animation events whose
 * StateCondition passes, and repeatedly, every TimeBetweenFlip of the core's DomainTime.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public class EntityFlipData : StateComponentData<FlipEntity>
	{
		[field: SerializeField]
		public bool FlipOnEnter { get; private set; }
		
		[field: SerializeField]
		public bool FlipOnEvent { get; private set; }
		
		[field: SerializeField]
		public bool FlipOnTime { get; private set; }
		
		[field: SerializeField]
		public Dictionary<AnimationEventType, StateCondition> Condition { get; private set; } = new();
		
		[field: Min(0.1f)]
		[field: SerializeField]
		public float TimeBetweenFlip { get; private set; } = 0.1f;
	}
}
