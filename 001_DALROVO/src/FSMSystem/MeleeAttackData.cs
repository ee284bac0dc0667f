/*
 * Settings for MeleeAttack: Continuous chooses between an instant hit check and a held collider,
 * DamageInfos holds one entry per hit, and TelegraphShape picks how the warning is drawn.
 */
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.FSMSystem
{
	[System.Serializable]
	public class MeleeAttackData : StateComponentData<MeleeAttack>
	{
		[field: SerializeField]
		public bool Continuous { get; private set; }
		[field: SerializeField]
		[field: Tooltip("非持续近战：Anticipation 显示，AttackStart/退出时回收；范围直接读取本次 DamageInfo.HitBox。持续攻击可能改用自身 Collider，暂不伪造预警范围。")]
		public bool AnticipationTelegraph { get; private set; }
		
		/// <summary>
		/// Band draws with the resolved width; any other value draws a line.
		/// </summary>
		[field: SerializeField]
		public AttackTelegraphShape TelegraphShape { get; private set; }

		private static readonly AttackTelegraphShape[] SupportedTelegraphShapes =
		{
			AttackTelegraphShape.Line,
			AttackTelegraphShape.Band
		};
		
		[field: SerializeField]
		public DamageInfo[] DamageInfos { get; private set; } = new DamageInfo[0];
	}
}
