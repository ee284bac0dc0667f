/*
 * Declares data types: a particle-style enum that catalog entries keep as a hidden legacy field,
 * the tarot drawing phases, and a tarot result. MovedFrom keeps data serialized under POB.Runtime
 * resolving to these types.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.UI
{
    [MovedFrom(true, null, "POB.Runtime", null)]
    public enum CursorParticleStyle
    {
        None,
        GoldSpark,
        BloodDrop,
        MoonMote,
        Ember,
        VoidMote,
    }
}


namespace DALROVO
{
    /// <summary>
    /// 抽卡阶段内部流程状态。
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime", null)]
    public enum TarotPhase
    {
        CardPicking,
        CardRevealing,
    }

    /// <summary>
    /// 抽卡结果数据。
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime", null)]
    public struct TarotResult
    {
        public TarotCardSO Card;
        public bool IsUpright;
        public DivinationReward[] Rewards;
        public bool WasReversed;
    }
}
