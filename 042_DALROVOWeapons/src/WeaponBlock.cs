/*
 * Lets a weapon block incoming damage, knockback and poise damage during a timed window of an
 * attack. Three block modifiers share the attack's allowed block directions, the movement
 * component and the root transform. On each phase the directions are refreshed, and a timer starts
 * when the phase matches the configured window start or end; these timers add or remove all three
 * modifiers on the core's receivers. The window closes early on an interrupt, on exit, and when
 * stamina reaches zero, which also plays the weapon-break animation. A successful block plays
 * optional particles and audio, a small shockwave and the block animation, and raises two block
 * events.
 */
using System.Linq;
using DALROVO.Modifiers;
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using DALROVO;


namespace DALROVO.Weapons
{
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class WeaponBlockData : AttackData
    {
        [field: SerializeField] public PhaseTime BlockWindowStart { get; private set; }
        [field: SerializeField] public PhaseTime BlockWindowEnd { get; private set; }
        [field: SerializeField] public BlockDirection[] BlockDirections { get; private set; }
    }

    public class WeaponBlock : WeaponComponent<BlockData, WeaponBlockData>
    {
        private BlockDamageModifier damageModifier;
        private BlockKnockBackModifier knockBackModifier;
        private BlockPoiseDamageModifier poiseDamageModifier;

        /// <summary>
        /// Each timer delays its window edge by the configured Duration after the matching phase
        /// begins; both are stopped on exit so a pending edge cannot fire after the attack has
        /// ended.
        /// </summary>
        private TimerNotifier startTimer = new();
        private TimerNotifier endTimer = new();

        protected override void HandleEnable()
        {

            // The modifiers are built from the attack data current at enable time;
            // RefreshBlockDirections later swaps in each new attack's directions when a phase
            // begins.
            damageModifier = new(currentAttackData.BlockDirections.ToList(), movement, core.Root.transform);
            knockBackModifier = new(currentAttackData.BlockDirections.ToList(), movement, core.Root.transform);
            poiseDamageModifier = new(currentAttackData.BlockDirections.ToList(), movement, core.Root.transform);

            animationEventHandler.OnEnterAttackPhase += HandleEnterAttackPhase;
            animationEventHandler.OnEnableInterrupt += DisableBlockWindow;

            stats.Stamina.OnCurrentValueZero += WeaponBreak;


            startTimer.OnNotify += EnableBlockWindow;
            endTimer.OnNotify += DisableBlockWindow;
            // Block feedback is driven only by the damage modifier's event, so it is not repeated
            // for the knockback and poise modifiers.
            damageModifier.OnBlock += HandleSuccessfulBlock;
        }


        protected override void HandleDisable()
        {

            animationEventHandler.OnEnterAttackPhase -= HandleEnterAttackPhase;
            animationEventHandler.OnEnableInterrupt -= DisableBlockWindow;
            stats.Stamina.OnCurrentValueZero -= WeaponBreak;

            startTimer.OnNotify -= EnableBlockWindow;
            endTimer.OnNotify -= DisableBlockWindow;

            damageModifier.OnBlock -= HandleSuccessfulBlock;

        }

        protected override void HandleExit()
        {
            startTimer?.Stop();
            endTimer?.Stop();
            DisableBlockWindow();
        }

        private void HandleEnterAttackPhase(AttackPhases phase)
        {
            RefreshBlockDirections();

            // Start and end are checked independently, so one phase can both open the window and
            // schedule its closing, each after its own delay.
            if (currentAttackData.BlockWindowStart.CheckPhase(phase))
                startTimer.Start(currentAttackData.BlockWindowStart.Duration);
            if (currentAttackData.BlockWindowEnd.CheckPhase(phase))
                endTimer.Start(currentAttackData.BlockWindowEnd.Duration);
        }

        private void RefreshBlockDirections()
        {
            damageModifier.SetBlockDirections(currentAttackData.BlockDirections);
            knockBackModifier.SetBlockDirections(currentAttackData.BlockDirections);
            poiseDamageModifier.SetBlockDirections(currentAttackData.BlockDirections);
        }

        private void WeaponBreak()
        {
            weapon.Anim.SetTrigger("weaponBreak");

            DisableBlockWindow();

        }

        private void EnableBlockWindow()
        {
            damageReceiver.DamageModifiers.AddModifier(damageModifier);
            knockBackReceiver.KnockBackModifiers.AddModifier(knockBackModifier);
            poiseDamageReceiver.PoiseDamageModifiers.AddModifier(poiseDamageModifier);
        }

        /// <summary>
        /// Runs from the end timer, interrupts, stamina break and exit, so it can be reached when
        /// the window never opened.
        /// </summary>
        private void DisableBlockWindow()
        {
            damageReceiver.DamageModifiers.RemoveModifier(damageModifier);
            knockBackReceiver.KnockBackModifiers.RemoveModifier(knockBackModifier);
            poiseDamageReceiver.PoiseDamageModifiers.RemoveModifier(poiseDamageModifier);
        }

        private void HandleSuccessfulBlock(DALROVO.CoreSystem.Core targetCore)
        {
            if (data.BlockParticles)
            {
                DALROVO.AssetsSystem.AssetsManager.SpawnRandom(data.BlockParticles, transform.position, data.BlockParticlesOffset, movement.FacingDirection, PoolType.WeaponParticles);
            }
            if (data.BlockAudio)
            {
                PersistentSingleton<AudioManager>.Instance.PlayRandomSFXAudio(data.BlockAudio);
            }
            EffectManager.ShockWave(transform.position, SizeType.Small);
            weapon.Anim.SetTrigger("block");
            SubjectEvent<WeaponBlockEvent, Weapon, CoreSystem.Core>.Trigger(weapon, targetCore);
            SubjectEvent<WeaponRuntimeBlockEvent, IWeaponRuntime, WeaponTargetContext>.Trigger(weapon, new WeaponTargetContext(weapon, targetCore));
        }
    }
}

namespace DALROVO.Weapons
{
    [System.Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class BlockData : WeaponComponentData<WeaponBlockData>
    {
        public override System.Type GetDependencyType() => typeof(WeaponBlock);

        [field: SerializeField] public GameObject BlockParticles { get; private set; }
        [field: SerializeField] public Vector2 BlockParticlesOffset { get; private set; }
        [field: SerializeField] public AudioClip BlockAudio { get; private set; }
    }
}
