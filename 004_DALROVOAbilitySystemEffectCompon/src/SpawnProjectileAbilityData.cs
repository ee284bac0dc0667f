/*
 * Serializable data for SpawnProjectileAbility, holding the projectile spawn entries that it reads
 * on each execution.
 */
using System.Collections.Generic;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Presentation, "发射投射物", "生成并发射投射物，是远程攻击和弹体派生的核心效果。", "支持多种投射物数据、偏移、朝向、随机角度和来源位置。常与 ProjectileTrigger、ProjectileModifier、ProjectileOverrideEffect 组合形成完整弹体玩法。")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class SpawnProjectileAbilityData : EffectComponentData<SpawnProjectileAbility>
    {
        /// <summary>
        /// Entries spawn in list order, and an empty list makes the effect do nothing.
        /// </summary>
        [field: SerializeField] public List<ProjectileSpawnInfo> ProjectileSpawnInfos { get; private set; } = new();
    }
}
