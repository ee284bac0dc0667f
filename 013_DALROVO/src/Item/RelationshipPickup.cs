/*
 * A physical resource pickup with a fixed, hidden amount. When its resource set is empty, it
 * copies the configured relationship resources before the base enable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Item
{
    public class RelationshipPickup : ResourcePickup
    {
        protected override bool IsPhysicalItemPickup => true;

        protected override bool HideAmountMode => true;

        protected override ResourcePickupAmountMode AmountMode => ResourcePickupAmountMode.Fixed;

        protected override void OnEnable()
        {
            if (resource.Count == 0) resource = new Dictionary<ResourceType, int>(pickupConfig.PickupRelationship);

            base.OnEnable();
        }
    }
}
