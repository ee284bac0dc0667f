/*
 * Plays hit and break feedback on a health bar and a poise bar for a single bound Core. Bind first
 * clears any earlier binding, then subscribes to class-level damage, poise-damage and break events
 * that fire for every core, so each handler filters for the bound, living owner. A latch lets
 * break feedback play once per break and re-arms when the Stamina OnCurrentValueMax event fires.
 * Unbind removes every subscription and clears bar debris before dropping the references.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities.Interfaces;

namespace DALROVO;

internal sealed class HUDCombatFeedbackBinding
{
    private Core owner;
    private Stats stats;
    private POBProgressBar healthBar;
    private POBProgressBar poiseBar;
    private bool breakFeedbackPlayed;

    internal void Bind(Core core, POBProgressBar health, POBProgressBar poise)
    {
        // Clearing first keeps repeated Bind calls from stacking duplicate handlers on the shared
        // events.
        Unbind();
        if (!core)
        {
            return;
        }

        owner = core;
        stats = core.GetCoreComponent<Stats>();
        healthBar = health;
        poiseBar = poise;
        // A core that is already broken at bind time counts as having played its break feedback,
        // so it is not replayed.
        breakFeedbackPlayed = stats && stats.IsBreak;
        if (stats)
        {
            stats.Stamina.OnCurrentValueMax += HandlePoiseRecovery;
        }
        DamageReceiver.OnDamage += HandleDamage;
        PoiseDamageReceiver.OnPoiseDamage += HandlePoiseDamage;
        BaseEvent<BreakEvent, Core>.Register(HandleBreak);
    }

    internal void Unbind()
    {
        DamageReceiver.OnDamage -= HandleDamage;
        PoiseDamageReceiver.OnPoiseDamage -= HandlePoiseDamage;
        BaseEvent<BreakEvent, Core>.Unregister(HandleBreak);
        if (stats)
        {
            stats.Stamina.OnCurrentValueMax -= HandlePoiseRecovery;
        }
        // Leftover debris on the outgoing bars is cleared before the references are dropped.
        healthBar?.ClearDebrisFeedback();
        poiseBar?.ClearDebrisFeedback();
        owner = null;
        stats = null;
        healthBar = null;
        poiseBar = null;
        breakFeedbackPlayed = false;
    }

    private bool IsCurrentLivingOwner(Core core)
    {
        // The events are shared by all cores, so this check keeps feedback to the bound core and
        // only while its health is above zero.
        return owner && core == owner && stats && stats.Health.CurrentValue > 0f;
    }

    private void HandleDamage(Core core, DamageData damage)
    {
        // Zero damage, damage-over-time ticks and heals produce no impact feedback.
        if (!IsCurrentLivingOwner(core) || damage.DamageAmount <= 0f || damage.IsDot || damage.DamageType == DamageType.Heal)
        {
            return;
        }

        healthBar?.PlayImpactFeedback(breaking: false);
    }

    private void HandlePoiseDamage(Core core, PoiseDamageData damage)
    {
        if (!IsCurrentLivingOwner(core) || stats.Stamina.MaxValue <= 0f || damage.PoiseDamageAmount <= 0)
        {
            return;
        }

        poiseBar?.PlayImpactFeedback(breaking: false);
    }

    private void HandleBreak(Core core)
    {
        if (!IsCurrentLivingOwner(core) || stats.Stamina.MaxValue <= 0f || !stats.IsBreak || breakFeedbackPlayed)
        {
            return;
        }

        // The latch stays set until HandlePoiseRecovery clears it.
        breakFeedbackPlayed = true;
        poiseBar?.PlayBreakFeedback();
    }

    private void HandlePoiseRecovery()
    {
        breakFeedbackPlayed = false;
    }
}
