/*
 * Four impact levels; Standard is 0, so an unset field reads Standard.
 */
using Lofelt.NiceVibrations;
using UnityEngine;

namespace DALROVO
{
    public enum CombatImpactLevel
    {
        Standard,
        Gentle,
        Strong,
        Ultra
    }
}
