/*
 * Holds integer amounts per resource type for a core and serves two subject events on it: one that
 * adds each amount in a dictionary, and a function event that spends a whole cost dictionary only
 * when every entry is affordable. Amounts are clamped to the range 0 to 999999999, and player
 * cores broadcast each new amount and each successful spend. A reset drains run-scoped resources,
 * and a static helper rebroadcasts every enum value from a given dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.CoreSystem
{
    public class ResourceInventory : InventoryBase
    {
        public Dictionary<ResourceType, int> CurrentResources { get; private set; } = new();
        /// <summary>
        /// Guards against registering the handlers twice if OnInit runs again; OnRemove clears it
        /// so a later init registers again.
        /// </summary>
        private bool _initialized;

        protected override void OnInit()
        {
            if (_initialized) return;
            _initialized = true;
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Register(core, IncreaseResources);
            SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Register(core, DecreaseResources);
        }

        protected override void OnRemove()
        {
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Unregister(core, IncreaseResources);
            SubjectFuncEvent<DecreaseResourceEvent, Core, Dictionary<ResourceType, int>, bool>.Unregister(core, DecreaseResources);
            _initialized = false;
        }

        /// <summary>
        /// Reading a type that has never been stored inserts it with 0, so the dictionary grows as
        /// a side effect and the result is 0.
        /// </summary>
        private int GetResource(ResourceType resourceType)
        {
            if (CurrentResources.TryGetValue(resourceType, out var resourceValue))
            {
                return resourceValue;
            }
            else
            {
                CurrentResources.Add(resourceType, 0);
                return CurrentResources[resourceType];
            }
        }

        private void IncreaseResource(ResourceType resourceType, int value)
        {
            // Negative values serve as decreases: 5 + (-8) clamps to 0, and 999999990 + 20 clamps
            // to 999999999.
            var resourceValue = Mathf.Clamp(CurrentResources.GetValueOrDefault(resourceType) + value, 0, 999999999);
            CurrentResources[resourceType] = resourceValue;
            if (core.IsPlayer)
            {
                BaseEvent<OnPlayerResourceChangeEvent, ValueTuple<ResourceType, int>>.Trigger((resourceType, resourceValue));
            }
        }

        private bool DecreaseResource(ResourceType resourceType, int value)
        {
            // A type with no stored entry fails here even for a cost of 0.
            if (!CurrentResources.ContainsKey(resourceType) || CurrentResources[resourceType] < value)
            {
                return false;
            }
            IncreaseResource(resourceType, -value);
            return true;
        }

        private void IncreaseResources(Dictionary<ResourceType, int> resourceCosts)
        {
            foreach (var resourceCost in resourceCosts)
            {
                IncreaseResource(resourceCost.Key, resourceCost.Value);
            }
        }

        /// <summary>
        /// Two passes make the spend all or nothing: with Gold 15 and Gem 1, a cost of {Gold:10,
        /// Gem:2} fails on Gem, plays the denied feedback and leaves Gold at 15.
        /// </summary>
        private bool DecreaseResources(Dictionary<ResourceType, int> resourceCosts)
        {
            foreach (var resourceCost in resourceCosts)
            {
                if (CurrentResources.TryGetValue(resourceCost.Key, out var value) && value >= resourceCost.Value) continue;
                PersistentSingleton<EffectManager>.Instance.PurchaseDeniedFeedBacks();
                return false;
            }

            foreach (var resourceCost in resourceCosts)
            {
                DecreaseResource(resourceCost.Key, resourceCost.Value);
            }
            if (core.IsPlayer)
            {
                // Raised once per successful spend with the whole cost dictionary, after the
                // per-type change events.
                BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>.Trigger(resourceCosts);
            }
            return true;
        }

        protected override void HandleReset()
        {
            // Keys are copied into a list before DecreaseResource writes to the dictionary, which
            // would otherwise break the enumeration; each run-scoped amount drops to 0 and players
            // get a change event for it.
            foreach (var resource in CurrentResources
                         .Where(pair => pair.Key.IsRunScoped() && pair.Value > 0)
                         .Select(pair => pair.Key)
                         .ToList())
            {
                var value = CurrentResources.GetValueOrDefault(resource);
                DecreaseResource(resource, value);
            }
        }

        /// <summary>
        /// Broadcasts every ResourceType value, reporting types absent from the given dictionary as
        /// 0; it uses no instance state.
        /// </summary>
        public static void BroadcastResourceState(Dictionary<ResourceType, int> currentResources)
        {
            foreach (ResourceType resourceType in System.Enum.GetValues(typeof(ResourceType)))
            {
                var value = currentResources.GetValueOrDefault(resourceType);
                BaseEvent<OnPlayerResourceChangeEvent, ValueTuple<ResourceType, int>>.Trigger((resourceType, value));
            }
        }
    }
}
