/*
 * Serialized teleport settings. Each attack holds an ordered list of TeleportInfo, one per
 * teleport event, consumed by TeleportOnMove.
 */
namespace DALROVO.Weapons
{
    using System;
    using UnityEngine;
    using UnityEngine.Scripting.APIUpdating;

    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class TeleportOnMoveData : WeaponComponentData<TeleportData>
    {
        public override Type GetDependencyType() => typeof(TeleportOnMove);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class TeleportData : AttackData
    {
        /// <summary>
        /// Order matters: entry n applies to the n-th teleport of an attack, and the last entry
        /// covers any further teleports.
        /// </summary>
        [field: SerializeField]
        public TeleportInfo[] Infos { get; private set; } = new TeleportInfo[0];
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public struct TeleportInfo
    {
        [field: SerializeField]
        public bool Enable { get; private set; }

        [field: SerializeField]
        public bool Debug { get; private set; }

        [field: SerializeField]
        public bool UseCoreTarget { get; private set; }

        /// <summary>
        /// Search box whose position is an offset from the owner, adjusted for facing, and whose
        /// size is the box extent.
        /// </summary>
        [field: SerializeField]
        public Rect Range { get; private set; }

        [field: SerializeField]
        public bool FlipToTarget { get; private set; }

        [field: SerializeField]
        public float EffectsDuration { get; private set; }

        /// <summary>
        /// Offset from the target used in the safe spot search. Only x and y reach it, since it is
        /// read into a Vector2.
        /// </summary>
        [field: SerializeField]
        public Vector3 Offset { get; private set; }
    }
}
