/*
 * A ScriptableObject asset holding the overall chance, limited in the inspector to 0 to 1 and
 * defaulting to 0.8, which TransitionRoomSpecialBlock passes to the resolver's roll. It also holds
 * the entry list that the roll picks from and that saved entry ids are resolved against.
 */
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "TransitionRoomSpecialConfig", menuName = "DALROVO/Room/Transition Room Special Config")]
    public sealed class TransitionRoomSpecialConfig : SerializedScriptableObject
    {
        [field: SerializeField]
        [field: Range(0f, 1f)]
        public float OverallChance { get; private set; } = 0.80f;

        [field: SerializeField]
        public List<TransitionRoomSpecialEntry> Entries { get; private set; } = new List<TransitionRoomSpecialEntry>();
    }
}
