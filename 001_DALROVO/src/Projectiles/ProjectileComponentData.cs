/*
 * Base settings type for projectile components, naming the component type it adds and an ordering
 * value that defaults to zero.
 */
using System;

namespace DALROVO.Projectiles
{
    [Serializable]
    public abstract class ProjectileComponentData
    {
        public abstract Type GetDependencyType();

        public virtual int GetOrder() => 0;
    }


    public abstract class ProjectileComponentData<T> : ProjectileComponentData where T : ProjectileComponent
    {
        public override Type GetDependencyType() => typeof(T);
    }
}
