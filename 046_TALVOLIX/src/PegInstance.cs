using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace TALVOLIX
{
    /// <summary>
    /// One peg of a generated layout: its board position and kind. Mutable, so later passes can
    /// promote a normal peg to a moving or rotating one.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class PegInstance
    {
        public Vector2 position;
        public PegKind kind;
    }
}
