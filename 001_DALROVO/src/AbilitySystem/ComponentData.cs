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

        /// <summary>
        /// Brings the data's fields into a usable state; returns true only when it changed them.
        /// </summary>
        public virtual bool NeedValidate() => false;
    }
}
