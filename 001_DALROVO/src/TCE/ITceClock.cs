namespace TelnoLio.TCE
{
    /// <summary>A source of simulation time in seconds; TCE never reads engine time itself.</summary>
    public interface ITceClock
    {
        float Now { get; }
    }
}
