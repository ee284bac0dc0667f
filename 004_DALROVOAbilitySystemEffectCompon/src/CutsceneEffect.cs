/*
 * Runs a timed cutscene on the resolved target: it suppresses transient presentation, optionally
 * hides the target's renderers, makes it dodge damage, switches a player's input to the Wait
 * action map and freezes chosen time domains. Each change caches what it needs to undo itself, and
 * EndCutscene reverses all of them when a real-time DOTween delay expires or when the component is
 * removed. isActive guards both entry and exit so a second execution while running is ignored and
 * the teardown runs once.
 */
using System;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class CutsceneEffect : EffectComponent<CutsceneEffectData>
    {
        private const string WaitActionMapName = "Wait";

        /// <summary>
        /// Identity under which the dodge is registered, so ClearOwnedDodge removes only this
        /// effect's dodge and not dodges owned by others.
        /// </summary>
        private readonly object dodgeToken = new object();
        private Tween durationTween;
        private IDisposable transientPresentationSuppression;
        /// <summary>
        /// Set for the span between a successful ExecuteEffect and EndCutscene; blocks overlapping
        /// cutscenes from the same component.
        /// </summary>
        private bool isActive;

        private Core resolvedTarget;
        private Renderer[] cachedRenderers;
        /// <summary>
        /// Parallel to cachedRenderers, holding each renderer's enabled flag before hiding.
        /// </summary>
        private bool[] cachedRendererEnabled;
        private DamageReceiver cachedDamageReceiver;
        private string cachedActionMapName;
        /// <summary>
        /// Tracks whether the action map was actually switched, since DisablePlayerInput can bail
        /// out or be skipped for non-player targets.
        /// </summary>
        private bool didSwitchActionMap;

        public override void ExecuteEffect(Core target)
        {
            base.ExecuteEffect(target);
            // A repeat execution during a running cutscene is ignored rather than restarted, so
            // cached state is never overwritten.
            if (isActive) return;

            Core selected = ResolveTarget(target);
            if (!selected)
            {
                Debug.LogWarning($"[CutsceneEffect] 无法解析目标: {data.Target}");
                return;
            }

            isActive = true;
            resolvedTarget = selected;

            transientPresentationSuppression = POBAssetsUtilities.SuppressTransientEntityPresentation();

            if (data.HideRenderers)
            {
                HideRenderers(selected);
            }

            if (data.SetInvincible)
            {
                ApplyInvincible(selected);
            }

            // Input is only taken away when the target is the player.
            if (data.DisablePlayerInput && selected.IsPlayer)
            {
                DisablePlayerInput();
            }

            FreezeConfiguredDomains();

            POBAssetsUtilities.FeedBack(data.StartFeedback, core, core.DamagePosition);

            // SetUpdate(true) runs the timer on unscaled time, so frozen or slowed domains do not
            // stretch the cutscene; SetLink ties the tween's life to the holder's root object.
            durationTween = DOVirtual.DelayedCall(data.Duration, EndCutscene)
                                      .SetUpdate(true)
                                      .SetLink(core.Root);
        }

        public override void OnRemove()
        {
            if (isActive)
            {
                // Removal mid-cutscene forces the full rollback so no hidden renderers, dodge,
                // Wait map or frozen domain is left behind.
                EndCutscene();
            }
            // Repeated after EndCutscene for the inactive case; the helper is a no-op once
            // released.
            ReleaseTransientPresentationSuppression();
            base.OnRemove();
        }

        private void HideRenderers(Core selected)
        {
            if (!selected.Root) return;
            // Inactive children are included so every renderer under the root is recorded and
            // later restored.
            cachedRenderers = selected.Root.GetComponentsInChildren<Renderer>(true);
            cachedRendererEnabled = new bool[cachedRenderers.Length];
            for (int i = 0; i < cachedRenderers.Length; i++)
            {
                // The prior state is stored so restoring does not enable renderers that were
                // already off.
                cachedRendererEnabled[i] = cachedRenderers[i].enabled;
                cachedRenderers[i].enabled = false;
            }
        }

        private void ApplyInvincible(Core selected)
        {
            // Without a DamageReceiver nothing is cached and ClearInvincible has nothing to undo.
            if (!selected.TryGetCoreComponent(out cachedDamageReceiver)) return;
            cachedDamageReceiver.SetOwnedDodge(dodgeToken, true);
        }

        private void DisablePlayerInput()
        {
            var inputManager = POBInputManager.Instance;
            if (inputManager == null || inputManager.InputSetting == null) return;

            // The current map name is saved before switching; it can be null if no map is active.
            cachedActionMapName = inputManager.InputSetting.currentActionMap?.name;
            inputManager.InputSetting.SwitchCurrentActionMap(WaitActionMapName);
            didSwitchActionMap = true;
        }

        private void FreezeConfiguredDomains()
        {
            if (POBTimeSystem.Instance == null) return;
            var domains = data.FreezeTimeDomains;
            if (domains == null) return;

            foreach (var domain in domains)
            {
                POBTimeSystem.Instance.FreezeDomain(domain);
            }
        }

        private void EndCutscene()
        {
            if (!isActive) return;
            // Cleared first so a second call, from the tween or OnRemove, returns immediately.
            isActive = false;

            // Killing the tween stops a removal-triggered end from being followed by the timer
            // firing again.
            durationTween?.Kill();
            durationTween = null;

            RestoreRenderers();
            ClearInvincible();
            RestorePlayerInput();
            UnfreezeConfiguredDomains();
            ReleaseTransientPresentationSuppression();

            POBAssetsUtilities.FeedBack(data.EndFeedback, core, core.DamagePosition);

            resolvedTarget = null;
        }

        private void ReleaseTransientPresentationSuppression()
        {
            if (transientPresentationSuppression == null) return;
            transientPresentationSuppression.Dispose();
            transientPresentationSuppression = null;
        }

        private void RestoreRenderers()
        {
            if (cachedRenderers == null) return;
            for (int i = 0; i < cachedRenderers.Length; i++)
            {
                var r = cachedRenderers[i];
                // Renderers destroyed during the cutscene are skipped.
                if (r) r.enabled = cachedRendererEnabled[i];
            }
            cachedRenderers = null;
            cachedRendererEnabled = null;
        }

        private void ClearInvincible()
        {
            if (cachedDamageReceiver)
            {
                cachedDamageReceiver.ClearOwnedDodge(dodgeToken);
            }
            cachedDamageReceiver = null;
        }

        private void RestorePlayerInput()
        {
            if (!didSwitchActionMap)
            {
                cachedActionMapName = null;
                return;
            }

            var inputManager = POBInputManager.Instance;
            if (inputManager != null && inputManager.InputSetting != null)
            {
                // With no saved map name, the input falls back to the map named after the current
                // game state.
                var returnName = string.IsNullOrEmpty(cachedActionMapName)
                    ? GameManager.CurrentGameState.ToString()
                    : cachedActionMapName;
                inputManager.InputSetting.SwitchCurrentActionMap(returnName);
            }
            cachedActionMapName = null;
            didSwitchActionMap = false;
        }

        private void UnfreezeConfiguredDomains()
        {
            if (POBTimeSystem.Instance == null) return;
            var domains = data.FreezeTimeDomains;
            if (domains == null) return;

            foreach (var domain in domains)
            {
                // A positive RecoveryDuration lerps each domain back to scale 1 over that many
                // seconds; 0 restores it at once. Example: with the default 0.3, each frozen
                // domain ramps to full speed over 0.3 seconds.
                if (data.RecoveryDuration > 0f)
                {
                    POBTimeSystem.Instance.UnfreezeWithLerp(domain, 1f, data.RecoveryDuration);
                }
                else
                {
                    POBTimeSystem.Instance.UnfreezeDomain(domain);
                }
            }
        }
    }

    [System.Serializable]
    [DALROVO.AbilitySystem.AbilityComponentDoc(
        DALROVO.AbilitySystem.AbilityComponentDocCategory.Actor,
        "播片演出",
        "禁玩家输入 + 隐藏目标渲染 + 无敌 + 可选冻结时间域。",
        "用于技能/大招的过场演出。时间正常流逝（除非通过 FreezeTimeDomains 指定冻结的域），仅在作用目标为玩家时切到 Wait ActionMap。固定时长 DOTween 实时计时。OnRemove 时会强制回滚未完成的状态。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class CutsceneEffectData : EffectComponentData<CutsceneEffect>
    {
        [field: SerializeField]
        public FeedBacksInfo StartFeedback { get; private set; }

        [field: SerializeField]
        public FeedBacksInfo EndFeedback { get; private set; }

        /// <summary>
        /// Seconds of unscaled time before EndCutscene runs; 0 ends on DOTween's next update.
        /// </summary>
        [field: SerializeField, Min(0f)]
        public float Duration { get; private set; } = 2f;

        [field: SerializeField]
        public bool HideRenderers { get; private set; } = true;

        [field: SerializeField]
        public bool SetInvincible { get; private set; } = true;

        [field: SerializeField]
        public bool DisablePlayerInput { get; private set; } = true;

        [field: SerializeField]
        public TimeDomain[] FreezeTimeDomains { get; private set; } = Array.Empty<TimeDomain>();

        [field: SerializeField, Min(0f)]
        public float RecoveryDuration { get; private set; } = 0.3f;
    }
}
