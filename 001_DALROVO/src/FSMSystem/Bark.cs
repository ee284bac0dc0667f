/*
 * Drives speech-bubble barks for a state through the Dialogue System. Setup finds the
 * StandardBarkUI under the core root and builds one BarkHistory from LoopBarkOrder. On entry the
 * bubble either plays BarkConversation once, or, with BarkOnEvent set, waits for the animation
 * events mapped in Condition.
 */
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	public class Bark : StateComponent<BarkData>
	{
		private BarkHistory barkHistory;
		private StandardBarkUI barkUI;
		
		protected override void SetReference()
		{
			// Built once per Init, not in OnEnter, so the same history object is handed to every
			// bark across state entries.
			barkHistory = new BarkHistory(data.LoopBarkOrder);
			barkUI = core.Root.GetComponentInChildren<StandardBarkUI>(true);
		}
		
		public override void OnEnter()
		{
			if (!barkUI)
			{
				return;
			}
			
			// The bubble is shown when barking on events or when an enter conversation is set; OnExit always hides it.
			barkUI.gameObject.SetActive(data.BarkOnEvent || !string.IsNullOrEmpty(data.BarkConversation));
			
			if (!data.BarkOnEvent)
			{
				TriggerBark(data.BarkConversation);
			}
		}
		
		public override void OnExit()
		{
			if (!barkUI)
			{
				return;
			}
			
			barkUI.gameObject.SetActive(false);
		}
		
		public override void OnAnimationEvent(AnimationEventType animationEventType)
		{
			if (!barkUI)
			{
				return;
			}
			
			if (!data.BarkOnEvent)
			{
				return;
			}
			
			if (!data.Condition.TryGetValue(animationEventType, out BarkString currentBarkString))
			{
				return;
			}
			
			TriggerBark(currentBarkString.BarkConversation);
		}
		
		private void TriggerBark(string bark)
		{
			DialogueManager.Bark(bark, barkUI.transform, barkHistory);
		}
	}
}
