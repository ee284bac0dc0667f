/*
 * Chooses whether a distance is read as relative or absolute.
 */
using TALVOLIX;
using UnityEngine;
using MoreMountains.Tools;

namespace DALROVO.Utilities.Notifiers
{
    using Sirenix.OdinInspector;

    public enum DistanceMode
    {
        Relative,
        Absolute
    }
}
