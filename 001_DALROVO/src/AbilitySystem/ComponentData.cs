using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Base data of every trigger, condition and effect component; GetDependencyType names the
    /// component type that is built for it.
    /// </summary>
    [Serializable]
    public abstract class ComponentData
    {
        public abstract Type GetDependencyType();
    }
}
