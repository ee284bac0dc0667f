/*
 * Drains a stat continuously during attack phases, at a per-second rate chosen by the current
 * phase.
 */
namespace DALROVO.Weapons
{
    using UnityEngine;

    public class StaminaUsage : WeaponComponent<StaminaUsageData, StaminaUsageInfo>
    {
        private float currentUsage;

        protected override void HandleEnable()
        {
            this.animationEventHandler.OnEnterAttackPhase += this.HandleChangePhase;
        }

        protected override void HandleDisable()
        {
            this.animationEventHandler.OnEnterAttackPhase -= this.HandleChangePhase;
        }

        private void HandleChangePhase(AttackPhases phases)
        {
            // Phases without an entry yield 0, which makes Update skip draining.
            this.currentAttackData.StaminaPerSec.TryGetValue(phases, out float result);
            this.currentUsage = result;
        }

        private void Update()
        {
            if (!this.isActive || this.currentUsage == 0)
            {
                return;
            }

            float dt = this.weaponDeltaTime;

            // The per-frame cost is the rate times the weapon delta time; for example, 10 per
            // second at 0.02 gives 0.2. It is taken from Poise only while Stamina's current value
            // exceeds that cost and the stats are not in break.
            if (this.stats.Stamina.CurrentValue > this.currentUsage * dt && !this.stats.IsBreak)
            {
                this.stats.DecreaseCurrent(StatType.Poise, this.currentUsage * dt);
            }
        }
    }
}
