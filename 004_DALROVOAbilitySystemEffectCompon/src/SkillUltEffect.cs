/*
 * Applies skill cooldown, stack and ultimate energy changes to the player that owns this core.
 * Each mode flag set in the data applies in turn, and all of them use the same Value.
 */
using DALROVO.CoreSystem;
using DALROVO.Skill;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class SkillUltEffect : EffectComponent<SkillUltEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            // Only player cores are affected; the Player component is looked up on the root
            // object.
            if (!core.IsPlayer)
            {
                return;
            }

            Player player = core.transform.root.GetComponent<Player>();
            if (player == null)
            {
                return;
            }

            if (data.HasMode(SkillUltEffectMode.ResetSkillCD))
            {
                player.SkillState.SkillHandler.ResetCoolDown();
            }

            if (data.HasMode(SkillUltEffectMode.ReduceSkillCD))
            {
                SkillHandler skillHandler = player.SkillState.SkillHandler;
                // PercentRemaining scales the current timer: with 4 s left, Value 0.8 cuts 3.2 s,
                // and because Value is clamped, 1.5 cuts all 4 s. Seconds uses Value as it is.
                float reduceSecs = data.CooldownReductionUnit == SkillCooldownReductionUnit.PercentRemaining
                    ? skillHandler.CoolDownTimer * Mathf.Clamp01(data.Value)
                    : data.Value;
                skillHandler.ReduceCoolDown(reduceSecs);
            }

            if (data.HasMode(SkillUltEffectMode.AddSkillStacks))
            {
                // The cast truncates toward zero: 2.7 adds 2 stacks, and -1.5 gives -1.
                player.SkillState.SkillHandler.ModifyStacks((int)data.Value);
            }

            // Stats is fetched only when an energy mode is set; if both energy modes are set, both
            // changes apply one after the other.
            if (!data.HasMode(SkillUltEffectMode.AddUltEnergy) && !data.HasMode(SkillUltEffectMode.ReduceUltEnergy))
            {
                return;
            }

            Stats stats = core.GetCoreComponent<Stats>();
            if (data.HasMode(SkillUltEffectMode.AddUltEnergy))
            {
                stats?.IncreaseCurrent(StatType.BloodEnergy, data.Value, false);
            }

            if (data.HasMode(SkillUltEffectMode.ReduceUltEnergy))
            {
                stats?.DecreaseCurrent(StatType.BloodEnergy, data.Value);
            }
        }
    }
}
