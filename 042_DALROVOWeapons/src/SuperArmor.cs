/*
 * Applies phase-based super armor and dodge to the owner during an attack. On each attack phase it
 * looks up that phase's SuperArmorInfo and sets the super armor level and dodge flag under its own
 * tokens. When the phase has no entry, it clears both instead. Entering, exiting or disabling also
 * clears both, so no state carries across attacks.
 */
namespace DALROVO.Weapons
{
    using DALROVO.Utilities;

    public class SuperArmor : WeaponComponent<SuperArmorData, WeaponSuperArmor>
    {
        /// <summary>
        /// Separate owner keys for the super armor and the dodge set here, so clearing removes only
        /// these entries.
        /// </summary>
        private readonly object phaseSuperArmorToken = new();
        private readonly object phaseDodgeToken = new();

        protected override void HandleEnable()
        {
            this.animationEventHandler.OnEnterAttackPhase += this.HandlePhase;
        }

        protected override void HandleDisable()
        {
            this.animationEventHandler.OnEnterAttackPhase -= this.HandlePhase;
            this.ClearPhaseState();
        }

        protected override void HandleEnter()
        {
            this.ClearPhaseState();
        }

        protected override void HandleExit()
        {
            this.ClearPhaseState();
        }

        private void ClearPhaseState()
        {
            this.knockBackReceiver.ClearOwnedSuperArmor(this.phaseSuperArmorToken);
            this.damageReceiver.ClearOwnedDodge(this.phaseDodgeToken);
        }

        private void HandlePhase(AttackPhases phase)
        {
            if (this.currentAttackData.PhaseSuperArmor == null || !this.currentAttackData.PhaseSuperArmor.TryGetValue(phase, out SuperArmorInfo value))
            {
                this.knockBackReceiver.ClearOwnedSuperArmor(this.phaseSuperArmorToken);
                this.damageReceiver.ClearOwnedDodge(this.phaseDodgeToken);
                return;
            }

            this.knockBackReceiver.SetOwnedSuperArmor(this.phaseSuperArmorToken, value.SuperArmorLevel);
            // Dodge is cleared when a later phase turns it off, so it never carries over from an
            // earlier phase.
            if (value.Dodge)
            {
                this.damageReceiver.SetOwnedDodge(this.phaseDodgeToken, true);
            }
            else
            {
                this.damageReceiver.ClearOwnedDodge(this.phaseDodgeToken);
            }
        }
    }
}
