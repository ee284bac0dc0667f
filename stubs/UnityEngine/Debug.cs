// Stand-in for Unity's engine (UnityEngine): Debug, which writes to the console.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's Debug log: plain logs go to standard output and every other type goes
    /// to standard error, each with a type prefix.
    /// </summary>
    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public static class Debug
    {
        /// <summary>
        /// Always false here, where Unity gives true in the Editor and in development builds.
        /// </summary>
        public static bool isDebugBuild => false;

        internal static void Write(LogType type, string message)
        {
            var w = type == LogType.Log ? Console.Out : Console.Error;
            w.WriteLine(type switch { LogType.Warning => "Warning: ", LogType.Error => "Error: ", LogType.Assert => "Assert: ", LogType.Exception => "Exception: ", _ => "" } + message);
        }

        public static void Log(object message) => Write(LogType.Log, message?.ToString() ?? "Null");
        public static void Log(object message, Object context) => Log(message);
        public static void LogWarning(object message) => Write(LogType.Warning, message?.ToString() ?? "Null");
        public static void LogWarning(object message, Object context) => LogWarning(message);
        public static void LogError(object message) => Write(LogType.Error, message?.ToString() ?? "Null");
        public static void LogError(object message, Object context) => LogError(message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception?.ToString() ?? "Null");
        public static void LogException(Exception exception, Object context) => LogException(exception);
        public static void LogAssertion(object message) => Write(LogType.Assert, message?.ToString() ?? "Null");
        public static void Assert(bool condition) { if (!condition) LogAssertion("Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, string message) { if (!condition) LogAssertion(message); }
        public static void Assert(bool condition, object message, Object context) { if (!condition) LogAssertion(message); }
    }
}
