/*
 * Serializable resource type and amount pair; the inspector keeps Amount at 1 or more, while the
 * constructor accepts any value.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public sealed class POBResourceRewardEntry
    {
        public ResourceType ResourceType;

        [Min(1)]
        public int Amount = 1;

        public POBResourceRewardEntry()
        {
        }

        public POBResourceRewardEntry(ResourceType resourceType, int amount)
        {
            ResourceType = resourceType;
            Amount = amount;
        }
    }
}
