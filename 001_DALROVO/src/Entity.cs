using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using UnityEngine;

/// <summary>
/// An entity driven by its state assets: one <see cref="State"/> per entry of <see cref="Data"/>
/// (KnockBack and Stun get their own kinds). It enters Intro (or Idle) on enable, goes to KnockBack
/// when knocked back and to Stun when its stamina breaks, routes its animator's events to the
/// current state, and evaluates the state conditions from its target and collision senses.
/// Abilities can switch its state at once (<see cref="ChangeState"/>) or queue a request for when
/// the current state moves on (<see cref="EnqueueStateRequest"/>).
/// </summary>
public class Entity : EntityBase
{
    [field: SerializeField] public Dictionary<StateType, StateDataSO> Data { get; private set; } = new();

    public KnockBackReceiver KnockBackReceiver { get; private set; }
    public Dictionary<StateConditionType, Func<bool>> ConditionChecks { get; private set; }
    public EntityStateCooldowns StateCooldowns { get; } = new EntityStateCooldowns();
    public State CurrentState => stateMachine.CurrentState;

    private readonly Dictionary<StateType, State> states = new();
    private readonly EntityStateRequestRuntime requestRuntime = new();
    private AnimationEventHandler animationEventHandler;

    protected override void Awake()
    {
        base.Awake();
        KnockBackReceiver = Core.GetCoreComponent<KnockBackReceiver>();
        ConditionChecks ??= new Dictionary<StateConditionType, Func<bool>>();
        RegisterDefaultConditions();
        BuildStates();
        animationEventHandler = Core.RootRenderer ? Core.RootRenderer.GetComponentInChildren<AnimationEventHandler>() : null;
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        if (KnockBackReceiver) KnockBackReceiver.OnKnockBack += HandleKnockBack;
        Stats.Stamina.OnCurrentValueZero += HandleStaminaBreak;
        if (animationEventHandler)
        {
            animationEventHandler.OnAnimationEvent += HandleAnimationEvent;
            animationEventHandler.OnSuperArmorEvent += HandleSuperArmorEvent;
        }

        requestRuntime.ClearAll();
        StateCooldowns.ResetUsage();
        stateMachine.Initialize(GetState(StateType.Intro) ?? GetState(StateType.Idle) ?? FirstState());
    }

    protected override void OnDisable()
    {
        if (KnockBackReceiver) KnockBackReceiver.OnKnockBack -= HandleKnockBack;
        Stats.Stamina.OnCurrentValueZero -= HandleStaminaBreak;
        if (animationEventHandler)
        {
            animationEventHandler.OnAnimationEvent -= HandleAnimationEvent;
            animationEventHandler.OnSuperArmorEvent -= HandleSuperArmorEvent;
        }

        requestRuntime.ClearAll();
        base.OnDisable();
    }

    public State GetState(StateType stateType) => states.TryGetValue(stateType, out var state) ? state : null;

    public bool IsCurrentState(StateType stateType) => CurrentState != null && CurrentState.StateType == stateType;

    /// <summary>
    /// Switches to the state now, even when it is the current one (it then replays from the
    /// start), and enters it enterCount times in a row before it may move on.
    /// </summary>
    public bool ChangeState(StateType stateType, int enterCount = 1, object source = null)
    {
        var state = GetState(stateType);
        if (state == null)
        {
            Debug.LogWarning($"[Entity] {name} has no {stateType} state.", this);
            return false;
        }

        requestRuntime.ConfigureRepeatedState(stateType, enterCount, source);
        stateMachine.ChangeState(state);
        return true;
    }

    /// <summary>
    /// Queues the state for when the current state next moves on; of the queued requests the
    /// lowest priority number wins. A source's request for the state it is already running is
    /// dropped.
    /// </summary>
    public bool EnqueueStateRequest(StateType stateType, int priority = 0, object source = null, int enterCount = 1)
    {
        if (requestRuntime.IsCurrentStateRequestFromSource(stateType, source, CurrentState))
        {
            return false;
        }

        return requestRuntime.Enqueue(stateType, priority, source, enterCount);
    }

