using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Whether Extraction mode is on. It starts off; the base entrance, the console and a saved
    /// extraction route turn it on. EnabledChanged reports each real change with the new value.
    /// </summary>
    public static class ExtractionFeatureSwitch
    {
        public static bool Enabled { get; private set; }

        public static event Action<bool> EnabledChanged;

        public static void SetEnabled(bool enabled)
        {
            if (Enabled == enabled)
            {
                return;
            }

            Enabled = enabled;
            EnabledChanged?.Invoke(enabled);
        }
    }
}
