namespace TelnoLio.Haptics
{
    /// <summary>The pulse that plays: motor speeds in 0..1 and a duration in seconds.</summary>
    public readonly struct HapticResolvedPulse
    {
        public HapticResolvedPulse(float lowFrequencyMotor, float highFrequencyMotor, double duration)
        {
            LowFrequencyMotor = lowFrequencyMotor;
            HighFrequencyMotor = highFrequencyMotor;
            Duration = duration;
        }

        public float LowFrequencyMotor { get; }
        public float HighFrequencyMotor { get; }
        public double Duration { get; }
        /// <summary>The stronger of the two motors.</summary>
        public float Strength => System.Math.Max(LowFrequencyMotor, HighFrequencyMotor);
    }
}
