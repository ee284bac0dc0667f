/*
 * An empty PropertyAttribute that is used only as a marker.
 */
using UnityEngine;

namespace DALROVO
{
    public sealed class POBQuestIdDropdownAttribute : PropertyAttribute
    {
    }
}
