using System.Diagnostics;
using UnityEngine;

/// <summary>
/// 统一调试日志入口。所有仅用于开发调试的日志走这里，
/// 系统调用被 ConditionalAttribute 完全剔除，release 包零开销。
///
/// 用法（动态拼字符串的日志必须用此替代 Debug.Log，否则字符串本身仍会分配）：
///   TALVOLIXDebug.Log($"...", this);
///
/// 注意：
/// ConditionalAttribute 剔除的是「方法调用」，参数求值仍会发生（字符串分配等）。
/// 包括 $"..." 在内的插值字符串会在剔除前求值，仍有一次分配。
/// </summary>
public static class TALVOLIXDebug
{
    /// <summary>
    /// Calls to these methods are compiled away unless this symbol is defined for the calling code.
    /// </summary>
    [Conditional("__NEVER_DEFINED__")]  // 默认不定义任何符号 → 所有方法调用被剔除
    public static void Log(object msg, Object ctx = null)
    {
    }

    [Conditional("__NEVER_DEFINED__")]
    public static void Warn(object msg, Object ctx = null)
    {
    }

    [Conditional("__NEVER_DEFINED__")]
    public static void Error(object msg, Object ctx = null)
    {
    }
}
