/*
 * Runs a timed parry window for a weapon's attack. Attack phase events start delay timers that
 * open the window and later close it. Opening sizes the ParryComponent's collider and adds a poise
 * damage modifier; an attack action can also close the window early. When the ParryComponent
 * reports a contact, HandleParry filters out unstoppable targets and hits from outside
 * ParryDirection, then plays effects, restores Poise and tells the other parry component it was
 * parried. Super armor granted by a parry is tied to a private token and cleared whenever the
 * window closes, the attack exits or the component is disabled.
 */
namespace DALROVO.Weapons
{
    using DALROVO.CoreSystem;
    using DALROVO.Modifiers;
    using DALROVO.Utilities;
    using DALROVO.Utilities.Notifiers;
    using UnityEngine;

    public class Parry : WeaponComponent<ParryData, ParryDataStruct>
    {
        /// <summary>
        /// Owner key passed to SetOwnedSuperArmor and ClearOwnedSuperArmor, so clearing uses the
        /// same key that set the super armor.
        /// </summary>
        private readonly object parrySuperArmorToken = new();
        private Vector2 offset;
        private Collider2D[] detected;
        private readonly TimerNotifier startTimer = new();
        private readonly TimerNotifier endTimer = new();

        private static readonly int GlowColor = Shader.PropertyToID("_GlowColor");
        private ParryComponent parryComponent => this.weapon.ParryComponent;
        private ParryPoiseDamageModifier poiseDamageModifier;

        protected override void HandleEnable()
        {
            // Built once per enable from the data's ParryDirection and the owner's movement and
            // root transform. The same instance is added and removed as the window opens and
            // closes.
            this.poiseDamageModifier = new ParryPoiseDamageModifier(this.data.ParryDirection, this.movement, this.core.Root.transform);
            this.parryComponent.OnCheckParry += this.HandleParry;
            this.animationEventHandler.OnEnterAttackPhase += this.HandleEnter;
            this.animationEventHandler.OnAttackAction += this.HandleOnAction;
            this.startTimer.OnNotify += this.EnableParryWindow;
            this.endTimer.OnNotify += this.DisableParryWindow;
        }

        protected override void HandleDisable()
        {
            this.parryComponent.OnCheckParry -= this.HandleParry;
            this.animationEventHandler.OnEnterAttackPhase -= this.HandleEnter;
            this.animationEventHandler.OnAttackAction -= this.HandleOnAction;
            this.startTimer.OnNotify -= this.EnableParryWindow;
            this.endTimer.OnNotify -= this.DisableParryWindow;
            this.CleanupParryState();
        }

        protected override void HandleExit()
        {
            this.CleanupParryState();
        }

        /// <summary>
        /// Closes the window and stops both timers, so a pending delay cannot reopen or close the
        /// window after the attack ends.
        /// </summary>
        private void CleanupParryState()
        {
            this.DisableParryWindow();
            this.startTimer?.Stop();
            this.endTimer?.Stop();
        }

        private void EnableParryWindow()
        {
            this.poiseDamageReceiver.PoiseDamageModifiers.AddModifier(this.poiseDamageModifier);
            this.parryComponent.SetParryColliderSize(this.currentAttackData.ParryHitbox, this.currentAttackData.ParryType, this.core);
        }

        private void HandleOnAction()
        {
            // By default an attack action ends the parry window at once. NotEndOnAction keeps it
            // open until the end timer fires or the attack exits or is disabled.
            if (!this.currentAttackData.NotEndOnAction)
            {
                this.DisableParryWindow();
            }
        }

        private void DisableParryWindow()
        {
            this.poiseDamageReceiver.PoiseDamageModifiers.RemoveModifier(this.poiseDamageModifier);
            this.parryComponent.Disable();
            this.knockBackReceiver.ClearOwnedSuperArmor(this.parrySuperArmorToken);
        }

