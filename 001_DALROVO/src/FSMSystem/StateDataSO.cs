/*
 * Holds the animation clips, per-type component data and transition asset for one FSM state as an
 * Odin-serialized ScriptableObject, so the Type-keyed dictionary can be edited on the asset.
 * Callers use either a single clip or one clip per phase, and they look up component data by its
 * exact runtime type.
 */
using Sirenix.OdinInspector;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    [CreateAssetMenu(fileName = "newStateData", menuName = "POB/State Data/State Data")]
    public class StateDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public AnimationClip AnimationClip { get; private set; }
        [field: SerializeField] public bool UsePhaseAnimationClips { get; private set; }
        [field: SerializeField] public AnimationClip[] AnimationClips { get; private set; }
        [field: SerializeField] public Dictionary<Type, StateComponentData> ComponentData { get; private set; } = new Dictionary<Type, StateComponentData>();

        public AnimationClip CurrentAnimationClip
        {
            get
            {
                // With phase clips disabled or the array empty, the single clip is used; otherwise
                // the first phase clip serves as the current one.
                if (!UsePhaseAnimationClips || AnimationClips.Length == 0)
                {
                    return AnimationClip;
                }
                else
                {
                    return AnimationClips[0];
                }
            }
        }

        public AnimationClip GetCurrentAnimationClip(int currentPhase)
        {
            // Does not check UsePhaseAnimationClips. Example: with three clips, phase 2 returns
            // the last one, and phase 3 logs a warning and returns null.
            if (currentPhase <= AnimationClips.Length - 1)
            {
                return AnimationClips[currentPhase];
            }
            else
            {
                Debug.LogWarning($"CurrentPhase {currentPhase} is out of bounds for the animation clips array.");
                return null;
            }
        }

        [field: SerializeField] public StateTransitionDataSO TransitionData { get; private set; }

        public T GetData<T>() where T : StateComponentData
        {
            // Lookup is by exact type, so data stored under a derived type is not found by asking
            // for its base type; absent data yields null.
            if (ComponentData.TryGetValue(typeof(T), out var value))
            {
                return (T)value;
            }
            return default;
        }

        public List<Type> GetAllDependencies()
        {
            // One entry per stored component, in dictionary order; duplicate types are not
            // removed.
            return ComponentData.Values.Select(component => component.GetComponentType()).ToList();
        }

        public void AddData(StateComponentData data)
        {
            Type type = data.GetType();
            // Keyed by runtime type, and TryAdd keeps the existing entry, so a second data object
            // of the same type is silently ignored.
            ComponentData.TryAdd(type, data);
        }
    }
}
