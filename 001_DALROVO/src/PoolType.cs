/*
 * Thirteen pool kinds numbered by order; None sits at 4, so the zero default is PlayerParticles.
 */
using UnityEngine;

namespace DALROVO
{
    public enum PoolType
    {
        PlayerParticles,
        WeaponParticles,
        Projectiles,
        ProjectileParticles,
        None,
        Item,
        EntityParticles,
        Generic,
        DeadBody,
        AfterImage,
        Entity,
        Room,
        EnvironmentDebris,
    }
}
