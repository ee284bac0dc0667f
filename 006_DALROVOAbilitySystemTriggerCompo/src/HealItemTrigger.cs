/*
 * Subscribes to the owner core's HealEvent, which carries a FoodDataSO, and fires the Ability one
 * or more times for each heal item used.
 */
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class HealItemTrigger : TriggerComponent<HealItemTriggerData>
    {
        public override void OnAdd()
        {
            SubjectEvent<HealEvent, Core, FoodDataSO>.Register(core, HandleTrigger);
        }

        public override void OnRemove()
        {
            SubjectEvent<HealEvent, Core, FoodDataSO>.Unregister(core, HandleTrigger);
        }

        void HandleTrigger(FoodDataSO foodData)
        {
            // Without rarity scaling a heal fires the Ability exactly once.
            int times = 1;
            if (data.TriggerByRarity)
            {
                // With the default map, a rarity III item makes the loop below call Trigger three
                // times.
                times = data.GetTimes(foodData.Rarity);
            }

            for (int i = 0; i < times; i++)
            {
                Trigger(core);
            }
        }
    }
}
