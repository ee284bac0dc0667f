/*
 * Runs the player's ultimate. CanUlt gates it on input, blood energy and the data's use gate, then
 * starts an ability action through the inherited TryStart. During an animated startup, enemy,
 * projectile and environment time slow while the player animator runs on unscaled time. At the
 * commit point, the lifecycle calls CommitActionUltimate, which rechecks the conditions and
 * triggers the ultimate. Only ultimates with a ConstantWaste above zero enter the sustained mode
 * marked by isUltimating. UpdateUlt drains energy, tracks a held-button cancel and spawns
 * afterimages until UltimateEnd clears it.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Skill;
using DALROVO.Weapons;
using UnityEngine;
using Object = UnityEngine.Object;

public class PlayerUltimateState : PlayerAbilityActionState
{
    /// <summary>
    /// Time domains slowed during the startup animation; the player's own domain is not among them.
    /// </summary>
    private static readonly TimeDomain[] UltimateStartupSlowDomains =
    {
        TimeDomain.Enemy,
        TimeDomain.Projectile,
        TimeDomain.Environment
    };
    private const string UltimateOverrideKey = "Ultimate";
    
    public static event Action<SkillHandler> OnUltInit;
    public static event Action<bool> OnEnableInteract;
    public static event Action<bool> OnUlt;
    public readonly SkillHandler SkillHandler = new(false);

    private bool isUltimating;
    public bool IsUltimating => isUltimating;
    private bool waitForUltimateInputRelease;
    /// <summary>
    /// Unscaled seconds the ultimate input has been held while ultimating; reaching UltCancelTime
    /// ends the ultimate.
    /// </summary>
    private float cancelTimer = 0f;
    /// <summary>
    /// State time of the last afterimage spawn.
    /// </summary>
    private float timer = 0f;
    /// <summary>
    /// Created once with auto-kill off, then played forward on each activation and backward on each
    /// end.
    /// </summary>
    private Tween ultTween;
    private UltimateTemporaryWeaponSession temporaryWeaponSession;
    /// <summary>
    /// Incremented on each sustained activation so an awaited continuation can tell that a newer
    /// run has started.
    /// </summary>
    private int ultimateRunToken;
    private string reportedActionError;
    /// <summary>
    /// Identity key for this state's speed modifiers, so clearing removes only the modifiers set
    /// here.
    /// </summary>
    private readonly object ultimateStartupSlowToken = new object();
    
    private SkillDataSO ultimateData => SkillHandler.SkillData;

    public PlayerUltimateState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
        
    }
    
    public bool CanUlt()
    {
        if (!ultimateData) return false;

        var input = POBInputManager.ActionInputs[3];
        var pressed = input.IsPressed;
        var held = input.IsHeld;

        if (pressed)
            POBInputManager.UseActionInput(PlayerInputType.Ultimate);

        // Set when an ultimate ends with the button still held. A held press is then ignored until
        // the button is released once, so the same hold cannot start it again.
        if (waitForUltimateInputRelease)
        {
            if (held)
                return false;

            waitForUltimateInputRelease = false;
        }

        if (!(pressed || held) || stateMachine.CurrentState == this || isUltimating)
            return false;

        if (player.IsActionDisabled(PlayerActionDisableMask.Ultimate))
            return false;

        // Energy must reach the active cost computed from the maximum; the same check repeats at
        // commit.
        if (stats.BloodEnergy.CurrentValue < ultimateData.GetActiveBE(stats.BloodEnergy.MaxValue))
            return false;

        if (!ultimateData.PassesUseGate(core))
            return false;

        return TryStartAbilityAction(pressed);
    }

    public void UpdateUlt()
    {
        if (!ultimateData) return;

        // With SuperCancel set, the trigger check is polled on every call.
        if (ultimateData.SuperCancel)
            CanUlt();
        
        SkillHandler.UpdateHandler(cancelTimer);
        
        if (ultimateData.ActiveDashSuperCancel && isUltimating)
            player.DashState.CanDash();

        // Passive recovery runs only while the bar is below max, the ultimate is neither starting
        // nor active, and UltRecovery is positive. A recovery of 2, haste of 1.5 and frame time of
        // 0.02 gives 0.06.
        if (stats.BloodEnergy.CurrentValue < stats.BloodEnergy.MaxValue &&
            stateMachine.CurrentState != this && !isUltimating && ultimateData.UltRecovery > 0f)
        {
            stats.IncreaseCurrent(StatType.BloodEnergy, ultimateData.UltRecovery * stats.Haste * StateDeltaTime);
        }

        if (isUltimating) stats.DecreaseCurrent(StatType.BloodEnergy, ultimateData.ConstantWaste * StateDeltaTime);
        if (isUltimating && POBInputManager.ActionInputs[3].IsHeld)
        {
            // Unscaled delta keeps the hold-to-cancel time in real seconds even while time is
            // slowed.
            cancelTimer += Time.unscaledDeltaTime;
        }
        else
        {
            cancelTimer = 0f;
        }

        if (cancelTimer >= ultimateData.UltCancelTime)
        {
            UltimateEnd();
        }

        // One afterimage is spawned per AfterImageDuration of state time while active.
        if (isUltimating && StateNow > timer + ultimateData.AfterImageDuration)
        {
            POBAssetsUtilities.SpawnEntityAfterImage(core);
            timer = StateNow;
        }
    }

    public void InitUlt(SkillDataSO newUltData)
    {
        // A starting or running ultimate is left to idle and ended before the handler gets the new
        // data.
        if (stateMachine.CurrentState == this || (SkillHandler.SkillData && IsCurrentSourceData(SkillHandler.SkillData)))
            player.StateMachine.ChangeState(player.IdleState);
        
        if (isUltimating) UltimateEnd();
        SkillHandler.ChangeSkill(core,newUltData);
        reportedActionError = string.Empty;
        OnUltInit?.Invoke(SkillHandler);
        // The screen effect is reset to zero so no leftover value from the old ultimate remains.
        EffectManager.SetVoroni(0);
        player.Stats.SetPreventBEAllTime(newUltData.PreventBERegenAllTime);
    }

    public void HandleRestart()
    {
        if (isUltimating) UltimateEnd();
        // Drops the session reference without calling Restore.
        temporaryWeaponSession = null;
        EffectManager.SetVoroni(0);
    }

    protected override void ApplyAnimationOverrides(AbilityActionDataSO action)
    {
        if (!core.OverrideAnim)
            return;

        // The air clip is used when UseAirAnimation is set.
        core.OverrideAnim[UltimateOverrideKey] = GetUltimateClip(action, UseAirAnimation);
    }

    /// <summary>
    /// Gives zero when the action has no usable clip.
    /// </summary>
    protected override float GetClipDuration()
    {
        var clip = GetUltimateClip(CurrentAction, UseAirAnimation);
        return clip ? clip.length : 0f;
    }

    protected override void OnAnimatedActionStarted(AbilityActionRequest request)
    {
        var source = request.SourceData as SkillDataSO;
        if (!source) return;

        // Runs only for skill-data sources. It turns on dodge and consumes the input, so the press
        // that started the startup cannot trigger again.
        SetStateDodge(true);
        POBInputManager.UseActionInput(PlayerInputType.Ultimate);
        ApplyUltimateStartupSlow(source.UltTimescale);
        // Unscaled time keeps the player's animation at full speed while the slowed domains run at
        // UltTimescale.
        player.Anim.updateMode = AnimatorUpdateMode.UnscaledTime;
        EffectManager.Instance?.EnterUltState(player.CurrentClassType);
        if (source.HasChangeWeapons)
            OnEnableInteract?.Invoke(false);
    }

    protected override void OnAnimatedActionExiting(AbilityActionRequest request)
    {
        player.Anim.updateMode = AnimatorUpdateMode.Normal;
        ClearUltimateStartupSlow();
        // A startup that exits without committing resets the screen effect that the startup began.
        if (!IsActionCommitted)
            EffectManager.SetVoroni(0f);

        var source = request.SourceData as SkillDataSO;
        // A sustained ultimate keeps interaction off; UltimateEnd turns it back on.
        if (source && source.HasChangeWeapons && !isUltimating)
            OnEnableInteract?.Invoke(true);
    }

    private static AnimationClip GetUltimateClip(AbilityActionDataSO action, bool useAirAnimation)
    {
        if (!action)
            return null;

        var animations = action.ResolveAnimation(useAirAnimation);
        // Uses the action clip, or the anticipation clip when no action clip is set.
        return animations.ActionClip ? animations.ActionClip : animations.AnticipationClip;
    }

    private bool TryStartAbilityAction(bool pressed)
    {
        var action = ultimateData.Action;
        if (!action)
        {
            ReportActionErrorOnce($"Ultimate '{ultimateData.name}' 缺少 Ability Action 配置。");
            return false;
        }

        var directTrigger = ultimateData.DirectTrigger;
        // A direct trigger must pair with a non-animated action and a normal trigger with an
        // animated one, so equal flags mean a mismatched setup.
        if (action.IsAnimated == directTrigger)
        {
            ReportActionErrorOnce($"Ultimate '{ultimateData.name}' DirectTrigger 与 Action '{action.name}' 的动画配置不一致。");
            return false;
        }

        if (directTrigger && !pressed)
            return false;

        var lifecycle = new UltimateActionLifecycle(this, ultimateData);
        var request = AbilityActionRequest.ForPlayerAction(core, action, ultimateData, lifecycle, stateType);
        if (TryStart(request, out var result))
        {
            reportedActionError = string.Empty;
            // True only for an animated action that started; a non-animated one still yields
            // false.
            return action.IsAnimated;
        }

        ReportActionErrorOnce($"Ultimate '{ultimateData.name}' 无法启动 Action '{action.name}': {result.Reason}");
        return false;
    }

    private AbilityActionCommitResult CommitActionUltimate(SkillDataSO expectedUltimate)
    {
        // The equipped ultimate, energy and use gate are checked again because they can change
        // during the startup animation.
        if (SkillHandler.SkillData != expectedUltimate)
            return AbilityActionCommitResult.Rejected("Equipped Ultimate changed before commit.");

        if (stats.BloodEnergy.CurrentValue < expectedUltimate.GetActiveBE(stats.BloodEnergy.MaxValue))
            return AbilityActionCommitResult.Rejected("Ultimate resources changed before commit.");

        if (!expectedUltimate.PassesUseGate(core))
            return AbilityActionCommitResult.Rejected("Ultimate use gate rejected commit.");

        // The startup slow is cleared before triggering, so the sustained phase runs at normal
        // domain speed.
        ClearUltimateStartupSlow();
        TriggerUltimate();
        return AbilityActionCommitResult.Committed;
    }

    private void ApplyUltimateStartupSlow(float speed)
    {
        if (!POBTimeSystem.Instance)
            return;

        foreach (var domain in UltimateStartupSlowDomains)
            POBTimeSystem.Instance.SetDomainSpeedModifier(ultimateStartupSlowToken, domain, speed);
    }

    private void ClearUltimateStartupSlow()
    {
        if (!POBTimeSystem.Instance)
            return;

        foreach (var domain in UltimateStartupSlowDomains)
            POBTimeSystem.Instance.ClearDomainSpeedModifier(ultimateStartupSlowToken, domain);
    }
    
    public void UltimateEnd()
    {
        var wasUltimating = isUltimating;
        // Raised on every call, even when no sustained ultimate was active.
        SubjectEvent<UltEndedEvent, Core, SkillDataSO>.Trigger(core, ultimateData);

        SkillHandler.OnEnd();
        // Playing the tween backward fades the screen effect back toward zero.
        ultTween?.PlayBackwards();
        isUltimating = false;
        if (wasUltimating && POBInputManager.ActionInputs[3].IsHeld)
            waitForUltimateInputRelease = true;
        if (ultimateData.HasChangeWeapons)
        {
            temporaryWeaponSession?.Restore();
            temporaryWeaponSession = null;
            
            OnEnableInteract?.Invoke(true);
        }

        if (ultimateData.PreventBERegenWhileActive)
            player.Stats.SetPreventBE(false);
        
        OnUlt?.Invoke(false);
    }

    public void EndActiveUltimateByActionDisable()
    {
        if (!isUltimating)
            return;

        // The input is consumed so the same press cannot restart the ultimate.
        POBInputManager.UseActionInput(PlayerInputType.Ultimate);
        UltimateEnd();
    }

    public void CancelUltimateStartupByActionDisable()
    {
        // Acts only during the startup animation: this state is current and the sustained phase
        // has not begun.
        if (isUltimating || stateMachine.CurrentState != this)
            return;

        POBInputManager.UseActionInput(PlayerInputType.Ultimate);
        EffectManager.SetVoroni(0f);
        stateMachine.ChangeState(player.IdleState);
    }

    private void TriggerUltimate()
    {
        TriggerUltimateAsync().Forget();
    }

    private async UniTaskVoid TriggerUltimateAsync()
    {
        // The one-time Waste cost is paid before any sustained effects start.
        stats.DecreaseCurrent(StatType.BloodEnergy, ultimateData.Waste);
        SkillHandler.OnTrigger(StateType.SpecialAbility_24);
        
        SubjectEvent<UltActivatedEvent, Core, SkillDataSO>.Trigger(core, ultimateData);

        EffectManager.Instance?.Ult(player.CurrentClassType);

        // Ultimates with no ConstantWaste are one-shot and never set isUltimating, so UpdateUlt
        // neither drains nor cancels them.
        if (ultimateData.ConstantWaste <= 0) return;
        
        // Tweens the screen effect from 0 to 0.1 over one second; SetUpdate(true) makes it ignore
        // Time.timeScale.
        if (ultTween == null)
            ultTween = DOTween.To(() => 0f, EffectManager.SetVoroni, 0.1f, 1f).SetUpdate(true).SetAutoKill(false);
        else
            ultTween.PlayForward();

        isUltimating = true;
        var runToken = ++ultimateRunToken;
        if (ultimateData.HasChangeWeapons)
        {
            var temporaryWeapons = await ResolveTemporaryWeaponsAsync();
            // Weapons load across frames. If UltimateEnd ran or another activation began
            // meanwhile, this run stops, and it skips the weapon swap, the regen block and
            // OnUlt(true).
            if (runToken != ultimateRunToken || !isUltimating)
                return;

            // The weapon session starts only when at least one weapon resolved.
            if (temporaryWeapons.Count > 0)
            {
                temporaryWeaponSession = UltimateTemporaryWeaponSession.Start(
                    core,
                    player.Inventory.WeaponInventory,
                    temporaryWeapons);
            }
        }

        if (ultimateData.PreventBERegenWhileActive)
            player.Stats.SetPreventBE(true);

        OnUlt?.Invoke(true);
    }

    private async UniTask<List<WeaponStatus>> ResolveTemporaryWeaponsAsync()
    {
        var temporaryWeapons = new List<WeaponStatus>();
        var weaponIds = ultimateData.ChangeWeaponIds;
        // Null or empty id lists give an empty list.
        if (weaponIds == null || weaponIds.Length == 0)
            return temporaryWeapons;

        foreach (var weaponId in weaponIds)
        {
            if (string.IsNullOrWhiteSpace(weaponId))
                continue;

            // Weapons load one after another in id order; blank ids are skipped and missing ones
            // are logged and skipped.
            var weaponData = await WeaponDataProvider.LoadWeaponAsync(weaponId);
            if (!weaponData)
            {
                Debug.LogWarning($"[PlayerUltimateState] Missing ultimate temporary weapon id: {weaponId}");
                continue;
            }

            var status = new WeaponStatus();
            status.SetData(weaponData);
            temporaryWeapons.Add(status);
        }

        return temporaryWeapons;
    }

    private void ReportActionErrorOnce(string message)
    {
        // An ordinal match with the last message stops the same error from logging every frame;
        // success or InitUlt clears it.
        if (string.Equals(reportedActionError, message, StringComparison.Ordinal))
            return;

        reportedActionError = message;
        UnityEngine.Debug.LogError($"[PlayerUltimateState] {message}", player);
    }

    private sealed class UltimateActionLifecycle : IAbilityActionLifecycleParticipant
    {
        private readonly PlayerUltimateState owner;
        private readonly SkillDataSO expectedUltimate;
        private bool commitAttempted;
        private AbilityActionCommitResult commitResult;
        private bool terminated;

        public UltimateActionLifecycle(PlayerUltimateState owner, SkillDataSO expectedUltimate)
        {
            this.owner = owner;
            this.expectedUltimate = expectedUltimate;
        }

        /// <summary>
        /// The commit runs at most once per request; later calls return the cached first result.
        /// </summary>
        public AbilityActionCommitResult TryCommit()
        {
            if (commitAttempted)
                return commitResult;

            commitAttempted = true;
            commitResult = owner.CommitActionUltimate(expectedUltimate);
            return commitResult;
        }

        public void OnTerminated(AbilityActionPhase terminalPhase)
        {
            if (terminated)
                return;

            terminated = true;
        }
    }
}
