/*
 * Describes one animation parameter change sent on a numbered channel: the key to set, whether
 * that key is a trigger, bool or integer, and the value used in the bool or integer case.
 */
using UnityEngine;
using UnityEngine.Serialization;

namespace DALROVO.FSMSystem{
    public struct AnimationInfo{
        [field:SerializeField] public int Channel{ get; private set; }
        [field:SerializeField] public string AnimationKey{ get; private set; }
        [field:SerializeField] public AnimationKeyType AnimationKeyType{ get; private set; }
        [field:SerializeField] public bool BoolValue{ get; private set; }
        [field:SerializeField] public int IntValue{ get; private set; }
        bool isBool => AnimationKeyType == AnimationKeyType.Bool;
        bool isInt => AnimationKeyType == AnimationKeyType.Int;
    }
}