        private void HandleEnter(AttackPhases phase)
        {
            if (this.currentAttackData.ParryWindowStart.CheckPhase(phase))
            {
                // A zero-size ParryHitbox means the attack has no parry, so neither timer starts.
                // Otherwise the window opens and closes after each PhaseTime's Duration, counted
                // from entering its phase.
                if (this.currentAttackData.ParryHitbox.size != Vector2.zero)
                {
                    this.startTimer.Start(this.currentAttackData.ParryWindowStart.Duration);
                }
            }

            if (this.currentAttackData.ParryWindowEnd.CheckPhase(phase))
            {
                if (this.currentAttackData.ParryHitbox.size != Vector2.zero)
                {
                    this.endTimer.Start(this.currentAttackData.ParryWindowEnd.Duration);
                }
            }
        }

        private void HandleParry(ParryComponent targetParryComp, ParryType type, Core targetCore)
        {
            // Unstoppable targets cannot be parried at all: no effect, no Poise gain and no
            // callback to the target.
            if (targetCore.GetCoreComponent<KnockBackReceiver>().CurrentSuperArmorLevel == SuperArmorLevel.UnStopable)
            {
                return;
            }

            // The contact's angle relative to the owner's facing must lie inside the configured
            // ParryDirection range.
            if (!this.data.ParryDirection.IsBetween(this.DetermineDamageSourceDirection(targetParryComp.gameObject)))
            {
                return;
            }

            // Branches on this attack's own ParryType, while ParryStrategy then checks the type
            // reported by the contact. Only MeleeAttack triggers the parry animation and the
            // strategy.
            switch (this.currentAttackData.ParryType)
            {
                case ParryType.MeleeAttack:
                    this.weapon.Anim.SetTrigger("parry");
                    this.ParryStrategy(targetCore, type);

                    break;
                case ParryType.IsProjectile:
                    break;

                case ParryType.ParryWeapon:
                    break;
                case ParryType.SuperArmorAttack:
                    break;
                case ParryType.None:
                    break;
            }

            // These three steps run for every ParryType once both checks above pass.
            EffectManager.Instance?.PlayParryFB(this.weapon.CurrentState, this.transform.position, this.movement.FacingDirection);
            this.stats.IncreaseCurrent(StatType.Poise, this.currentAttackData.StaminaRecovery);
            targetParryComp.Parried(this.core);
        }

        private void ParryStrategy(Core targetCore, ParryType type)
        {
            // Only a contact reported as ParryWeapon leads to a counter. Stopping endTimer keeps
            // the window from closing on its delay, leaving that to the attack action, exit or
            // disable.
            if (type == ParryType.ParryWeapon)
            {
                this.endTimer.Stop();
                if (targetCore.GetCoreComponent<KnockBackReceiver>().CurrentSuperArmorLevel == SuperArmorLevel.None ||
                    targetCore.GetCoreComponent<KnockBackReceiver>().CurrentSuperArmorLevel == SuperArmorLevel.I)
                {
                    this.knockBackReceiver.SetOwnedSuperArmor(this.parrySuperArmorToken, SuperArmorLevel.I);
                    this.weapon.SetAttackState(WeaponStateType.execute);
                }
                WeaponParryEvent.Trigger(this.weapon, targetCore);
                WeaponRuntimeParryEvent.Trigger(this.weapon, new WeaponTargetContext(this.weapon, targetCore));
                EffectManager.Instance?.MeleeParry(this.transform.position);
            }
        }

        private float DetermineDamageSourceDirection(GameObject source)
        {
            // Angle of the source relative to the owner's facing, compared against ParryDirection
            // in HandleParry.
            return CombatUtilities.AngleFromFacingDirection(this.transform, source.transform, this.movement.FacingDirection);
        }

        /// <summary>
        /// Editor aid that draws every debug-flagged ParryHitbox from the weapon's data as a wire
        /// box offset from this transform, without mirroring for facing.
        /// </summary>
        private void OnDrawGizmosSelected()
        {
            if (!this.weaponData)
            {
                return;
            }

            var data = this.weaponData?.GetData<ParryData>()?.GetAllData();

            if (data == null)
            {
                return;
            }

            foreach (var entry in data.Values)
            {
                foreach (var attackData in entry.AttackData)
                {
                    if (attackData.debug)
                    {
                        Gizmos.DrawWireCube(transform.position + (Vector3)attackData.ParryHitbox.position, attackData.ParryHitbox.size);
                    }
                }
            }
        }
    }
}
