/*
 * Settings for EntityMovement: MoveInfos is used one entry per MoveStart/MoveFinish pair, and
 * SetAnimSpeed ties the animator speed to the movement stat.
 */
using UnityEngine;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public class EntityMovementData : StateComponentData<EntityMovement>
	{
		[field: SerializeField]
		public bool SetAnimSpeed { get; private set; }
		[field: SerializeField]
		public MoveInfo[] MoveInfos { get; private set; } = new MoveInfo[0];
	}
}
