/*
 * Enumerates sources of a drone blueprint reward; only Console exists.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public enum DroneBlueprintRewardSource
    {
        Console = 0
    }
}
