/*
 * Decides when the equipped skill may start and hands it to the player's shared ability action
 * state as a request that carries its own lifecycle object. CanSkill reads the skill input, runs
 * its blocking checks in order, then calls TryStartAbilityAction. When the action reaches its
 * commit point, the lifecycle calls back into CommitActionSkill, which checks that the skill was
 * not swapped in between. InitSkill swaps the skill and resets the once-only error log so the new
 * configuration's problems are reported again.
 */
using System;
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.FSMSystem;
using DALROVO.Skill;

public class PlayerSkillState : PlayerAbilityState
{
    /// <summary>
    /// Raised after each InitSkill with the handler that now holds the new skill.
    /// </summary>
    public static event Action<SkillHandler> OnSkillInit;
    
    private SkillDataSO skillData => SkillHandler.SkillData;
    public readonly SkillHandler SkillHandler = new(true);
    private string reportedActionError;

    public PlayerSkillState(Player player, PlayerStateMachine stateMachine, string animBoolName,StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }
    
    public bool CanSkill()
    {
        InputData input = POBInputManager.ActionInputs[2];
        var pressed = input.IsPressed;
        var held = input.IsHeld;

        // A fresh press is consumed at once, even when a later check rejects the skill.
        if (pressed)
            POBInputManager.UseActionInput(PlayerInputType.Skill);

        if (!pressed && !held || stateMachine.CurrentState == this || !skillData)
            return false;

        // Refuses while the ability action state already runs this same skill, so the skill cannot
        // restart itself mid-action.
        if (skillData.Action && player.AbilityActionState.IsCurrentSourceData(skillData))
            return false;

        if (player.IsActionDisabled(PlayerActionDisableMask.Skill))
            return false;

        if (!skillData.Action)
        {
            ReportActionErrorOnce($"Skill '{skillData.name}' 缺少 Ability Action 配置。");
            return false;
        }

        if (!SkillHandler.CanTrigger())
            return false;

        // Only the result of the action start is returned, so every earlier check must pass before
        // any action is requested.
        return TryStartAbilityAction(pressed);
    }

    public void InitSkill(SkillDataSO newSkillData)
    {
        // A running skill is ended by going to idle before the handler is swapped, so it cannot
        // continue with the new data.
        if (stateMachine.CurrentState == this || (skillData && player.AbilityActionState.IsCurrentSourceData(skillData)))
            player.StateMachine.ChangeState(player.IdleState);

        SkillHandler.ChangeSkill(core, newSkillData);
        // Cleared so an error that was already logged for the old skill is logged again if the new
        // one has it.
        reportedActionError = string.Empty;
        OnSkillInit?.Invoke(SkillHandler);
    }
    
    public void UpdateSkill()
    {
        if (!skillData) return;

        // With SuperCancel set, the trigger check is polled on every call here, not only when some
        // state asks for it.
        if (skillData.SuperCancel)
            CanSkill();
        
        SkillHandler.UpdateHandler();
    }

    private bool TryStartAbilityAction(bool pressed)
    {
        var action = skillData.Action;
        var directTrigger = skillData.DirectTrigger;
        // A direct trigger must pair with a non-animated action and a normal trigger with an
        // animated one, so equal flags mean a mismatched setup.
        if (action.IsAnimated == directTrigger)
        {
            ReportActionErrorOnce($"Skill '{skillData.name}' DirectTrigger 与 Action '{action.name}' 的动画配置不一致。");
            return false;
        }
        // A direct trigger needs a new press; holding the button is not enough.
        if (directTrigger && !pressed)
            return false;

        var lifecycle = new SkillActionLifecycle(this, skillData);
        var request = AbilityActionRequest.ForPlayerAction(core, action, skillData, lifecycle, stateType);
        if (player.AbilityActionState.TryStart(request, out var result))
        {
            reportedActionError = string.Empty;
            if (action.IsAnimated)
                POBInputManager.UseActionInput(PlayerInputType.Skill);
            // True only when an animated action started. A non-animated action that starts still
            // yields false.
            return action.IsAnimated;
        }

        ReportActionErrorOnce($"Skill '{skillData.name}' 无法启动 Action '{action.name}': {result.Reason}");
        return false;
    }

    private AbilityActionCommitResult CommitActionSkill(SkillDataSO expectedSkill)
    {
        // The lifecycle holds the skill it was built for; if InitSkill swapped skills before the
        // commit point, the commit is refused.
        if (SkillHandler.SkillData != expectedSkill)
            return AbilityActionCommitResult.Rejected("Equipped Skill changed before commit.");

        return SkillHandler.TryCommit(StateType.SpecialAbility_23, movement.SetGravityScaleInitial);
    }

    private void ReportActionErrorOnce(string message)
    {
        // An ordinal match with the last logged message stops the same error from being logged
        // every frame. Clearing reportedActionError on success or init lets it log again.
        if (string.Equals(reportedActionError, message, StringComparison.Ordinal))
            return;

        reportedActionError = message;
        UnityEngine.Debug.LogError($"[PlayerSkillState] {message}", player);
    }

    private sealed class SkillActionLifecycle : IAbilityActionLifecycleParticipant
    {
        private readonly PlayerSkillState owner;
        private readonly SkillDataSO expectedSkill;
        private bool commitAttempted;
        private AbilityActionCommitResult commitResult;
        private bool terminated;

        public SkillActionLifecycle(PlayerSkillState owner, SkillDataSO expectedSkill)
        {
            this.owner = owner;
            this.expectedSkill = expectedSkill;
        }

        /// <summary>
        /// The commit runs at most once per request; later calls return the cached first result.
        /// </summary>
        public AbilityActionCommitResult TryCommit()
        {
            if (commitAttempted)
                return commitResult;

            commitAttempted = true;
            commitResult = owner.CommitActionSkill(expectedSkill);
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