    /// <summary>The current state wants to move on to <paramref name="requested"/>.</summary>
    public void RequestTransition(State requested)
    {
        var next = requestRuntime.ResolveTransition(CurrentState, requested, GetState, out var missing);
        if (missing.HasValue)
        {
            Debug.LogWarning($"[Entity] {name} has no {missing.Value} state for a queued request.", this);
        }

        if (next != null)
        {
            stateMachine.ChangeState(next);
        }
    }

    /// <summary>A state can be entered when its cooldown has passed and its transitions are not disabled.</summary>
    public bool CanEnter(State state, float now)
    {
        var transitions = state.TransitionData;
        return (!transitions || !transitions.Disable) && StateCooldowns.IsReady(state.StateType, now);
    }

    private void BuildStates()
    {
        states.Clear();
        if (Data == null) return;

        foreach (var pair in Data)
        {
            if (!pair.Value) continue;

            State state = pair.Key switch
            {
                StateType.KnockBack => new KnockBackState(this, pair.Key, pair.Value),
                StateType.Stun => new StunState(this, pair.Key, pair.Value),
                _ => new State(this, pair.Key, pair.Value)
            };
            states[pair.Key] = state;
            StateCooldowns.SetBaseCooldown(pair.Key, pair.Value.TransitionData ? pair.Value.TransitionData.Cooldown : 0f);
        }
    }

    private State FirstState()
    {
        foreach (var state in states.Values) return state;
        return null;
    }

    private void HandleKnockBack()
    {
        if (GetState(StateType.KnockBack) is { } knockBack)
        {
            requestRuntime.ClearRepeatedState();
            stateMachine.ChangeState(knockBack);
        }
    }

    private void HandleStaminaBreak()
    {
        if (GetState(StateType.Stun) is { } stun && !IsCurrentState(StateType.Stun))
        {
            requestRuntime.ClearRepeatedState();
            stateMachine.ChangeState(stun);
        }
    }

    private void HandleAnimationEvent(AnimationEventType eventType) => CurrentState?.OnAnimationEvent(eventType);

    private void HandleSuperArmorEvent(SuperArmorLevel level) => CurrentState?.OnSuperArmorEvent(level);

    #region Conditions

    private void RegisterDefaultConditions()
    {
        ConditionChecks[StateConditionType.TargetInMaxAgro] = () => TargetWithin(entityData ? entityData.MaxAgroDistance : 0f, false);
        ConditionChecks[StateConditionType.TargetInMinAgro] = () => TargetWithin(entityData ? entityData.MinAgroDistance : 0f, false);
        ConditionChecks[StateConditionType.TargetInCloseAction] = () => TargetWithin(entityData ? entityData.CloseRangeActionDistance : 0f, false);
        ConditionChecks[StateConditionType.TargetInBackAgro] = () => TargetWithin(entityData ? entityData.BackAgroDistance : 0f, true);
        ConditionChecks[StateConditionType.DetectingFrontWall] = () => CollisionSenses && CollisionSenses.FrontWall;
        ConditionChecks[StateConditionType.DetectingBackWall] = () => CollisionSenses && CollisionSenses.BackWall;
        ConditionChecks[StateConditionType.Grounded] = () => CollisionSenses && CollisionSenses.Ground;
        // A ledge ahead: the ray down past the front edge finds no ground.
        ConditionChecks[StateConditionType.DetectingLedge] = () => CollisionSenses && !CollisionSenses.LedgeVertical;
    }

    /// <summary>
    /// The current target is within the distance, in front (or, with behind, in the back) of the
    /// entity; without CircleCheck only the horizontal distance counts. Unless
    /// AgroCheckThroughWall is set, a platform between them blocks the check.
    /// </summary>
    private bool TargetWithin(float distance, bool behind)
    {
        var target = Core.CurrentTarget;
        if (!target || distance <= 0f || !Movement) return false;

        Vector2 from = Core.transform.position;
        Vector2 delta = (Vector2)target.position - from;
        bool inFront = delta.x * Movement.FacingDirection >= 0f;
        if (inFront == behind) return false;

        bool circle = entityData && entityData.CircleCheck;
        float measured = circle ? delta.magnitude : Mathf.Abs(delta.x);
        if (measured > distance) return false;

        if (entityData && entityData.AgroCheckThroughWall) return true;
        return !Physics2D.Linecast(from, target.position, CollisionSenses.SolidPlatformLayer);
    }

    #endregion
}
