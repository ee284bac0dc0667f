/*
 * Immutable value type holding four integer positions of one main-path entry. Two cursors are
 * equal only when all four fields match, and the hash mixes the same four fields, so equal cursors
 * always hash alike and the type can serve as a dictionary or set key.
 */
using System;

namespace DALROVO.Utilities.BlueprintV2
{
    /// <summary>
    /// Linear scroll-up coordinate of one main-path entry in the blueprint.
    /// </summary>
    [Serializable]
    public readonly struct ResumeCursor : IEquatable<ResumeCursor>
    {
        public readonly int GlobalStep;
        public readonly int CycleIndex;
        public readonly int LevelIndex;   // index in Cycle.Blueprint
        public readonly int StepInCycle;

        public ResumeCursor(int globalStep, int cycleIndex, int levelIndex, int stepInCycle)
        {
            GlobalStep = globalStep;
            CycleIndex = cycleIndex;
            LevelIndex = levelIndex;
            StepInCycle = stepInCycle;
        }

        public bool Equals(ResumeCursor other)
            => GlobalStep == other.GlobalStep
            && CycleIndex == other.CycleIndex
            && LevelIndex == other.LevelIndex
            && StepInCycle == other.StepInCycle;

        public override bool Equals(object obj)
            => obj is ResumeCursor other && Equals(other);

        public override int GetHashCode()
        {
            // Multiplying can overflow int; unchecked makes it wrap instead of throwing in checked
            // builds. Since * binds tighter than ^, each step is (hash * 397) ^ field, so
            // (1,0,0,0) gives 1, 397, 157609, then 62570773.
            unchecked
            {
                int hash = GlobalStep;
                hash = hash * 397 ^ CycleIndex;
                hash = hash * 397 ^ LevelIndex;
                hash = hash * 397 ^ StepInCycle;
                return hash;
            }
        }
    }
}
