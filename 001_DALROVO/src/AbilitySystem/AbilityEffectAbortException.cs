/*
 * Exception that effect components throw to stop the rest of the current effect chain.
 */
using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 用于显式中止当前 Effect 后续链的异常标记。
    /// </summary>
    public sealed class AbilityEffectAbortException : Exception
    {
        public AbilityEffectAbortException(string message) : base(message)
        {
        }
    }
}
