using System;

namespace DALROVO.CoreSystem
{
    /// <summary>
    /// Game-speed clock boundary: WorldTime supplies a scaled clock, while realtime systems use timeScale 1.
    /// </summary>
    public interface IGameplayClock
    {
        /// <summary>
        /// Scaled per frame by EffectiveTimeScale for world time; unscaled for realtime use.
        /// </summary>
        float DeltaTime { get; }
        float FixedDeltaTime { get; }
        float Now { get; }
        /// <summary>
        /// Fires EffectiveTimeScaleChanged when changed, so listeners need not poll.
        /// </summary>
        float EffectiveTimeScale { get; }
        event Action<float> EffectiveTimeScaleChanged;
    }

    /// <summary>
    /// Extra local scale contract for effects scoped to one actor or gameplay domain.
    /// </summary>
    public interface ILocalTimeScalable
    {
        /// <summary>
        /// Local scale combines with the clock scale into EffectiveTimeScale.
        /// </summary>
        float LocalTimeScale { get; }
        float EffectiveTimeScale { get; }
        event Action<float> EffectiveTimeScaleChanged;
        /// <summary>
        /// Each token holds its own modifier; clearing by token leaves the others.
        /// </summary>
        void SetLocalTimeScaleModifier(object token, float speed);
        /// <summary>
        /// recoveryDuration zero clears at once; a longer value eases back.
        /// </summary>
        void ClearLocalTimeScaleModifier(object token, float recoveryDuration = 0f);
    }
}
