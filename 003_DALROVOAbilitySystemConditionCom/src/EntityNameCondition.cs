/*
 * Passes only targets whose entity name appears in the configured name list, comparing names
 * exactly.
 */
using DALROVO.CoreSystem;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class EntityNameCondition : ConditionComponent<EntityNameConditionData>
    {
        private HashSet<string> _runtimeNameSet;

        public override bool CheckCondition(Core target, object source)
        {
            // A null target, missing entity data or an empty name fails.
            var targetEntityName = target?.EntityData?.EntityName;
            if (string.IsNullOrEmpty(targetEntityName))
            {
                return false;
            }

            // Built once on the first check that reaches this point and reused afterwards,
            // skipping empty entries, so later edits to the list are not seen.
            if (_runtimeNameSet == null)
            {
                _runtimeNameSet = new HashSet<string>();
                foreach (var entityName in data.RequiredEntityNames)
                {
                    if (!string.IsNullOrEmpty(entityName.Name))
                    {
                        _runtimeNameSet.Add(entityName.Name);
                    }
                }
            }

            return _runtimeNameSet.Contains(targetEntityName);
        }
    }
}
