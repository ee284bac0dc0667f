/*
 * Holds the inspector-set options for RangedAttack: the projectile rounds, the fire delay, the
 * aiming override, and which telegraphs to show (particles at offsets or at the target, and line
 * or cone warnings).
 */
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using UnityEngine;


namespace DALROVO.FSMSystem
{
    [System.Serializable]
    public class RangedAttackData : StateComponentData<RangedAttack>
    {
        private static readonly AttackTelegraphShape[] SupportedTelegraphShapes =
        {
            AttackTelegraphShape.Line,
            AttackTelegraphShape.Cone
        };

        [field: SerializeField]
        [field: Tooltip("启用后在 Anticipation 动画事件时显示激光预警线，指向攻击目标或发射位置")]
        public bool AnticipationLaser { get; private set; }

        [field: SerializeField]
        [field: Tooltip("默认直线；扇形读取随机散射角度，远端渐隐只表示展示距离。非散射或随机位置用直线边界。圆形/带状需攻击提供真实范围，不在此处伪造。")]
        public AttackTelegraphShape TelegraphShape { get; private set; }

        [field: SerializeField]
        [field: Tooltip("在目标脚下生成预警粒子特效。与位置预警互斥。Delay>0 时预警粒子固定在触发时的位置，Delay=0 时跟随目标")]
        public bool TargetAnticipation { get; private set; }

        [field: SerializeField]
        [field: Tooltip("在投射物发射点（offset 位置）生成预警粒子特效。与目标位置预警互斥")]
        public bool PosAnticipation { get; private set; }

        [field: SerializeField]
        [field: Tooltip("AttackStart 动画事件触发后延迟多少秒才真正生成投射物。0=立即发射。延迟期间目标位置会被快照锁定")]
        public float Delay { get; private set; }


        [field: SerializeField]
        [field: Tooltip("保留以向下兼容。建议直接在投射物生成信息(ProjectileSpawnInfo)中勾选。此选项启用时将覆盖该状态所有投射物的瞄准设置。")]
        public bool AimAtTarget { get; private set; }

        [field: SerializeField]
        [field: Tooltip("二维数组：外层是攻击轮次（actionCount 递增选择），内层是同一轮次内同时发射的多个投射物。例如 InfoArray[0] 第一次攻击，InfoArray[1] 第二次攻击")]
        public ProjectileSpawnInfo[][] InfoArray { get; private set; } = new ProjectileSpawnInfo[0][];
    }
}
