/*
 * Enumerates the kinds of peg a pachinko board can use; the values start at zero with Normal.
 */
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    [MovedFrom(true, null, "POB.Runtime", null)]
    public enum PegKind
    {
        Normal,
        Bouncy,
        Heavy,
        Hazard,
        RotatingCross,
        MovingPaddle,
        Pattern,
        TextP,
        TextO,
        TextB
    }
}
