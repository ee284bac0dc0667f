/*
 * Declares a single scope, NormalRandomSelection, valued 0.
 */
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public enum CardPoolModifierScope
    {
        [Tooltip("只影响 CardUtility.GetCards 使用的普通随机选卡候选。")]
        NormalRandomSelection
    }
}
