/*
 * Maps animation events to the CG entries that ShowCG triggers.
 */
using System.Collections.Generic;

namespace DALROVO.FSMSystem
{
    [System.Serializable]
    public class ShowCGData : StateComponentData<ShowCG>
    {
        public Dictionary<AnimationEventType, CGEntry> Condition = new();
    }
}
