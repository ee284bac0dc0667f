/*
 * Carries one incoming hit through the damage-receiving lifecycle: who and what dealt it, where it
 * came from, a damage value that handlers may replace, and a consumed flag. IncomingHitSequence
 * hands out process-wide increasing ids for hits.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    public static class IncomingHitSequence
    {
        private static long nextId;

        public static long NextId()
        {
            // Interlocked keeps increments atomic across threads; the first id returned is 1, so
            // the constructor's default of 0 is not an issued id.
            return System.Threading.Interlocked.Increment(ref nextId);
        }
    }

    /// <summary>
    /// 承伤生命周期可见的命中输入。
    /// </summary>
    public sealed class IncomingHitContext
    {
        public object Source { get; }
        public object SourceContext { get; }
        public Core SourceCore { get; }
        public Core TargetCore { get; }
        public IncomingHitOriginKind Origin { get; }
        public long HitSequenceId { get; }
        public Vector3 HitSourcePosition { get; }
        public Vector3 HitTargetPosition { get; }
        public Vector2 HitApproachDirection { get; }
        public DamageInfo DamageInfo { get; private set; }
        public bool Consumed { get; private set; }

        public IncomingHitContext(
            object source,
            Core sourceCore,
            Core targetCore,
            DamageInfo damageInfo,
            object sourceContext = null,
            IncomingHitOriginKind origin = IncomingHitOriginKind.Unknown,
            long hitSequenceId = 0,
            Vector3? hitSourcePosition = null,
            Vector3? hitTargetPosition = null,
            Vector2? hitApproachDirection = null)
        {
            Source = source;
            SourceContext = sourceContext;
            SourceCore = sourceCore;
            TargetCore = targetCore;
            Origin = origin;
            HitSequenceId = hitSequenceId;
            // Without an explicit position, a Component source context supplies its transform
            // position, then the source core's DamagePosition, then zero.
            HitSourcePosition = hitSourcePosition ?? ResolvePosition(sourceContext, sourceCore);
            // A null or destroyed target core gives Vector3.zero.
            HitTargetPosition = hitTargetPosition ?? (targetCore ? targetCore.DamagePosition : Vector3.zero);
            HitApproachDirection = hitApproachDirection ?? Vector2.zero;
            DamageInfo = damageInfo;
        }

        /// <summary>
        /// One-way: nothing here resets Consumed.
        /// </summary>
        public void Consume() => Consumed = true;

        /// <summary>
        /// Lets later lifecycle stages see an adjusted damage value; every other field stays fixed
        /// after construction.
        /// </summary>
        public void SetDamageInfo(DamageInfo damageInfo) => DamageInfo = damageInfo;

        private static Vector3 ResolvePosition(object sourceContext, Core fallbackCore)
        {
            if (sourceContext is Component component)
            {
                return component.transform.position;
            }

            return fallbackCore ? fallbackCore.DamagePosition : Vector3.zero;
        }
    }
}
