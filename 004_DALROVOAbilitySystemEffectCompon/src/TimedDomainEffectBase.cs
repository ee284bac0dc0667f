/*
 * Base class for effects that take control of time domains for a fixed real-time duration.
 * ExecuteEffect ignores repeat calls while active. On a fresh call it requires POBTimeSystem, runs
 * the PrepareDomainControl hook, subscribes to game-state events, optionally disables player
 * actions, binds environment objects if needed, applies the subclass's domain control, and starts
 * a DOTween tween that runs for Duration. Each tween tick can drain a stat, and the effect ends
 * early when the stat runs short. Completion, kill, drain failure, an exception during setup, and
 * OnRemove all funnel into EndTimedEffect. EndTimedEffect is safe to call repeatedly because it
 * snapshots and clears its flags first. The tween pauses while a PanelManager moves the game from
 * Gameplay to UI and resumes on return to Gameplay.
 */
using System;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public abstract class TimedDomainEffectBase<TData> : EffectComponent<TData>
        where TData : EffectComponentData, ITimedDomainEffectData
    {
        /// <summary>
        /// Null whenever no timed run is in progress; EndTimedEffect nulls it before killing it.
        /// </summary>
        private Tween durationTween;
        private Stats stats;
        private bool isActive;
        /// <summary>
        /// Set just before ApplyDomainControl, so RestoreDomainControl runs only once Apply was
        /// reached, even if Apply threw partway through.
        /// </summary>
        private bool domainControlApplied;
        /// <summary>
        /// Never reset, so the missing-Stats warning is logged at most once per component instance.
        /// </summary>
        private bool statsMissingWarningLogged;
        private bool subscribedToGameState;
        /// <summary>
        /// Written by the before-change handler and consumed (always reset) by the after-change
        /// handler of the same transition.
        /// </summary>
        private bool pendingGameplayPanelUiPause;
        private bool pausedByGameplayPanel;
        private Player actionDisabledPlayer;
        /// <summary>
        /// Opaque handle returned by ActionDisableRegistry.Add; non-null means actions are
        /// currently disabled by this effect.
        /// </summary>
        private object playerActionDisableToken;

        protected abstract bool ShouldDisablePlayerActions { get; }
        protected abstract void ApplyDomainControl(POBTimeSystem timeSystem);
        protected abstract void RestoreDomainControl(POBTimeSystem timeSystem);

        /// <summary>
        /// Caches Stats once; it may be null, which OnTick handles by skipping the drain.
        /// </summary>
        public sealed override void OnAdd()
        {
            base.OnAdd();
            stats = core.GetCoreComponent<Stats>();
        }

        public sealed override void ExecuteEffect(Core target)
        {
            // The base call runs on every execution, including ones that return early because the
            // effect is already active.
            base.ExecuteEffect(target);
            // A second execution while running neither restarts nor extends the duration.
            if (isActive) return;

            POBTimeSystem timeSystem = POBTimeSystem.Instance;
            if (timeSystem == null)
            {
                Debug.LogWarning($"[{GetType().Name}] POBTimeSystem.Instance is null.");
                return;
            }

            // Set before the try block, so the catch's EndTimedEffect sees the effect as active
            // and undoes any partial setup.
            isActive = true;
            try
            {
                PrepareDomainControl();
                SubscribeGameState();
                RegisterPlayerActionDisable(target);
                if (AffectsDomain(TimeDomain.Environment))
                {
                    TimeAwareEnvironmentBinder.EnsureSceneObjectsBound();
                }

                domainControlApplied = true;
                ApplyDomainControl(timeSystem);
                POBAssetsUtilities.FeedBack(data.StartFeedback, core, core.DamagePosition);

                // The tween's 0-to-1 value is only a clock. SetUpdate(true) makes it ignore
                // Time.timeScale. SetLink kills it if core.Root is destroyed. OnKill ends the
                // effect when the tween is killed from outside before completing.
                durationTween = DOVirtual.Float(0f, 1f, data.Duration, OnTick)
                    .SetUpdate(true)
                    .SetEase(Ease.Linear)
                    .SetLink(core.Root)
                    .OnComplete(EndTimedEffect)
                    .OnKill(() =>
                    {
                        // EndTimedEffect clears isActive before killing the tween, so the OnKill
                        // raised by its own Kill does not re-enter.
                        if (isActive)
                        {
                            EndTimedEffect();
                        }
                    });
            }
            catch
            {
                EndTimedEffect();
                // Teardown has already run, and the original exception is rethrown to the caller.
                throw;
            }
        }

        /// <summary>
        /// Runs first, before subscriptions or domain control, so subclasses can set up state that
        /// ApplyDomainControl relies on.
        /// </summary>
        protected virtual void PrepareDomainControl()
        {
        }

        /// <summary>
        /// A null AffectedDomains array is treated as empty, so domain loops and AffectsDomain
        /// never see null.
        /// </summary>
        protected TimeDomain[] AffectedDomains => data.AffectedDomains ?? Array.Empty<TimeDomain>();

        protected bool AffectsDomain(TimeDomain domain)
        {
            return Array.IndexOf(AffectedDomains, domain) >= 0;
        }

        /// <summary>
        /// Per tick the drain is DrainPerSecond times the realtime delta. For example, 10 per
        /// second over a 0.02 s frame is 0.2. If the stat is absent or below 0.2, the effect ends
        /// without draining. A value exactly equal to 0.2 is drained to zero and the effect
        /// continues.
        /// </summary>
        private void OnTick(float progress)
        {
            if (!data.UseResourceDrain) return;

            if (stats == null)
            {
                if (!statsMissingWarningLogged)
                {
                    Debug.LogWarning($"[{GetType().Name}] UseResourceDrain is enabled but no Stats component was found; skipping resource drain while the time effect continues.");
                    statsMissingWarningLogged = true;
                }

                return;
            }

            float drainAmount = data.DrainPerSecond * GameplayClock.Realtime.DeltaTime;
            if (!stats.CurrentStats.TryGetValue(data.DrainStatType, out CoreSystem.StatsSystem.CurrentStat currentStat) ||
                currentStat.CurrentValue < drainAmount)
            {
                EndTimedEffect();
                return;
            }

            // The drain is applied as a negative increase of the current value.
            stats.IncreaseCurrent(data.DrainStatType, -drainAmount, false);
        }

        private void EndTimedEffect()
        {
            // Flags are captured and cleared up front, so a repeat or re-entrant call does no
            // feedback or restore a second time.
            bool wasActive = isActive;
            bool wasDomainControlApplied = domainControlApplied;
            isActive = false;
            domainControlApplied = false;
            // Unsubscribing and releasing player actions happen on every call, even when the
            // effect was not active.
            UnsubscribeGameState();
            RestorePlayerActions();

            Tween tween = durationTween;
            durationTween = null;
            if (tween != null && tween.IsActive())
            {
                // Kill(false) skips OnComplete; the OnKill callback still fires, but it sees
                // isActive false and does nothing.
                tween.Kill(false);
            }

            if (!wasActive) return;

            // try/finally guarantees the domain restore even if the end feedback throws.
            try
            {
                // End feedback is skipped when the owning core or its root is already destroyed.
                if (core && core.Root)
                {
                    POBAssetsUtilities.FeedBack(data.EndFeedback, core, core.DamagePosition);
                }
            }
            finally
            {
                POBTimeSystem timeSystem = POBTimeSystem.Instance;
                if (timeSystem != null && wasDomainControlApplied)
                {
                    RestoreDomainControl(timeSystem);
                }
            }
        }

        private void SubscribeGameState()
        {
            // Guards against double subscription if ExecuteEffect runs again after a failed
            // teardown.
            if (subscribedToGameState) return;
            GameStateEvent.OnBeforeStateChange += HandleBeforeGameStateChange;
            GameStateEvent.OnAfterStateChange += HandleAfterGameStateChange;
            subscribedToGameState = true;
        }

        private void UnsubscribeGameState()
        {
            if (subscribedToGameState)
            {
                GameStateEvent.OnBeforeStateChange -= HandleBeforeGameStateChange;
                GameStateEvent.OnAfterStateChange -= HandleAfterGameStateChange;
                subscribedToGameState = false;
            }

            // Pause bookkeeping is always dropped, so a later run starts unpaused.
            pendingGameplayPanelUiPause = false;
            pausedByGameplayPanel = false;
        }

        private void HandleBeforeGameStateChange(object sender, GameState previousState)
        {
            // Only a PanelManager-driven exit from Gameplay qualifies; other senders or previous
            // states leave the tween running.
            pendingGameplayPanelUiPause = isActive &&
                previousState == GameState.Gameplay &&
                sender is PanelManager;
        }

        private void HandleAfterGameStateChange(object sender, GameState state)
        {
            // With no live tween there is nothing to pause or resume, so the pending mark is
            // discarded.
            if (!isActive || durationTween == null || !durationTween.IsActive())
            {
                pendingGameplayPanelUiPause = false;
                return;
            }

            if (state == GameState.UI && pendingGameplayPanelUiPause)
            {
                durationTween.Pause();
                pausedByGameplayPanel = true;
            }
            else if (state == GameState.Gameplay && pausedByGameplayPanel)
            {
                durationTween.Play();
                pausedByGameplayPanel = false;
            }

            pendingGameplayPanelUiPause = false;
        }

        private void RegisterPlayerActionDisable(Core target)
        {
            // At most one disable token is held at a time; subclasses opt in through
            // ShouldDisablePlayerActions.
            if (!ShouldDisablePlayerActions || playerActionDisableToken != null) return;

            Player player = ResolveActionDisabledPlayer(target);
            if (!player) return;

            actionDisabledPlayer = player;
            playerActionDisableToken = player.ActionDisableRegistry.Add(PlayerActionDisableMask.All);
            // Actions already in progress are cancelled, not just future ones blocked.
            player.CancelDisabledActiveActions(PlayerActionDisableMask.All, DisabledActiveActionPolicy.CancelActiveAction, DisabledActiveActionPolicy.CancelActiveAction);
        }

        /// <summary>
        /// Lookup order: the target when it is a player, then the owning core when it is a player,
        /// then Player.Instance, which may be null.
        /// </summary>
        private Player ResolveActionDisabledPlayer(Core target)
        {
            if (target && target.IsPlayer && target.Root &&
                target.Root.TryGetComponent<Player>(out Player resolvedPlayer))
            {
                return resolvedPlayer;
            }

            if (core && core.IsPlayer && core.Root &&
                core.Root.TryGetComponent<Player>(out Player ownerPlayer))
            {
                return ownerPlayer;
            }

            return Player.Instance;
        }

        private void RestorePlayerActions()
        {
            // The token is removed only from the player it was registered on.
            if (actionDisabledPlayer && playerActionDisableToken != null)
            {
                actionDisabledPlayer.ActionDisableRegistry.Remove(playerActionDisableToken);
            }

            actionDisabledPlayer = null;
            playerActionDisableToken = null;
        }

        public sealed override void OnRemove()
        {
            EndTimedEffect();
            base.OnRemove();
        }
    }
}
