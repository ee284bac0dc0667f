using DALROVO.AbilitySystem;

namespace DALROVO
{
    /// <summary>
    /// One ability a drone runtime has installed on its owner: the source that granted it (the
    /// talent), the ability data and the live handler.
    /// </summary>
    public readonly struct DroneRuntimeAbilitySnapshot
    {
        public readonly object Source;
        public readonly AbilityDataSO Ability;
        public readonly AbilityHandler Handler;

        public DroneRuntimeAbilitySnapshot(object source, AbilityDataSO ability, AbilityHandler handler)
        {
            Source = source;
            Ability = ability;
            Handler = handler;
        }
    }
}
