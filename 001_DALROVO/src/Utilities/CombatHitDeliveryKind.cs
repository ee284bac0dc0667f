/*
 * Classifies how a combat hit is delivered, with None as the default.
 */
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Utilities
{
    public enum CombatHitDeliveryKind
    {
        None,
        CoreDamage,
        DestructibleCore
    }
}
