/*
 * Chooses between the old and new endless systems through a compile-time constant that
 * UseNewSystem exposes. Switching systems means editing the constant and rebuilding.
 */
using DALROVO.AbilitySystem.EffectComponents;
using UnityEngine;

namespace DALROVO.POBUtilities
{
    /// <summary>
    /// 无尽新旧系统切换
    /// </summary>
    public static class EndlessSystemSwitch
    {
        /// <summary>构建期常量。</summary>
        private const bool BuildTimeValue = true;

        /// <summary>
        /// 当前使用新系统？
        /// 返回构建期常量 BuildTimeValue
        /// </summary>
        public static bool UseNewSystem => BuildTimeValue;

        /// <summary>
        /// Unity calls this at SubsystemRegistration, before the first scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void LogSystemIdentity()
        {
        }
    }
}
