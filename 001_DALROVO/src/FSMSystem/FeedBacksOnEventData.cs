/*
 * Serializable settings for FeedBacksOnEvent; the mapping starts empty, so an event without an
 * entry plays no feedback.
 */
using System.Collections.Generic;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public class FeedBacksOnEventData : StateComponentData<FeedBacksOnEvent>
	{
		/// <summary>
		/// 动画事件到特效序列的映射。同一事件的多次触发按出现顺序逐个消费序列内的
		/// FeedBacksInfo，越界时停在序列末尾。
		/// </summary>
		[field: UnityEngine.SerializeField]
		public Dictionary<AnimationEventType, List<FeedBacksInfo>> FeedBackSequences { get; private set; } = new();
	}
}
