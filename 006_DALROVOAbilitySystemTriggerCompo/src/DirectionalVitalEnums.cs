/*
 * Defines an internal directional vital phase (none, active, respawning) and a public world side,
 * where left is -1 and right is +1.
 */
using UnityEngine;
using DG.Tweening;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    internal enum DirectionalVitalPhase
    {
        None = 0,
        Active = 1,
        Respawning = 2
    }

    public enum DirectionalVitalSide
    {
        None = 0,
        WorldLeft = -1,
        WorldRight = 1
    }
}
