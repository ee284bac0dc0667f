/*
 * Records one pending summon spawn: owner, group and entity name, capacity scope, reserved
 * position and separation radius, and any existing summon it replaces. Identity fields are fixed
 * at construction, which only this assembly can call. PreparedSummon and IsActive stay settable
 * internally, and every new reservation starts active.
 */
using UnityEngine;

namespace DALROVO.Summon
{
    public sealed class SummonSpawnReservation
    {
        internal SummonSpawnReservation(
            int id,
            DALROVO.CoreSystem.Core owner,
            string groupKey,
            string entityName,
            SummonCapacityScope capacityScope,
            Vector3 position,
            float separationRadius,
            SummonComponent replacement)
        {
            Id = id;
            Owner = owner;
            GroupKey = groupKey;
            EntityName = entityName;
            CapacityScope = capacityScope;
            Position = position;
            SeparationRadius = separationRadius;
            Replacement = replacement;
            IsActive = true;
        }

        internal int Id { get; }
        internal DALROVO.CoreSystem.Core Owner { get; }
        internal string GroupKey { get; }
        internal string EntityName { get; }
        internal SummonCapacityScope CapacityScope { get; }
        internal SummonComponent Replacement { get; }
        internal SummonComponent PreparedSummon { get; set; }
        internal bool IsActive { get; set; }
        public Vector3 Position { get; }
        public float SeparationRadius { get; }
        public bool ReplacesExistingSummon => Replacement != null;
    }
}
