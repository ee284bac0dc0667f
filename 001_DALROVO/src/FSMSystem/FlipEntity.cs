/*
 * Flips the entity's facing on state entry, on matching animation events and on a repeating
 * DomainTime timer, as EntityFlipData enables.
 */
using UnityEngine;

namespace DALROVO.FSMSystem
{
	public class FlipEntity : StateComponent<EntityFlipData>
	{
		private float lastFlipTime;
		
		public override void OnEnter()
		{
			if (data.FlipOnEnter)
			{
				movement.Flip();
			}

			// The timer restarts on every entry, even when no flip happens here.
			lastFlipTime = core.DomainTime;
		}
		
		public override void OnLogicUpdate()
		{
			if (!data.FlipOnTime || !(data.TimeBetweenFlip > 0f))
			{
				return;
			}

			// The test is strictly greater: with a TimeBetweenFlip of 0.5 and a last flip at 10,
			// the next flip needs a DomainTime above 10.5.
			if (!(core.DomainTime > data.TimeBetweenFlip + lastFlipTime))
			{
				return;
			}
			
			movement.Flip();
			
			lastFlipTime = core.DomainTime;
		}
		
		public override void OnAnimationEvent(AnimationEventType animationEventType)
		{
			if (!data.FlipOnEvent)
			{
				return;
			}
			
			if (!data.Condition.TryGetValue(animationEventType, out var condition))
			{
				return;
			}

			if (state.CheckCondition(condition.ConditionType, condition.ExpectedValue))
			{
				movement.Flip();
			}
		}
	}
}
