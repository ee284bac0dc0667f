/*
 * Two condition kinds, Event as 0 and Counter as 1.
 */
using UnityEngine;

namespace DALROVO
{
    public enum POBAchievementConditionKind
    {
        Event,
        Counter,
    }
}
