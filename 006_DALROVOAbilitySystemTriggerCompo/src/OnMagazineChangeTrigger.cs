/*
 * Listens to the core's weapon magazine events. Depending on the mode, it fires on each increase
 * or after a counted number of decreases, filtered by weapon id and by a minimum current magazine.
 * The payload carries the weapon data, an increase flag, and the current magazine count.
 */
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using DALROVO.POBUtilities;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class OnMagazineChangeTrigger : TriggerComponent<OnMagazineChangeTriggerData>
    {
        /// <summary>
        /// Matching decreases since the last firing; reset in OnAdd and after each firing.
        /// </summary>
        private int decreaseCounter;
        public override void OnAdd()
        {
            decreaseCounter = 0;
            // One event carries both directions; Item2 in the payload tells them apart.
            SubjectEvent<WeaponMagazineDecreaseEvent, Core, (WeaponDataSO, bool, int)>.Register(core, HandleMagazineDecrease);
        }

        public override void OnRemove()
        {
            SubjectEvent<WeaponMagazineDecreaseEvent, Core, (WeaponDataSO, bool, int)>.Unregister(core, HandleMagazineDecrease);
        }

        private void HandleMagazineDecrease((WeaponDataSO, bool, int) context)
        {
            var minCurrentMagazine = data.MinCurrentMagazine;
            // A minimum of zero or less turns this check off; with a minimum of 3, an event
            // reporting 2 is ignored.
            if (minCurrentMagazine > 0 && context.Item3 < minCurrentMagazine)
                return;
            if (!WeaponIdSelection.Matches(context.Item1, data.TriggerWeaponIds))
                return;

            var increase = data.Increase;
            // An increase fires only in Increase mode, and the decrease counter is left untouched.
            if (context.Item2)
            {
                if (increase)
                    Trigger(core);
            }
            else
            {
                if (increase)
                    return;
                decreaseCounter++;
                // With a threshold of 3, the third matching decrease fires and resets the counter;
                // a threshold of 1 or less fires on every decrease.
                if (decreaseCounter < data.TriggerThreshold)
                    return;
                Trigger(core);
                decreaseCounter = 0;
            }
        }
    }
}
