/*
 * Config asset reached through ConfigLoadSingleton that holds the shake settings: one preset for
 * the ground and one for the air, caps on position and rotation magnitude, the dominance exponent,
 * and an input and an output range for strength.
 */
using DALROVO;
using UnityEngine;

namespace TALVOLIX
{
    [CreateAssetMenu(menuName = "TALVOLIX/Shake/ModelShakeConfig")]
    public class ModelShakeConfig : ConfigLoadSingleton<ModelShakeConfig>
    {
        [field: SerializeField] public ModelShakePreset GroundPreset { get; private set; }
        [field: SerializeField] public ModelShakePreset AirPreset { get; private set; }

        /// <summary>
        /// Both caps default to 0.35 and can be changed on each asset.
        /// </summary>
        [field: SerializeField] public float MaxPosMagnitude { get; private set; } = 0.35f;
        [field: SerializeField] public float MaxRotMagnitude { get; private set; } = 0.35f;

        // 指数：>1 抑制弱向噪声，<1 放大弱向噪声
        [field: SerializeField] public float DominancePower { get; private set; } = 2f;

        [field: SerializeField] public MinMaxFloat StrengthInputRange { get; private set; }
        [field: SerializeField] public MinMaxFloat StrengthOutputRange { get; private set; }
    }
}
