using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// The target and source of one ability execution, handed on to listeners so they can act on
    /// what the ability hit.
    /// </summary>
    public readonly struct AbilityExecutionEventContext
    {
        public AbilityExecutionEventContext(Core target, object source)
        {
            Target = target;
            Source = source;
        }

        public Core Target { get; }
        public object Source { get; }
    }
}
