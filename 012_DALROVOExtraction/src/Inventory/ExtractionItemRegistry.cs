/*
 * Lookup of owned item instances by id over a plain list, so each call scans linearly.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Every item instance the profile owns, by instance id. Ids are unique.
    /// </summary>
    [Serializable]
    public sealed class ExtractionItemRegistry
    {
        public List<ExtractionItemInstance> Entries = new List<ExtractionItemInstance>();

        /// <summary>
        /// Rejects null items, empty ids and ids already present. A duplicate id is refused, not
        /// replaced, so the first instance stays.
        /// </summary>
        public bool Register(ExtractionItemInstance item)
        {
            if (item == null || string.IsNullOrEmpty(item.InstanceId) || TryGet(item.InstanceId, out _))
            {
                return false;
            }

            Entries.Add(item);
            return true;
        }

        public bool TryGet(string instanceId, out ExtractionItemInstance item)
        {
            // A null or empty id returns false without scanning the list.
            item = string.IsNullOrEmpty(instanceId) ? null : Entries.Find(e => e != null && e.InstanceId == instanceId);
            return item != null;
        }

        public bool TryRemove(string instanceId)
        {
            return Entries.RemoveAll(e => e != null && e.InstanceId == instanceId) > 0;
        }
    }
}
