/*
 * Battle tuning values kept in a config asset. The Z buffer pair is hidden in the Inspector but
 * still serialized, and the boss health fields are clamped in the Inspector to zero or more.
 */
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "BattleConfig", menuName = "POB/ConfigData/BattleConfig")]
    public class BattleConfig : ConfigInitSingleton<BattleConfig>
    {
        [field: SerializeField] [field: HideInInspector] public float ZBuffer { get; private set; } = 0.3f;
        [field: SerializeField] [field: HideInInspector] public float ZBufferCount { get; private set; } = 5;

        /// <summary>
        /// With the default 0.1, the tooltip's range is 0.9 to 1.1 times the damage.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("from 1-value to 1+value")]
        public float DamageRandomValue { get; private set; } = 0.1f;

        [field: SerializeField] public float FinishEffectDuration { get; private set; } = 0.5f;

        [field: SerializeField] [field: Min(0)] 
        [field: Tooltip("单段血条的血量。0 等价于禁用机制。")]
        public float BossHealthSegmentThreshold { get; private set; } = 1000000;

        [field: SerializeField] [field: Min(0)] 
        [field: Tooltip("每级血条规模下单段血条的基础血量。0 等价于禁用机制。")]
        public float BossHealthPerSegment { get; private set; } = 1000000;
    }
}
