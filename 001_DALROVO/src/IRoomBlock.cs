using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// A block of a room. Room groups its blocks by BlockTransform's parent: of the random battle
    /// candidates of a group one is kept active and initialised, every other block is initialised
    /// and preloaded.
    /// </summary>
    public interface IRoomBlock
    {
        Transform BlockTransform { get; }
        GameObject BlockGameObject { get; }
        bool IsRandomBattleCandidate { get; }
        void InitBlock();
        void PreLoad();
    }
}
