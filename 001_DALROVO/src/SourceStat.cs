/*
 * SourceStat accumulates damage from one named source: a running total, the largest single hit,
 * and a per-DamageType breakdown. It resolves a localized name through an optional callback before
 * falling back.
 */
using System;
using System.Collections.Generic;
using DALROVO.POBUtilities;

namespace DALROVO
{
    public class SourceStat
    {
        public string SourceName;
        /// <summary>
        /// NonSerialized, so this callback is never saved with the stat.
        /// </summary>
        [NonSerialized] public Func<string> ReLocalizer;
        public float TotalDamage;
        public float MaxSingleDamage;
        public readonly Dictionary<DamageType, float> ByType = new();

        public string LocalName
        {
            get
            {
                string localName = ReLocalizer?.Invoke();
                // The callback wins when it returns non-null. Otherwise the name extension is
                // tried, then the raw SourceName.
                return localName ?? SourceName.GetLocalName() ?? SourceName;
            }
        }

        public string ID => SourceName.GetId() ?? SourceName;

        public void Add(DamageType type, float dmg)
        {
            TotalDamage += dmg;
            // Add(fire, 10) then Add(fire, 5) leaves fire at 15, TotalDamage 15 and
            // MaxSingleDamage 10.
            ByType[type] = ByType.TryGetValue(type, out float v) ? v + dmg : dmg;
            if (dmg > MaxSingleDamage) MaxSingleDamage = dmg;
        }
    }
}
