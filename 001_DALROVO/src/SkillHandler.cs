using System;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.FSMSystem;
using UnityEngine;

namespace DALROVO.Skill
{
    /// <summary>
    /// Charges and cooldown of one equipped skill or ultimate. Each use spends a stack; while
    /// stacks are missing, a cooldown timer counts down from <see cref="SkillCoolDown"/> and gives
    /// one stack back each time it runs out. The ultimate's handler also marks its single stack as
    /// ready while blood energy reaches the activation threshold.
    /// </summary>
    public class SkillHandler
    {
        private readonly bool isSkill;
        private Core core;

        public SkillHandler(bool isSkill)
        {
            this.isSkill = isSkill;
        }

        public SkillDataSO SkillData { get; private set; }

        /// <summary>Current stacks out of MaxStacks; raises OnCurrentValueMax when all are back.</summary>
        public CurrentStat CurrentStackStat { get; } = new CurrentStat();

        public int CurrentStacks => CurrentStackStat.CurrentValueInt;
        public int MaxStacks => CurrentStackStat.MaxValueInt;

        /// <summary>Seconds left until the next stack comes back; 0 while all stacks are full.</summary>
        public float CoolDownTimer { get; private set; }

        /// <summary>Hold-to-cancel progress passed in by the owner; below 0 when there is none.</summary>
        public float CancelTimer { get; private set; } = -1f;

        /// <summary>
        /// The cooldown of one stack: the skill uses OnUltCoolDown while the player's ultimate is
        /// active and CoolDown otherwise, through the player's SkillCoolDown parameter; 0 without
        /// data.
        /// </summary>
        public float SkillCoolDown
        {
            get
            {
                if (!SkillData) return 0f;
                var player = Player.Instance;
                if (!isSkill || !player) return SkillData.CoolDown;
                bool duringUlt = player.UltimateState != null && player.UltimateState.IsUltimating;
                return player.GetPlayerParam(PlayerParamType.SkillCoolDown, duringUlt ? SkillData.OnUltCoolDown : SkillData.CoolDown);
            }
        }

        public void ChangeSkill(Core owner, SkillDataSO data)
        {
            core = owner;
            SkillData = data;
            CancelTimer = -1f;
            CoolDownTimer = 0f;
            if (!data)
            {
                CurrentStackStat.Init(0f, true);
                return;
            }

            // A new skill starts with every stack; the ultimate's stack waits for blood energy.
            CurrentStackStat.Init(Mathf.Max(1, data.MaxStacks), true, !isSkill);
            if (!isSkill && core && core.TryGetCoreComponent(out Stats stats))
            {
                IncreaseStack(stats.BloodEnergy.CurrentValue, stats.BloodEnergy.MaxValue);
            }
        }

        /// <summary>True when data is set, a stack is left and the skill's use gate lets the owner use it.</summary>
        public bool CanTrigger()
        {
            return SkillData && CurrentStacks >= 1 && SkillData.PassesUseGate(core);
        }

        /// <summary>
        /// Ticks the cooldown on the owner's gameplay clock and records the cancel progress.
        /// </summary>
        public void UpdateHandler(float cancelTimer = -1f)
        {
            CancelTimer = cancelTimer;
            if (!SkillData || !isSkill)
            {
                return;
            }

            if (CurrentStacks >= MaxStacks)
            {
                CoolDownTimer = 0f;
                return;
            }

            if (CoolDownTimer <= 0f)
            {
                CoolDownTimer = SkillCoolDown;
            }

            ReduceCoolDown(GameplayClock.For(core).DeltaTime);
        }

