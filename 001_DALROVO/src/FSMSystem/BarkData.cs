/*
 * Inspector settings for Bark: BarkOnEvent switches from one conversation played on entry to
 * per-animation-event conversations looked up in Condition, and LoopBarkOrder seeds the
 * BarkHistory.
 */
using PixelCrushers.DialogueSystem;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public class BarkData : StateComponentData<Bark>
	{
		public bool BarkOnEvent;
		
		[field: ConversationPopup(true)]
		[field: SerializeField]
		public string BarkConversation { get; private set; }
		[field: SerializeField]
		public BarkOrder LoopBarkOrder { get; private set; }
		
		public Dictionary<AnimationEventType, BarkString> Condition = new();
	}
}
