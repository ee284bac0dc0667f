/*
 * Serialized settings for the optional attachment sprite: a shared fade-in duration and a
 * per-attack sprite to display.
 */
namespace DALROVO.Weapons
{
    using System;
    using UnityEngine;
    using UnityEngine.Scripting.APIUpdating;

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class OptionalAttachmentPointData : WeaponComponentData<OptionalAttachmentPointStruct>
    {
        /// <summary>
        /// Length in seconds of the 0-to-1 Fade tween played when the sprite appears.
        /// </summary>
        [field: SerializeField]
        public float DissovleDuration { get; private set; } = 0.15f;

        public override Type GetDependencyType() => typeof(OptionalAttachmentPoint);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class OptionalAttachmentPointStruct : AttackData
    {
        /// <summary>
        /// Null makes HandleSprite log a warning and skip the sprite swap and fade.
        /// </summary>
        [field: SerializeField]
        public Sprite Sprite { get; private set; } = null;
    }
}
