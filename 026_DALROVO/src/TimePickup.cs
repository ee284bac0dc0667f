/*
 * A pickup that, while interaction is held with a true value, sets six time domains of the
 * POBTimeSystem singleton to startTimeScale and swaps its sprite. The domains are set back to
 * finishTimeScale when interaction is released, when interaction is disabled, or when the
 * component is disabled. isFastForwarding ensures the restore only happens after this pickup has
 * sped the domains up.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using PixelCrushers;
using DALROVO.CoreSystem;
using DALROVO.Item;
using Sirenix.OdinInspector;

namespace DALROVO{
    [MovedFrom(true, null, "DALROVO.Runtime", null)] 
    public class TimePickup : POBPickup
    {

        [SerializeField] private float startTimeScale = 5f;
        [SerializeField] private float finishTimeScale = 1f;
        [SerializeField] private Sprite startSprite;
        [SerializeField] private Sprite finishSprite;
        /// <summary>
        /// The domains changed together; TimeDomain values not listed here keep their speed.
        /// </summary>
        private static readonly TimeDomain[] PickupTimeDomains =
        {
            TimeDomain.Player,
            TimeDomain.Enemy,
            TimeDomain.Projectile,
            TimeDomain.Environment,
            TimeDomain.Neutral,
            TimeDomain.Summon
        };

        private bool isFastForwarding;

        protected override void OnEnable()
        {
            base.OnEnable();
            isFastForwarding = false;
            graphics.sprite = finishSprite;
            interactiveText.text = "Skip"; 
        }

        protected override void OnDisable()
        {
            // Restores first so that disabling the object mid-hold does not leave the game running
            // fast.
            RestorePickupTimeScale();
            base.OnDisable();
        }
        public override void HandleInteract(Core core,bool value)
        {
            
            if(value)
            {
                SetPickupTimeScale(startTimeScale);
                // Set even when no time system exists, so a later restore just finds nothing to
                // change.
                isFastForwarding = true;
            }
            else
            {
                RestorePickupTimeScale();
            }
            graphics.sprite = value ? startSprite : finishSprite;
        }

        public override void DisableInteraction()
        {
            base.DisableInteraction();
            RestorePickupTimeScale();
            graphics.sprite = finishSprite;
        }

        private void SetPickupTimeScale(float speed)
        {
            if (!PersistentSingleton<POBTimeSystem>.Instance)
            {
                return;
            }

            foreach (TimeDomain domain in PickupTimeDomains)
            {
                PersistentSingleton<POBTimeSystem>.Instance.SetDomainSpeed(domain, speed);
            }
        }

        /// <summary>
        /// Restoring applies finishTimeScale rather than each domain's earlier speed; a domain at
        /// 0.5 before the pickup ends at 1 with the defaults.
        /// </summary>
        private void RestorePickupTimeScale()
        {
            if (!isFastForwarding)
            {
                return;
            }

            SetPickupTimeScale(finishTimeScale);
            isFastForwarding = false;
        }

    }
}
