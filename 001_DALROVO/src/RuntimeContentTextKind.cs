/*
 * Two content text kinds, Card as 0 and Weapon as 1.
 */
using Sirenix.Serialization;
using UnityEngine;
namespace DALROVO
{
    public enum RuntimeContentTextKind
    {
        Card,
        Weapon
    }
}
