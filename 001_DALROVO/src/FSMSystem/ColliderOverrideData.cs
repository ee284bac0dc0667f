/*
 * Inspector settings for ColliderOverride; ExitConfig is used only when UseCustomExitConfig is
 * set, and the inspector keeps both durations non-negative.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public class ColliderOverrideData : StateComponentData<ColliderOverride>
	{
		public ColliderConfig EnterConfig;
		[Min(0)]
		public float EnterDuration;
		public bool UseCustomExitConfig;
		public ColliderConfig ExitConfig;
		[Min(0)]
		public float ExitDuration;
	}
}
