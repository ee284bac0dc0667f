using DALROVO.CoreSystem;
using DALROVO.Utilities.Notifiers;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// Listens to a static, scene-wide enter event. Every DALROVOCollider entry reaches this
    /// handler whether or not it is related to this core.
    /// </summary>
    public class EnterColliderTrigger : TriggerComponent<EnterColliderTriggerData>
    {
        public override void OnAdd()
        {
            // The event is static, so the matching removal in OnRemove is needed to keep the
            // subscription from outliving this component.
            DALROVOCollider.OnEnter += TriggerEvent;
        }

        public override void OnRemove()
        {
            DALROVOCollider.OnEnter -= TriggerEvent;
        }
        
        void TriggerEvent(DALROVOCollider sender)
        {
            // A destroyed Unity object raises through the overloaded bool check before its
            // ColliderId is read.
            if (!sender) return;
            if (!string.IsNullOrEmpty(data.RequiredColliderId) && sender.ColliderId != data.RequiredColliderId) return;
            Trigger(core);
        }
    }
}
