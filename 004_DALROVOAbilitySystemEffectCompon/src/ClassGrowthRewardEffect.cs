/*
 * Grants one class-growth reward to the ability holder and spawns its pickup at the resolved
 * target's position, skipping the call when either the holder or the target is missing.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.ItemData;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public class ClassGrowthRewardEffect : EffectComponent<ClassGrowthRewardEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            var originalTarget = ResolveTarget(target);
            // Both are needed: the grant goes to the holder (core), while the spawn point comes
            // from the resolved target.
            if (!core || !originalTarget)
            {
                return;
            }

            ClassGrowthDropService.TryGrantAndSpawn(core, originalTarget.transform.position);
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Actor,
        "授予职业强化",
        "给 Ability 持有者授予一次当前职业强化机会，并在目标位置生成职业强化 Pickup。",
        "用于职业被动的 Boss 击杀成长。推荐搭配 DeathTrigger(OnlyTriggerWhenKillerIsSource=true) 与 EntityTypeCondition(BossEnemy)；召唤职业可在 DeathTrigger 开启 IncludeOwnedSummons。强化次数、候选池、未完成选择恢复与 Pickup 初始化继续复用当前 ClassTierData 和职业强化服务。")]
    public class ClassGrowthRewardEffectData : EffectComponentData<ClassGrowthRewardEffect>
    {
    }
}
