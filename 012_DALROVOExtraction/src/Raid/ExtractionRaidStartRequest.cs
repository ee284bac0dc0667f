using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// What a raid starts with: its id, seed and start time, the loadout and secure items taken
    /// in, and the equipped slots.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRaidStartRequest
    {
        public string RaidId;
        public int Seed;
        public long StartedAtUnixSeconds;
        public bool UseUnifiedItemLocations;
        public List<string> LoadoutItemInstanceIds = new List<string>();
        public List<string> SecureItemInstanceIds = new List<string>();
        public List<ExtractionEquipmentSlotState> EquipmentSlots = new List<ExtractionEquipmentSlotState>();

        public ExtractionRaidStartRequest(string raidId, int seed, long startedAtUnixSeconds)
        {
            RaidId = raidId;
            Seed = seed;
            StartedAtUnixSeconds = startedAtUnixSeconds;
        }

        /// <summary>
        /// The raid has an id and no item is taken in twice.
        /// </summary>
        public bool IsValid
        {
            get
            {
                if (string.IsNullOrWhiteSpace(RaidId) || StartedAtUnixSeconds < 0)
                {
                    return false;
                }

                var ids = new HashSet<string>();
                foreach (string id in LoadoutItemInstanceIds)
                {
                    if (string.IsNullOrEmpty(id) || !ids.Add(id))
                    {
                        return false;
                    }
                }

                foreach (string id in SecureItemInstanceIds)
                {
                    if (string.IsNullOrEmpty(id) || !ids.Add(id))
                    {
                        return false;
                    }
                }

                return true;
            }
        }
    }
}
