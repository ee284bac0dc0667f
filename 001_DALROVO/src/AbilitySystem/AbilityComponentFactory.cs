/*
 * Builds a trigger, condition or effect component from its data. The data's GetDependencyType
 * names the concrete class, which is checked against the wanted interface, created through its
 * parameterless constructor and given the install context before it is returned. The three typed
 * helpers only fix the interface and data type passed to CreateComponent.
 */
using System;
using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Builds the component that a component data names through GetDependencyType and initializes
    /// it with the install context.
    /// </summary>
    public static class AbilityComponentFactory
    {
        public static TComponent CreateComponent<TComponent, TData>(object source, Core core, AbilityDataSO dataSo, TData data, object owner, AbilityInstallReason installReason)
            where TComponent : IAbilityComponentBase
            where TData : ComponentData
        {
            var type = data.GetDependencyType();
            // A null type, or one that does not implement TComponent, fails here with a message
            // naming both, rather than as an invalid cast further on.
            if (type == null || !typeof(TComponent).IsAssignableFrom(type))
            {
                throw new InvalidOperationException($"{data.GetType().Name} names {type?.Name ?? "no type"}, which is not a {typeof(TComponent).Name}.");
            }
            // Passing true lets a non-public parameterless constructor be used; a type without any
            // parameterless constructor makes Activator throw.
            var component = (TComponent)Activator.CreateInstance(type, true);
            // Initialize runs before the component is returned, so its data and install context
            // are set before the caller uses it.
            component.Initialize(source, core, dataSo, data, owner, installReason);
            return component;
        }

        public static IAbilityEffect CreateEffect(object source, Core core, AbilityDataSO dataSo, EffectComponentData data, object owner, AbilityInstallReason installReason)
            => CreateComponent<IAbilityEffect, EffectComponentData>(source, core, dataSo, data, owner, installReason);

        public static IAbilityCondition CreateCondition(object source, Core core, AbilityDataSO dataSo, ConditionComponentData data, object owner, AbilityInstallReason installReason)
            => CreateComponent<IAbilityCondition, ConditionComponentData>(source, core, dataSo, data, owner, installReason);

        public static IAbilityTrigger CreateTrigger(object source, Core core, AbilityDataSO dataSo, TriggerComponentData data, object owner, AbilityInstallReason installReason)
            => CreateComponent<IAbilityTrigger, TriggerComponentData>(source, core, dataSo, data, owner, installReason);
    }
}
