/*
 * Defines recall options for projectiles: combinable damage flags, the phase a recalled projectile
 * is in, and where it is held while retained.
 */
using System;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Flags let both damage kinds be set at once, e.g. Extraction | ReturnPath = 3, while None is
    /// 0.
    /// </summary>
    [Flags]
    public enum ProjectileRecallDamage
    {
        None = 0,
        Extraction = 1 << 0,
        ReturnPath = 1 << 1
    }

    public enum ProjectileRecallPhase { Outbound, Retained, Returning }
    public enum ProjectileRetentionMode { World, AttachToTarget }
}
