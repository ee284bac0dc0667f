namespace TelnoLio.Utils
{
    /// <summary>
    /// The framework's logger switch: whether it logs at all and the lowest level it lets through.
    /// The game's settings asset sets both when it initialises.
    /// </summary>
    public static class ZeroLog
    {
        public enum LogLevel
        {
            Debug,
            Info,
            Warn,
            Error
        }

        public static bool Enabled { get; set; } = true;

        public static LogLevel MinLevel { get; set; } = LogLevel.Debug;
    }
}
