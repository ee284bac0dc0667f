/*
 * The player state for death. Enter marks the state as dodging, then HandleDeath plays the death
 * effects, holds the body in place, moves the game to Wait, slows time for a moment and schedules
 * HandleFinish on unscaled time. HandleFinish picks the outcome by room and level, unless an
 * OnPlayerDeathFinish handler claims it. Exit kills the pending finish call, so a finish only runs
 * while this state is current.
 */
using System;
using DG.Tweening;

namespace DALROVO
{
    public class PlayerDeathState : PlayerState
    {
        private Tween finishTween;

        public static event Action OnPlayerDeath;
        public static event Func<bool> OnPlayerDeathFinish;

        public PlayerDeathState(Player player, PlayerStateMachine stateMachine, string animBoolName, FSMSystem.StateType stateType) : base(player, stateMachine, animBoolName, stateType)
        {
        }

        public override void Enter()
        {
            base.Enter();
            SetStateDodge(true);
            HandleDeath();
        }

        public override void Exit()
        {
            CancelFinishTween();
            base.Exit();
        }

        private void HandleDeath()
        {
            // TryGetExisting only looks up a manager that already exists. An active time stop is
            // ended before the death time scale is set.
            if (POBTimeManager.TryGetExisting(out var timeManager) && timeManager.HasActiveTimeStop)
                timeManager.ForceEndAllTimeStop();

            var configHandle = ConfigInitSingleton<DALROVO.EffectsConfig>.Current;
            // Clears any earlier pending finish, so at most one HandleFinish is scheduled per
            // entry.
            CancelFinishTween();
            EffectManager.Instance.PlayerDeathFeedBacks();
            POBAssetsUtilities.FeedBackPure(configHandle.DeathFB, core.transform.position, true);
            movement.SetGravityScale(0f);
            movement.SetVelocityZero();
            movement.SetVelocityY(1f);
            GameStateEvent.RaiseChangeGameStateEvent(this, GameState.Wait);
            PanelManager.Instance.CloseAllPanel();
            core.SetRendererFade(1f, 0f, configHandle.DeathFadeDuration);
            MoreMountains.Tools.MMSingleton<MoreMountains.Feedbacks.MMTimeManager>.Instance.SetTimeScaleTo(configHandle.DeathFreezeTimeScale);
            // SetUpdate(true) runs the delay on unscaled time, so scale 1 comes back after
            // DeathFreezeDuration real seconds even at a near-zero scale. This call is not stored,
            // so Exit does not cancel it.
            DOVirtual.DelayedCall(configHandle.DeathFreezeDuration, () =>
            {
                MoreMountains.Tools.MMSingleton<MoreMountains.Feedbacks.MMTimeManager>.Instance.SetTimeScaleTo(1);
            }).SetUpdate(true);
            CameraManager.Instance.DeathZoom();
            OnPlayerDeath?.Invoke();
            // Also on unscaled time. It is stored so that Exit or re-entry can kill it.
            finishTween = DOVirtual.DelayedCall(configHandle.DeathFinishDelay, HandleFinish).SetUpdate(true);
        }

        private void HandleFinish()
        {
            // The delayed call may fire after the machine has moved on or during exit; then it
            // does nothing.
            if (stateMachine.CurrentState != this || isExitingState)
            {
                return;
            }
            if (TryHandleFinishOverride())
            {
                return;
            }
            // The checks run in order: RoomTower deactivates the player; EndRoom triggers run
            // completion and the score panel; any level above Level_1 gets the score panel.
            // Level_1 and below, in other rooms, deactivate the player. The level test relies on
            // the enum's order.
            if (POBSceneManager.CurrentRoomType == RoomType.RoomTower)
            {
                Player.Instance.SetPlayerActive(false, true);
            }
            else if (POBSceneManager.CurrentRoomType == RoomType.EndRoom)
            {
                RunCompletionEvent.Trigger();
                PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ScorePanel);
            }
            else if (POBSceneManager.CurrentLevel > LevelType.Level_1)
            {
                PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ScorePanel);
            }
            else
            {
                Player.Instance.SetPlayerActive(false, true);
            }
        }

        /// <summary>
        /// Each subscriber is called on its own, in subscription order, so a handler that throws is
        /// logged and skipped. The first one to return true ends the loop, and later handlers are
        /// not called. A plain multicast call would return only the last result.
        /// </summary>
        private static bool TryHandleFinishOverride()
        {
            if (OnPlayerDeathFinish == null)
            {
                return false;
            }

            var handlers = OnPlayerDeathFinish.GetInvocationList();
            for (int i = 0; i < handlers.Length; i++)
            {
                try
                {
                    if (((Func<bool>)handlers[i])())
                    {
                        return true;
                    }
                }
                catch (Exception exception)
                {
                    UnityEngine.Debug.LogException(exception);
                }
            }

            return false;
        }

        private void CancelFinishTween()
        {
            if (finishTween == null)
            {
                return;
            }

            if (finishTween.IsActive())
            {
                // Kill(false) stops the tween without completing it, so the kill does not invoke
                // HandleFinish.
                finishTween.Kill(false);
            }

            finishTween = null;
        }
    }
}
