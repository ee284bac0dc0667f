using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO.Weapons
{
    /// <summary>
    /// 蓄力投射物生成修改器。
    /// 继承 AttackData。
    /// </summary>
    public class ChargeProjectileSpawnModifierStruct : AttackData
    {
        /// <summary>角度变化量。</summary>
        public float AngleVariation;
    }
}
