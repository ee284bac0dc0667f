/*
 * Maps each StateTransition to its target StateType and adds per-state weight adjustments, a
 * cooldown and a disable flag. Whenever Unity validates the asset in the editor, each transition
 * key's EnsureIndependentActivePhases is called with one HashSet of int arrays shared across all
 * keys, compared by reference.
 */
using UnityEngine;
using Sirenix.OdinInspector;

namespace DALROVO.FSMSystem
{
    using System.Collections.Generic;

    [CreateAssetMenu(fileName = "newTransitionData", menuName = "POB/State Data/Transition Data")]
    public class StateTransitionDataSO : SerializedScriptableObject
    {
        [field: SerializeField] public Dictionary<StateTransition, StateType> StateTransitions { get; private set; } = new Dictionary<StateTransition, StateType>();
        [field: SerializeField] public Dictionary<StateType, int> CurrentStateWeightAdjustments { get; private set; } = new Dictionary<StateType, int>();
        [field: SerializeField] public Dictionary<StateType, int> TargetStateWeightAdjustments { get; private set; } = new Dictionary<StateType, int>();
        [field: SerializeField] public float Cooldown { get; private set; }
        [field: SerializeField] public bool Disable { get; private set; }

        private void OnValidate()
        {
            this.EnsureIndependentTransitionArrays();
        }

        internal void EnsureIndependentTransitionArrays()
        {
            // With fewer than two transitions no two keys can share an array, so there is nothing
            // to check.
            if (this.StateTransitions == null || this.StateTransitions.Count <= 1)
            {
                return;
            }

            HashSet<int[]> ownedArrays = new HashSet<int[]>();
            foreach (var transition in this.StateTransitions.Keys)
            {
                // Null keys are skipped.
                transition?.EnsureIndependentActivePhases(ownedArrays);
            }
        }
    }
}
