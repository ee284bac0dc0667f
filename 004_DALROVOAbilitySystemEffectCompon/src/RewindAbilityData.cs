/*
 * Serialized settings for RewindAbility: the record window, playback time, health restore, shadow
 * and afterimage visuals, and the slow and dodge applied while rewinding.
 */
using DALROVO.AbilitySystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "时间回溯",
        "把角色位置与可选生命状态回退到过去一段时间。",
        "适合闪避回溯、撤销失误或时空主题技能。它会记录一段轨迹，并在触发时按配置回放，同时可附带残影、减速和无敌语义。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class RewindAbilityData : EffectComponentData<RewindAbility>
    {
        /// <summary>
        /// Together with RewindDuration this sets how many samples are kept; RewindAbility floors
        /// it at 0.001 s.
        /// </summary>
        [field: SerializeField] public float RecordInterval { get; private set; } = 0.1f;

        [field: SerializeField] public float RewindDuration { get; private set; } = 5f;

        /// <summary>
        /// Total playback time in seconds, shared evenly across all path segments.
        /// </summary>
        [field: SerializeField] public float RewindSpeed { get; private set; } = 1f;

        [field: SerializeField] public bool RewindHealth { get; private set; } = true;

        [field: SerializeField] public GameObject ShadowPrefab { get; private set; }

        [field: SerializeField] public bool SpawnAfterImages { get; private set; } = true;

        [field: SerializeField]
        public float AfterImageInterval { get; private set; } = 0.1f;

        /// <summary>
        /// Speed modifier applied to the enemy, projectile and environment time domains during a
        /// rewind.
        /// </summary>
        [field: SerializeField] public float TimeScale { get; private set; } = 0.2f;

        [field: SerializeField] public bool Dodge { get; private set; } = true;

        [field: SerializeField] public Sprite DefaultSprite { get; private set; }

        [field: SerializeField] public HealthRewindMode HealthMode { get; private set; }
    }
}
