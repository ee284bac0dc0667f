/*
 * Declares the contracts that ability parts implement. A shared base carries the add, remove and
 * Initialize hooks, and the condition, effect and trigger interfaces extend it. Opt-in interfaces
 * add timing, dash sweeps, queued duplicates, restore, usage and execution notifications. A
 * trigger's event passes a Core and an object, the same shapes that CheckCondition accepts.
 */
using DALROVO.CoreSystem;
using Cysharp.Threading.Tasks;

namespace DALROVO.AbilitySystem
{
    public interface IAbilityComponentBase
    {
        void OnAdd();
        void OnRemove();
        /// <summary>
        /// installReason is either Runtime or Restore, so a component can tell the two install
        /// paths apart.
        /// </summary>
        void Initialize(object source, Core core, AbilityDataSO dataSo, ComponentData data, object owner, AbilityInstallReason installReason);
    }
    
    public interface IAbilityCondition : IAbilityComponentBase
    {
        bool CheckCondition(Core target, object source);
    }
    
    public interface IAbilityEffect : IAbilityComponentBase
    {
        void ExecuteEffect(Core target);
        UniTask ExecuteEffectAsync(Core target);
        void DrawEffectGizmos(Core target);
    }

    public interface IAbilityEffectTimingData
    {
        bool ExecutesSynchronously { get; }
    }

    public interface IDashSweepSourceEffect : IAbilityEffect
    {
        /// <summary>
        /// Takes the sweep effects as a read-only list of IPreviousDashSweepEffect, and each of
        /// those is itself an IAbilityEffect.
        /// </summary>
        UniTask ExecuteEffectWithSweepAsync(Core target, System.Collections.Generic.IReadOnlyList<IPreviousDashSweepEffect> sweepEffects);
    }

    public interface IPreviousDashSweepEffect : IAbilityEffect
    {
        bool UsesPreviousDashSweep { get; }
        bool TryBeginDashSweep(Core movingCore, AbilityHandler.AbilityExecutionToken executionToken);
        void ExecuteDashSweepSegment(UnityEngine.Vector3 from, UnityEngine.Vector3 to, UnityEngine.Vector2 approachDirection);
        void EndDashSweep();
    }

    public interface IQueuedAsyncDuplicateAbilityEffect
    {
        bool AllowsQueuedAsyncDuplicateTrigger { get; }
    }

    public interface IRestorePersistentEffect
    {
        void RestorePersistentEffect(Core target);
    }

    public interface IRestoreUsageState
    {
        int LoadPersistedUsage();
    }

    /// <summary>
    /// Extends IRestoreUsageState with a flag, so an implementer must still supply
    /// LoadPersistedUsage.
    /// </summary>
    public interface IExactPersistentRestoreUsageState : IRestoreUsageState
    {
        bool SupportsExactPersistentRestore { get; }
    }

    public interface IAbilityExecutionListener
    {
        void OnAbilityExecuted(Core target);
    }

    public interface IAbilityTrigger : IAbilityComponentBase
    {
        event System.Action<Core, object> TriggerConditionCheck;
    }
}
