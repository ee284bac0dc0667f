/*
 * Stores one level per facility type as a list of type and level pairs, which serializes as plain
 * entries. Reads and writes both search the list for the first entry of the type, so an entry is
 * created on the first set and updated after that.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The level of each base facility; a facility never built is at level 0.
    /// </summary>
    [Serializable]
    public sealed class ExtractionFacilityLevels
    {
        [Serializable]
        public sealed class Entry
        {
            public ExtractionFacilityType FacilityType;
            public int Level;
        }

        public List<Entry> Entries = new List<Entry>();

        public int GetLevel(ExtractionFacilityType facilityType)
        {
            // With no entry for the type, the level is 0. If there are duplicate entries, the
            // first one is used.
            return Entries.Find(e => e != null && e.FacilityType == facilityType)?.Level ?? 0;
        }

        public bool TrySetLevel(ExtractionFacilityType facilityType, int level)
        {
            // Negative levels are refused, and so are enum values outside the declared names, for
            // example a type cast from an out-of-range int.
            if (level < 0 || !Enum.IsDefined(typeof(ExtractionFacilityType), facilityType))
            {
                return false;
            }

            Entry entry = Entries.Find(e => e != null && e.FacilityType == facilityType);
            if (entry == null)
            {
                Entries.Add(new Entry { FacilityType = facilityType, Level = level });
            }
            else
            {
                entry.Level = level;
            }

            return true;
        }
    }
}
