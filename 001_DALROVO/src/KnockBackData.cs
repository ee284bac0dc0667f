/*
 * Value describing one knockback hit: the source token and Core, a direction vector, a randomized
 * strength, a duration, an integer direction, a super-armor level and optional aerial gravity.
 * Outside code can only read the properties, and only the constructor and SetBlock write them.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO
{
    public struct KnockBackData
    {
        public Vector2 Angle { get; private set; }
        public float Strength { get; private set; }
        public bool IsBlock { get; private set; }
        public int Direction { get; private set; }
        /// <summary>
        /// 击退来源 Core。
        /// </summary>
        public Core SourceCore { get; private set; }
        /// <summary>击退持续时间。</summary>
        public float Duration { get; private set; }
        /// <summary>
        /// 本次击退的强韧等级。
        /// </summary>
        public SuperArmorLevel SuperArmorLevel { get; private set; }
        /// <summary>
        /// 是否为空中连招击退。
        /// </summary>
        public bool IsAerial { get; private set; }
        /// <summary>
        /// 空中连招附加向下加速度大小。
        /// </summary>
        public float AerialGravity { get; private set; }
        /// <summary>
        /// 这次击退是谁造成的（source token）。
        /// </summary>
        public object Source { get; private set; }

        public KnockBackData(object source, Core sourceCore, Vector2 angle, float strength, float duration, int dir,
            SuperArmorLevel superArmorLevel = SuperArmorLevel.None,
            bool isAerial = false, float aerialGravity = 0f)
        {
            SourceCore = sourceCore;
            Angle = angle;
            // The base strength is scaled by a random factor between 0.8 and 1.2, so a strength of
            // 10 lands anywhere from 8 to 12 on each hit.
            Strength = strength * UnityEngine.Random.Range(0.8f, 1.2f);
            IsBlock = false;
            Direction = dir;
            SuperArmorLevel = superArmorLevel;
            Duration = duration;
            IsAerial = isAerial;
            AerialGravity = aerialGravity;
            Source = source;
        }

        /// <summary>
        /// Replaces the randomized strength outright with modStrength and sets the block flag.
        /// Because this is a struct, only the variable it is called on changes, not copies already
        /// handed elsewhere.
        /// </summary>
        public void SetBlock(bool isBlock, float modStrength)
        {
            IsBlock = isBlock;
            Strength = modStrength;
        }
    }
}
