namespace TelnoLio.Activity
{
    /// <summary>
    /// Lets an owner ask whether its entity may think this frame and how deeply it is asleep.
    /// </summary>
    public interface IActivityGate
    {
        ActivityLevel Level { get; }
        bool TakeDecisionTick(double gameplayTime);
        void Wake();
    }
}
