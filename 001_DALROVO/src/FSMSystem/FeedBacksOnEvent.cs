/*
 * Each OnExit clears the per-event counts, so every entry replays the sequences from their first
 * FeedBacksInfo. OnExit also returns to the pool the spawned feedback objects that were flagged
 * AsChild, and only those.
 */
using System.Collections.Generic;
using UnityEngine;
using DALROVO.AssetsSystem;

namespace DALROVO.FSMSystem
{
	/// <summary>
	/// 状态特效组件：把 <see cref="FeedBacksOnEventData"/> 配置的特效序列绑到动画事件上。
	/// 每次事件触发推进该事件的触发计数、取出对应索引的 FeedBacksInfo 播放；
	/// 索引越界时停在序列末尾。
	/// </summary>
	public class FeedBacksOnEvent : StateComponent<FeedBacksOnEventData>
	{
		private readonly List<GameObject> particles = new();
		private readonly Dictionary<AnimationEventType, int> triggerCounts = new();
		
		public override void OnAnimationEvent(AnimationEventType eventType)
		{
			// A missing or empty sequence returns before the counter is touched, so its count
			// never advances.
			if (!data.FeedBackSequences.TryGetValue(eventType, out List<FeedBacksInfo> feedBacksList) ||
			    feedBacksList.Count == 0)
			{
				return;
			}
			
			int triggerCount = triggerCounts.TryGetValue(eventType, out int count) ? count : 0;
			// Example: a sequence of three entries, on its fifth trigger, has a triggerCount of 4
			// and plays index 2.
			int index = Mathf.Min(triggerCount, feedBacksList.Count - 1);
			
			FeedBacksInfo currentFeedBack = feedBacksList[index];

			GameObject particle = POBAssetsUtilities.FeedBack(currentFeedBack, core, core.DamagePosition);
			
			if (currentFeedBack.ParticleInfo.AsChild)
			{
				particles.Add(particle);
			}
			
			triggerCounts[eventType] = triggerCount + 1;
		}
		
		public override void OnExit()
		{
			triggerCounts.Clear();
			AssetsManager.ReturnObjectToPool(particles);
			particles.Clear();
		}
	}
}
