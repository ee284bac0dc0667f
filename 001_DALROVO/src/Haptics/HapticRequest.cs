namespace TelnoLio.Haptics
{
    /// <summary>
    /// A rumble asked for: motor speeds before scaling, a duration in seconds and an intensity
    /// that scales both motors. The default value asks for nothing.
    /// </summary>
    public readonly struct HapticRequest
    {
        public HapticRequest(float lowFrequency, float highFrequency, float duration, float intensity)
        {
            LowFrequency = lowFrequency;
            HighFrequency = highFrequency;
            Duration = duration;
            Intensity = intensity;
        }

        public float LowFrequency { get; }
        public float HighFrequency { get; }
        public float Duration { get; }
        public float Intensity { get; }
    }
}
