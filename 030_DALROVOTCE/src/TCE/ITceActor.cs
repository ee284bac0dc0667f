namespace TelnoLio.TCE
{
    /// <summary>Something TCE acts on: alive or not, with its own domain time.</summary>
    public interface ITceActor
    {
        bool IsAlive { get; }
        float DomainTime { get; }
        /// <summary>The engine object behind the actor, for adapters that need it.</summary>
        object NativeObject { get; }
    }
}