        /// <summary>
        /// Spends a stack and commits: the commit is refused when no stack is left or the use gate
        /// says no; otherwise <paramref name="onCommitted"/> runs after the stack is spent.
        /// </summary>
        public AbilityActionCommitResult TryCommit(StateType stateType, Action onCommitted)
        {
            if (!SkillData)
                return AbilityActionCommitResult.Rejected("No skill equipped.");
            if (CurrentStacks < 1)
                return AbilityActionCommitResult.Rejected("Skill has no stack left.");
            if (!SkillData.PassesUseGate(core))
                return AbilityActionCommitResult.Rejected("Skill use gate rejected commit.");

            OnTrigger(stateType);
            onCommitted?.Invoke();
            return AbilityActionCommitResult.Committed;
        }

        /// <summary>
        /// Spends one stack, starts the cooldown if none is running, reports the use and raises
        /// the state event of <paramref name="stateType"/> for the owner's abilities.
        /// </summary>
        public void OnTrigger(StateType stateType)
        {
            if (!SkillData) return;

            CurrentStackStat.SetCurrent(CurrentStackStat.CurrentValue - 1f);
            if (isSkill && CoolDownTimer <= 0f)
            {
                CoolDownTimer = SkillCoolDown;
            }

            if (isSkill)
            {
                SkillUsedEvent.Trigger(core, SkillData);
            }
            else if (SkillData.UltRefreshSkill && Player.Instance && Player.Instance.SkillState != null)
            {
                Player.Instance.SkillState.SkillHandler.ResetCoolDown();
            }

            if (core)
            {
                StateEvent.Trigger(core, stateType);
            }
        }

        /// <summary>The ultimate is over: the cancel progress is cleared.</summary>
        public void OnEnd()
        {
            CancelTimer = -1f;
        }

        /// <summary>
        /// Blood energy changed: the ultimate's single stack is ready while the energy reaches the
        /// activation threshold. The skill's stacks come from its cooldown, so it ignores this.
        /// </summary>
        public void IncreaseStack(float current, float max)
        {
            if (isSkill || !SkillData) return;

            bool ready = current >= SkillData.GetActiveBE(max);
            CurrentStackStat.SetCurrent(ready ? CurrentStackStat.MaxValue : 0f);
        }

        /// <summary>Gives every stack back and stops the cooldown.</summary>
        public void ResetCoolDown()
        {
            if (!SkillData) return;

            bool recovered = CurrentStacks < MaxStacks;
            CoolDownTimer = 0f;
            CurrentStackStat.IncreaseCurrentToMax();
            if (recovered && isSkill)
            {
                SkillStackRecoveredEvent.Trigger(core, SkillData);
            }
        }

        /// <summary>
        /// Takes seconds off the running cooldown; each time it runs out a stack comes back and
        /// the rest carries into the next stack's cooldown.
        /// </summary>
        public void ReduceCoolDown(float seconds)
        {
            if (!SkillData || seconds <= 0f || CurrentStacks >= MaxStacks) return;

            CoolDownTimer -= seconds;
            while (CoolDownTimer <= 0f && CurrentStacks < MaxStacks)
            {
                CurrentStackStat.IncreaseCurrent(1f);
                SkillStackRecoveredEvent.Trigger(core, SkillData);
                float cooldown = SkillCoolDown;
                if (CurrentStacks >= MaxStacks || cooldown <= 0f)
                {
                    CoolDownTimer = 0f;
                    if (cooldown <= 0f) CurrentStackStat.IncreaseCurrentToMax();
                    return;
                }

                CoolDownTimer += cooldown;
            }
        }

        /// <summary>Adds (or, when negative, removes) stacks within 0..MaxStacks.</summary>
        public void ModifyStacks(int amount)
        {
            if (!SkillData || amount == 0) return;

            if (amount > 0)
            {
                CurrentStackStat.IncreaseCurrent(amount);
                if (CurrentStacks >= MaxStacks) CoolDownTimer = 0f;
            }
            else
            {
                CurrentStackStat.SetCurrent(CurrentStackStat.CurrentValue + amount);
                if (isSkill && CoolDownTimer <= 0f) CoolDownTimer = SkillCoolDown;
            }
        }
    }
}
