/*
 * A Unity asset that holds an ordered list of ability data, edited in the inspector and handed to
 * other code only as a read-only view of that list.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(
        fileName = "AbilityConsolePreset",
        menuName = "POB/Debug/Ability Console Preset")]
    public sealed class AbilityConsolePresetSO : ScriptableObject
    {
        [SerializeField]
        [Tooltip("按顺序安装的 Ability；需要在安装时触发的入口应放在最后。")]
        private List<AbilityDataSO> abilities = new List<AbilityDataSO>();

        public IReadOnlyList<AbilityDataSO> Abilities => abilities;
    }
}
