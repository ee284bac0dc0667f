/*
 * SpawnSoul takes a target, a slash direction and an int facing, and returns a GameObject.
 */
using UnityEngine;

namespace DALROVO
{
    public interface IPOBSoulEffectPresentationService
    {
        GameObject SpawnSoul(GameObject target, Vector3 slashDirection, int facingDirection);
    }
}
