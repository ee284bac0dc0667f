/*
 * Mutable record of a talent's stack count and unlock flag, both serialized by Unity and always
 * set together through the constructor or SetStatus.
 */
using UnityEngine;

namespace DALROVO.Talent
{
    public class TalentStatus
    {
        [field: SerializeField] public int Stacks { get; private set; }
        [field: SerializeField] public bool IsUnlocked { get; private set; }

        public TalentStatus(int stacks, bool isUnlocked)
        {
            Stacks = stacks;
            IsUnlocked = isUnlocked;
        }

        public void SetStatus(int stacks, bool isUnlocked)
        {
            Stacks = stacks;
            IsUnlocked = isUnlocked;
        }
    }



}
