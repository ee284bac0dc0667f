/*
 * Fires the ability trigger whenever any Core raises the static OnCoreEnable event and passes the
 * configured name and type filters. OnAdd rebuilds the name list from data and subscribes, and
 * OnRemove unsubscribes, so the two must stay paired. An empty filter accepts anything.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class OnEntityEnableTrigger : TriggerComponent<OnEntityEnableTriggerData>
    {
        private readonly List<string> requiredNames = new List<string>();

        public override void OnAdd()
        {
            // Cleared first so that a repeated OnAdd does not pile up duplicate names.
            requiredNames.Clear();
            var required = data.RequiredName;
            if (required != null && required.Count > 0)
            {
                foreach (var entityName in data.RequiredName)
                    requiredNames.Add(entityName.Name);
            }

            // The event is static, so this listens to every Core that enables, not only the one
            // owning this ability.
            Core.OnCoreEnable += HandleEnable;
        }

        public override void OnRemove()
        {
            Core.OnCoreEnable -= HandleEnable;
        }

        private void HandleEnable(Core entityCore)
        {
            // A Core without EntityData is skipped, even when both filters are empty.
            if (!entityCore.EntityData)
            {
                return;
            }

            // An empty name list accepts any name; otherwise the entity's name must appear in it.
            var nameOK = requiredNames.Count == 0 || requiredNames.Contains(entityCore.EntityData?.EntityName);
            var typeOK = data.RequiredType == null ||
                         data.RequiredType.Count == 0 ||
                         data.RequiredType.Contains(entityCore.EntityType);

            if (nameOK && typeOK)
                Trigger(entityCore);
        }
    }
}
